// Stand-in for the framework's System.ServiceProcess, which Ralnedex.MAP.Common builds against
// instead: under Mono ServiceController.GetServices throws NotImplementedException. It holds only
// the members that UniversalCopyService.Connect calls. The one service it knows is the copy
// service, "UniversalCopyService", reported Running while something answers on its port
// (localhost:29644, where stubs/UniversalCopyService listens) and Stopped otherwise.
using System.Net.Sockets;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        Running = 4
    }

    public class ServiceController
    {
        private const string CopyServiceName = "UniversalCopyService";
        private const int CopyServicePort = 29644;

        private ServiceController(string serviceName)
        {
            ServiceName = serviceName;
        }

        public string ServiceName { get; private set; }

        /// <summary>
        /// Asked afresh on each read: Running when a TCP connection to the port succeeds within a
        /// second.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                try
                {
                    using (var client = new TcpClient())
                    {
                        client.Connect("localhost", CopyServicePort);
                        return client.Connected ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
                    }
                }
                catch (Exception)
                {
                    return ServiceControllerStatus.Stopped;
                }
            }
        }

        /// <summary>
        /// Lists the services of this machine that the stand-in knows: the copy service only.
        /// </summary>
        public static ServiceController[] GetServices(string machineName)
        {
            return new[] { new ServiceController(CopyServiceName) };
        }

        /// <summary>
        /// There is no service manager to ask, so a stopped service cannot be started from here.
        /// </summary>
        public void Start()
        {
            throw new InvalidOperationException(string.Format(
                "Cannot start service {0}: nothing answers on localhost:{1}. Start the copy service first.",
                ServiceName, CopyServicePort));
        }
    }
}
