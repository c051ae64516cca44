// Stand-in for the annotation web service: starts Server on 127.0.0.1 with the table and collections given.
using System;
using System.Collections.Generic;
using System.Threading;
using EldeNo.Model;
using EldeNo.ServiceClient;
using AnnotationCollection = EldeNo.ServiceClient.AnnotationCollection;

namespace AnnotationService
{
    public static class Program
    {
        private const string Usage = "Usage: AnnotationService.exe PORT TABLE [--collection ID:SPECIES:PROVIDER:GENOME:VERSION:SOURCE]...";

        /// <summary>
        /// AnnotationService.exe PORT TABLE [--collection ID:SPECIES:PROVIDER:GENOME:VERSION:SOURCE]...,
        /// f.e. --collection 1:Homo_sapiens:Ensembl:GRCh37:72.5:RefSeq
        /// </summary>
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 2 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine(Usage);
                return 1;
            }
            var collections = new List<AnnotationCollection>();
            for (var i = 2; i < args.Length; i += 2)
            {
                var fields = i + 1 < args.Length ? args[i + 1].Split(':') : new string[0];
                if (args[i] != "--collection" || fields.Length != 6)
                {
                    Console.Error.WriteLine(Usage);
                    return 1;
                }
                collections.Add(new AnnotationCollection
                {
                    Id = int.Parse(fields[0]),
                    Species = fields[1],
                    Provider = fields[2],
                    ReferenceGenome = fields[3],
                    Dataset = new AnnotationDataset { Version = fields[4] },
                    TranscriptSource = (TranscriptSource)Enum.Parse(typeof(TranscriptSource), fields[5], true)
                });
            }

            var server = new Server(new AnnotationTable(args[1]), collections);
            server.Start(port);
            Console.WriteLine("AnnotationService listening on " + server.BaseUrl);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
