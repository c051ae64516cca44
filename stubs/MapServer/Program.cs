// Stand-in for the run-manager server: starts Server on 127.0.0.1 with the users and settings given.
using System;
using System.Threading;

namespace MapServer
{
    public static class Program
    {
        /// <summary>
        /// MapServer.exe PORT [--user NAME:PASSWORD]... [--setting NAME=VALUE]... [--authsecret KEY] [--module NAME:VERSION]... [--instrument MODEL]
        /// </summary>
        public static int Main(string[] args)
        {
            int port;
            if (args.Length == 0 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: MapServer.exe PORT [--user NAME:PASSWORD]... [--setting NAME=VALUE]... [--authsecret KEY] [--module NAME:VERSION]... [--instrument MODEL]");
                return 1;
            }

            var server = new Server();
            for (var i = 1; i + 1 < args.Length; i += 2)
            {
                var value = args[i + 1];
                switch (args[i])
                {
                    case "--user":
                        var colon = value.IndexOf(':');
                        server.AddUser(value.Substring(0, colon), value.Substring(colon + 1));
                        break;
                    case "--setting":
                        var equals = value.IndexOf('=');
                        server.SetSetting(value.Substring(0, equals), value.Substring(equals + 1));
                        break;
                    case "--authsecret":
                        server.AuthSecret = value;
                        break;
                    case "--module":
                        var colonAt = value.LastIndexOf(':');
                        server.AddModule(value.Substring(0, colonAt), value.Substring(colonAt + 1));
                        break;
                    case "--instrument":
                        server.Instrument = value;
                        break;
                    default:
                        Console.Error.WriteLine("Unknown option " + args[i]);
                        return 1;
                }
            }

            server.Start(port);
            Console.WriteLine("MapServer listening on " + server.BaseUrl);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
