using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using Ralnedex.SecondaryAnalysis;
using EldeNo.ServiceClient;
using SequencingFiles;
using TranscriptSource = EldeNo.Model.TranscriptSource;
using Variant = EldeNo.Model.Variant;

namespace EldeNo
{
    public class AnnotatorBase
    {
        protected AnnotationParameters Parameters;
        protected List<string> Headers = new List<string>();
        protected byte[] MD5Checksum = null;
        protected int ExitCode = ExitCodes.Success;
        protected List<VcfChunk> Chunks;

        protected List<double> ChunkAnnotationTimes = new List<double>();

        protected bool AtEOF = false;
        protected AnnotationCollection Collection = null;
        protected AnnotationClient Client = null;
        protected string AnnotationJobGUID = null;
        protected AnnotationGroupName TranscriptGroup;
        protected bool HeadersRead = false;
        protected int TotalRetryCount = 0;
        protected bool ExcludeMito = false;

        protected static CSQ csqFields = new CSQ();

        protected static readonly AnnotationRequestSettings RequestSettings = new AnnotationRequestSettings
        {
            CanonicalOnly = false,
            IncludeIntronic = true,
            IncludeRegulatory = true,
            IncludeVep = false,
        };

        protected AnnotatorBase(AnnotationParameters parameters)
        {
            Parameters = parameters;
        }

        protected void Initialize()
        {
            Parameters.TotalTimer.Start();
            GetClients(GetClientSettings());
            if (Parameters.ChunkSize > Client.MaxVariantsPerRequest)
            {
                ExitCode = ExitCodes.Failure;
                Error("Error: specified chunk size {0} was larger than maximum allowed by server: {1}", Parameters.ChunkSize, Client.MaxVariantsPerRequest);
            }
            Log("Chunk size initialized to {0} variants", Parameters.ChunkSize);
            Log("Number of concurrent chunk requests initialized to {0}", Parameters.ConcurrentRequestCount);
            if (Parameters.ChunkRequestTimeout == long.MaxValue)
            {
                Log("Not using a chunk timeout. Waiting indefinitely for each chunk request");
            }
            else
            {
                Log("Chunk request timeout initialized to {0} seconds", (int)Parameters.ChunkRequestTimeout / 1000);
            }
            if (Parameters.TotalTimeout == long.MaxValue)
            {
                Log("Not using a total timeout for this run. Waiting indefinitely for the entire run to complete");
            }
            else
            {
                Log("Total timeout initialized to {0:F2} hours", Parameters.TotalTimeout / 1000 / 60.0 / 60.0);
            }
            TranscriptGroup = Parameters.AnnotationDatabase == "refseq" ? AnnotationGroupName.RefSeqTranscripts : AnnotationGroupName.EnsemblTranscripts;
        }

        // returns standard deviation (population)
        protected static double StdDev(List<double> Values)
        {
            double avg = Values.Average();
            double squareSum = 0;
            foreach (var value in Values)
            {
                double diff = value - avg;
                squareSum += diff * diff;
            }
            squareSum = Math.Sqrt(squareSum / Values.Count);
            return squareSum;
        }

        internal static void SaveByteArray(byte[] data, string path)
        {
            using (var bw = new BinaryWriter(File.Open(path, FileMode.Create)))
            {
                bw.Write(data);
            }
        }

        protected void DisposeClients()
        {
            if (Client == null) return;
            try { Client.Dispose(); }
            catch (Exception e) { Log("Warning, error disposing annotation client: {0}", e.ToString()); }
            Client = null;
        }

        protected void GetClients(AnnotationClientSettings settings)
        {
            DisposeClients();
            Log(">>> Connecting to annotation server {0} ...", settings.BaseUri);
            Client = new AnnotationClient(settings);
        }

        protected void InitiateClients(AnnotationRequestSettings requestSettings)
        {
            AnnotationJobGUID = Client.InitiateAnnotationJob(Collection, requestSettings);
            Log(">>> Job with GUID {0} initiated on annotation server", AnnotationJobGUID);
        }

        protected bool VersionStringIsNewer(string A, string B)
        {
            char[] dotChar = {'.'};
            string[] aBits = A.Split(dotChar);
            string[] bBits = B.Split(dotChar);
            int n = Math.Min(aBits.Length, bBits.Length);
            for (int i = 0; i < n; i++)
            {
                int aNum;
                if (!Int32.TryParse(aBits[i], out aNum))
                {
                    Console.WriteLine("Warning: Bogus version number '{0}'", A);
                    continue;
                }
                int bNum;
                if (!Int32.TryParse(bBits[i], out bNum))
                {
                    Console.WriteLine("Warning: Bogus version number '{0}'", B);
                    continue;
                }
                if (aNum > bNum) return true;
                if (aNum < bNum) return false;
            }
            if (aBits.Length > bBits.Length) return true;
            return false;
        }

        protected AnnotationCollection GetCollection()
        {
            string referenceSpecies = null;
            string referenceProvider = null;
            string referenceVersion = null;
            try
            {
                var reference = new Reference(Parameters.ReferenceFolder);
                referenceSpecies = reference.Species.ToLowerInvariant();
                referenceProvider = reference.Provider.ToLowerInvariant();
                referenceVersion = reference.Version.ToLowerInvariant();
            }
            catch (Exception ex)
            {
                Error("Error, invalid reference folder found in vcf header or passed as command line option (--reference). {0}", ex.ToString());
                ExitCode = ExitCodes.NoAnnotationAvailable;
                return null;
            }

            IEnumerable<AnnotationCollection> collections = null;
            Exception lastException = null;
            int attempts = 0;
            int maxAttempts = 10;
            while (collections == null)
            {
                attempts++;
                if (attempts > maxAttempts)
                {
                    ExitCode = ExitCodes.Failure;
                    throw new Exception(string.Format("Unable to get AnnotationCollections from AnnotationClient after {0} attempts. Giving up!", attempts), lastException);
                }
                try
                {
                    collections = Client.AnnotationCollections;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    if (attempts < maxAttempts)
                    {
                        Error("Warning: failed to get AnnotationCollections from AnnotationClient (attempt {0}). Retrying...", attempts);
                    }
                }
            }
            if (attempts > 1)
            {
                Error("Received annotation collections after {0} attempts", attempts);
            }

            AnnotationCollection bestMatch = null;
            foreach (var collection in collections)
            {
                bool bestMatchIsNoncanonical = false;
                string species = collection.Species.ToLowerInvariant();
                bool speciesMatch = (referenceSpecies == null || referenceSpecies == species ||
                                     referenceSpecies == "homo_sapiens" && species == "human");
                if (speciesMatch)
                {
                    var provider = collection.Provider.ToLowerInvariant();
                    var genome = collection.Revision;
                    if (String.IsNullOrEmpty(genome))
                    {
                        genome = collection.ReferenceGenome;
                    }

                    bool providerMatch = (referenceProvider == null);
                    if (Parameters.AnnotationVersion == null || String.Compare(Parameters.AnnotationVersion, collection.Dataset.Version, true) == 0)
                    {
                        if (bestMatch == null || !VersionStringIsNewer(bestMatch.Dataset.Version, collection.Dataset.Version))
                        {
                            if (referenceProvider != null)
                            {
                                if (referenceProvider == provider && String.Equals(referenceVersion, genome, StringComparison.OrdinalIgnoreCase))
                                {
                                    providerMatch = true;
                                }
                                if (referenceProvider == "ucsc" && referenceVersion == "hg19")
                                {
                                    if ((provider == "ensembl" && genome == "GRCh37"))
                                    {
                                        providerMatch = true;
                                    }
                                    if ((provider == "ensembl" && genome == "GRCh37.1"))
                                    {
                                        providerMatch = true;
                                    }
                                    if ((provider == "ncbi" && genome == "build37.1"))
                                    {
                                        providerMatch = true;
                                    }
                                    if ((provider == "ncbi" && genome == "build37.2"))
                                    {
                                        providerMatch = true;
                                    }
                                    if ((provider == "ncbi" && genome == "GRCh37"))
                                    {
                                        providerMatch = true;
                                    }
                                    if ((provider == "ncbi" && genome == "GRCh37.1"))
                                    {
                                        providerMatch = true;
                                    }
                                    bestMatchIsNoncanonical = true;
                                }
                                if (referenceProvider == "ensembl" && referenceVersion == "grch37")
                                {
                                    if (genome == "GRCh37" || genome == "GRCh37.1")
                                    {
                                        providerMatch = true;
                                        bestMatchIsNoncanonical = false;
                                    }
                                }
                            }

                            if (providerMatch)
                            {
                                if (Parameters.AnnotationDatabase == "ensembl" && collection.TranscriptSource == TranscriptSource.Ensembl)
                                {
                                    ExcludeMito = bestMatchIsNoncanonical;
                                    bestMatch = collection;
                                }
                                if (Parameters.AnnotationDatabase == "refseq" && collection.TranscriptSource == TranscriptSource.RefSeq)
                                {
                                    ExcludeMito = bestMatchIsNoncanonical;
                                    bestMatch = collection;
                                }
                            }
                        }
                    }
                }
            }
            if (bestMatch != null)
            {
                Log(">>> Found {0} transcript collection version {1}", Parameters.AnnotationDatabase, bestMatch.Dataset.Version);
                if (ExcludeMito) Log (">>> No annotations will be provided for mitochondrial variants");
                return bestMatch;
            }

            string appendMessage = Parameters.AnnotationVersion == null ? "" : String.Format(" and database version ({0})", Parameters.AnnotationVersion);
            Error("No annotation collection matches the specified reference genome{3}: species {0}, provider {1}, version {2}",
                referenceSpecies, referenceProvider, referenceVersion, appendMessage);
            ExitCode = ExitCodes.NoAnnotationAvailable;
            return null;
        }

        protected void ReorderAnnotationRecords(VcfChunk chunk)
        {
            if (chunk.Result == null) return;
            Dictionary<string, int> variantPositions = new Dictionary<string, int>();
            for (int n = 0; n < chunk.Variants.Count; n++)
            {
                var v = chunk.Variants[n];
                var key = string.Format("{0}:{1}:{2}:{3}", v.Chromosome, v.Position, v.ReferenceAllele, v.VariantAlleles);
                variantPositions[key] = n;
            }
            List<AnnotationResult> reordered = new List<AnnotationResult>(new AnnotationResult[chunk.Variants.Count]);
            foreach (var r in chunk.Result)
            {
                var key = string.Format("{0}:{1}:{2}:{3}", r.Variant.Chromosome, r.Variant.Position, r.Variant.ReferenceAllele, r.Variant.VariantAlleles);
                if (!variantPositions.ContainsKey(key))
                {
                    Error("Unexpected variant key: {0}", key);
                    continue;
                }
                int pos = variantPositions[key];
                reordered[pos] = r;
            }
            chunk.Result = reordered;
        }

        protected void MergeSkippedRecordsToVariants(VcfChunk chunk)
        {
            if (chunk.VariantsFiltered == null || chunk.VariantsFiltered.Count == 0) return;
            var n = chunk.SkippedAnnotation.Count;
            var newVariants = new List<Variant>(n);
            var newLines = new List<string[]>(n);
            var newResults = new List<AnnotationResult>(n);
            int i = 0;
            int j = 0;
            foreach (var skipped in chunk.SkippedAnnotation)
            {
                if (skipped)
                {
                    newVariants.Add(chunk.VariantsFiltered[j]);
                    newLines.Add(chunk.LinesFiltered[j]);
                    var ar = new AnnotationResult();
                    ar.Variant = chunk.VariantsFiltered[j];
                    ar.Annotation = new Dictionary<AnnotationGroupName, Dictionary<string, Dictionary<string, string>>>();
                    newResults.Add(ar);
                    j++;
                }
                else
                {
                    newVariants.Add(chunk.Variants[i]);
                    newLines.Add(chunk.Lines[i]);
                    newResults.Add(chunk.Result[i]);
                    i++;
                }
            }
            chunk.Variants = newVariants;
            chunk.Lines = newLines;
            chunk.Result = newResults;
            chunk.VariantsFiltered.Clear();
            chunk.LinesFiltered.Clear();
        }

        protected AnnotationClientSettings GetClientSettings()
        {
            string assemblyFolder = Utilities.GetAssemblyFolder(typeof(AnnotatorBase));

            string parentFolder = Path.GetDirectoryName(assemblyFolder);
            string isisExecutable = Path.Combine(Path.GetDirectoryName(parentFolder), "Isis.exe");
            var asm = Assembly.GetAssembly(typeof(AnnotationClientSettings));
            var assemblyName = asm.GetName();
            var clientId = String.Format("{0}-{1}", assemblyName.Name, assemblyName.Version.ToString());
            string clientName = clientId;

            if (File.Exists(isisExecutable))
            {
                var isisName = AssemblyName.GetAssemblyName(isisExecutable);
                clientName = string.Format("{0}-{1}", isisName.Name, isisName.Version.ToString());
            }

            string windowsUser = WindowsIdentity.GetCurrent().Name;
            clientName += string.Format("_{0}", windowsUser);

            var settings = new AnnotationClientSettings(clientName, Parameters.BaseUri, Parameters.ApiVersion);
            settings.BaseSpaceAuthToken = Parameters.BaseSpaceToken;
            settings.ClientType = Parameters.WireSerializationFormat;
            Log(">>> ClientID {0}", settings.ClientId);
            Log(">>> SDK {0} with ApiVersion {1}", clientId, settings.ApiVersion ?? "null");
            return settings;
        }

        protected void ParseHeaderLine(string headerLine, List<string> Headers)
        {
            if (headerLine.StartsWith("##reference=") && Parameters.ReferenceFolder == null)
            {
                Parameters.ReferenceFolder = headerLine.Substring(12);
            }
            Headers.Add(headerLine);
        }

        public List<string> UpdateVCFHeader(List<string> originalHeaderLines)
        {
            Dictionary<string, string> filterHeaders = new Dictionary<string, string>();
            Dictionary<string, string> formatHeaders = new Dictionary<string, string>();
            Dictionary<string, string> infoHeaders = new Dictionary<string, string>();
            string dbSnpBuild = null;
            string skipAnnotationFlagHeader = null;
            string annotationCollectionHeader = null;
            List<string> outputHeaders = new List<string>();
            foreach (var headerLine in originalHeaderLines)
            {
                int eq = headerLine.IndexOf('=');
                string headerType = (eq < 0 ? headerLine : headerLine.Substring(0, eq));
                switch (headerType)
                {
                    case "##FILTER":
                        {
                            var filterName = GetFilterName(headerLine);
                            filterHeaders[filterName] = headerLine;
                            break;
                        }
                    case "##INFO":
                        {
                            var infoName = GetFilterName(headerLine);
                            infoHeaders[infoName] = headerLine;
                            break;
                        }
                    case "##FORMAT":
                        {
                            var formatName = GetFilterName(headerLine);
                            formatHeaders[formatName] = headerLine;
                            break;
                        }
                    case "##dbSNP_build":
                        {
                            dbSnpBuild = headerLine;
                            break;
                        }
                    case "##skipAnnotationForVariantFilter":
                    case "##skipannotationforvariantfilter":
                        {
                            skipAnnotationFlagHeader = headerLine;
                            break;
                        }
                    case "##fileformat":
                        {
                            break;
                        }
                    default:
                        {
                            outputHeaders.Add(headerLine);
                            break;
                        }
                }
            }
            if (Parameters.Structural)
            {
                if (Parameters.AnnotationDatabase == "refseq")
                {
                    infoHeaders["refseq_gene_id"] = "##INFO=<ID=refseq_gene_id,Number=.,Type=String,Description=\"RefSeqGene IDs\">";
                }
                else
                {
                    infoHeaders["ensembl_gene_id"] = "##INFO=<ID=ensembl_gene_id,Number=.,Type=String,Description=\"Ensembl Gene IDs\">";
                }
            }
            else
            {
                annotationCollectionHeader = "##annotationcollectionversion=" + Collection.Dataset.Version;

                var parsedVarsionSplit = Collection.Dataset.Version.Split(new[]{'.'});
                string vepVersion = parsedVarsionSplit[0];

                infoHeaders["CSQT"] =
                    "##INFO=<ID=CSQT,Number=.,Type=String,Description=\"Transcript consequence as predicted by VEP version " +
                    vepVersion + ". Transcript source: " + Parameters.AnnotationDatabase +
                    ".  Format: HGNC|TranscriptID|Consequence\">";

                infoHeaders["CSQR"] =
                    "##INFO=<ID=CSQR,Number=.,Type=String,Description=\"Regulatory consequence type as predicted by VEP version " +
                    vepVersion + ". Feature source: Ensembl.  Format: RegulatoryID|Consequence\">";
                infoHeaders["AF1000G"] = "##INFO=<ID=AF1000G,Number=1,Type=String,Description=\"The allele frequency from all populations of 1000 genomes data\">";
                infoHeaders["AA"] = "##INFO=<ID=AA,Number=1,Type=String,Description=\"The inferred allele ancestral to the chimpanzee/human lineage\">";
                infoHeaders["GMAF"] = "##INFO=<ID=GMAF,Number=.,Type=String,Description=\"Global minor allele frequency (GMAF); technically, the frequency of the second most frequent allele.  Format: GlobalMinorAllele|AlleleFreqGlobalMinor\">";
                infoHeaders["EVS"] = "##INFO=<ID=EVS,Number=.,Type=String,Description=\"Allele frequency, sample count and coverage taken from the Exome Variant Server (EVS). Format:  AlleleFreqEVS|EVSCoverage|EVSSamples\">";
                infoHeaders["cosmic"] = "##INFO=<ID=cosmic,Number=.,Type=String,Description=\"The numeric identifier for the variant in the Catalogue of Somatic Mutations in Cancer (COSMIC) database\">";
                if (Parameters.HGMD)
                {
                    infoHeaders["hgmd"] = "##INFO=<ID=hgmd,Number=.,Type=String,Description=\"The numeric identifier for the variant in the Human Gene Mutation Database (HGMD)\">";
                }
                infoHeaders["clinvar"] = "##INFO=<ID=clinvar,Number=.,Type=String,Description=\"Clinical significance\">";
                infoHeaders["phastCons"] = "##INFO=<ID=phastCons,Number=0,Type=Flag,Description=\"Denotes if the variant is an identical or similar sequence that occurs between species and maintained between species throughout evolution\">";
                if (Parameters.SkipAnnotationForVariantFilter != null)
                {
                    skipAnnotationFlagHeader = string.Format("##skipAnnotationForVariantFilter={0}", string.Join(";", Parameters.SkipAnnotationForVariantFilter));
                }
            }
            var annotatorHeader = "##annotator=EldeNoService";
            var annotationServiceUriHeader = "##annotationserviceuri=" + Parameters.BaseUri;
            var annotationServiceVersionHeader = "##annotationserviceversion=" + Client.IasStatus.ServiceVersion;
            var updatedHeaderLines = new List<string>{"##fileformat=VCFv4.1"};
            foreach (var a in formatHeaders.Values)
            {
                updatedHeaderLines.Add(a);
            }
            foreach (var a in infoHeaders.Values)
            {
                updatedHeaderLines.Add(a);
            }
            updatedHeaderLines.Add(annotatorHeader);
            updatedHeaderLines.Add(annotationServiceUriHeader);
            updatedHeaderLines.Add(annotationServiceVersionHeader);
            if (annotationCollectionHeader != null)
            {
                updatedHeaderLines.Add(annotationCollectionHeader);
            }
            if (dbSnpBuild != null)
            {
                updatedHeaderLines.Add(dbSnpBuild);
            }
            if (skipAnnotationFlagHeader != null)
            {
                updatedHeaderLines.Add(skipAnnotationFlagHeader);
            }
            foreach (var a in filterHeaders.Values)
            {
                updatedHeaderLines.Add(a);
            }
            updatedHeaderLines.AddRange(outputHeaders);
            return updatedHeaderLines;
        }

        public static string GetFilterName(string filterLine)
        {
            int iStart = filterLine.IndexOf("ID=")+3;
            int iEnd = filterLine.IndexOf(",", iStart);
            return filterLine.Substring(iStart, iEnd - iStart);
        }

        public static string UpdateDbSnp(string existingID, string newID)
        {
            if (existingID == ".") existingID = "";
            string result = "";
            foreach (var i in existingID.Split(';'))
            {
                if (i.ToUpper().StartsWith("RS") || i.Length == 0)
                {
                    continue;
                }
                result += (result.Length == 0 ? i : ";" + i);
            }
            if (!String.IsNullOrEmpty(newID))
            {
                result += (result.Length == 0 ? newID : ";" + newID);
            }
            if (result == "")
            {
                result = ".";
            }
            return result;
        }

        protected void ProcessAllelicGroup(Dictionary<string, Dictionary<string, string>> group, AnnotationTags tags)
        {
        }

        private float? GetLowestValue(string commaSeparatedValues)
        {
            string[] valueStrings = commaSeparatedValues.Split(',');
            List<float> values = new List<float>();
            foreach (var valueString in valueStrings)
            {
                float val = 0;
                if (Single.TryParse(valueString, out val))
                {
                    values.Add(val);
                }
            }
            if (values.Count > 0)
            {
                return values.Min();
            }
            else 
            {
                return null;
            }
        }

        protected void ProcessPositionalGroup(Dictionary<string, Dictionary<string, string>> group, AnnotationTags tags)
        {
            string evsAlleleFreq = null;
            string evsCoverage = null;
            string evsSamples = null;
            string evsGlobalMinorAlleleFreq = null;
            string globalMinorAlleleList = null;
            foreach (var source in group.OrderBy(p => p.Key))
            {
                foreach (var s in source.Value)
                {
                    switch (s.Key.ToLowerInvariant())
                    {
                        case "ancestralallele":
                            {
                                tags.AA = s.Value;
                                break;
                            }
                        case "allelefreq":
                            {
                                float? freq = GetLowestValue(s.Value);
                                tags.AF = freq.HasValue ? String.Format("{0:F4}", freq / 100) : null;
                                break;
                            }
                        case "allelefreqevs":
                            {
                                float? freq = GetLowestValue(s.Value);
                                evsAlleleFreq = freq.HasValue ? String.Format("{0:F4}", freq / 100) : null;
                                break;
                            }
                        case "allelefreqglobalminor":
                            {
                                float? freq = GetLowestValue(s.Value);
                                evsGlobalMinorAlleleFreq = freq.HasValue ? String.Format("{0:F4}", freq / 100) : null;
                                break;
                            }
                        case "conservedoverlap":
                            {
                                if (0 == String.Compare("yes", s.Value, true))
                                {
                                    tags.phastCons = true;
                                }
                                break;
                            }
                        case "dbsnpid":
                            {
                                tags.DBSNPID = s.Value.Replace(" ","");
                                break;
                            }
                        case "evscoverage":
                            {
                                evsCoverage = s.Value;
                                break;
                            }
                        case "evssamples":
                            {
                                evsSamples = s.Value;
                                break;
                            }
                        case "globalminorallele":
                            {
                                globalMinorAlleleList = s.Value;
                                break;
                            }
                        default:
                            {
                                break;
                            }
                    }
                }
            }
            if (evsCoverage != null && evsSamples != null)
            {
                if (evsAlleleFreq != null)
                {
                    tags.EVS = string.Format("{0}|{1}|{2}", evsAlleleFreq, evsCoverage, evsSamples);
                }
                else
                {
                    tags.EVS = string.Format("{0}|{1}|{2}", 0, evsCoverage, evsSamples);
                }
            }
            if (globalMinorAlleleList != null && evsGlobalMinorAlleleFreq != null)
            {
                tags.GMAF = string.Format("{0}|{1}", globalMinorAlleleList, evsGlobalMinorAlleleFreq);
            }
        }

        protected void ProcessHGMDGroup(Dictionary<string, Dictionary<string, string>> group, AnnotationTags tags, ref int annotationCounter)
        {
            foreach (var entry in group)
            {
                annotationCounter++;
                if (annotationCounter > 1) tags.HGMD += ',';
                tags.HGMD += entry.Key;
            }
        }

        protected void ProcessCosmicGroup(Dictionary<string, Dictionary<string, string>> group, AnnotationTags tags, ref int annotationCounter)
        {
            foreach (var entry in group)
            {
                annotationCounter++;
                if (annotationCounter > 1) tags.Cosmic += ',';
                tags.Cosmic += entry.Key;
            }
        }

        protected void ProcessClinvarGroup(Dictionary<string, Dictionary<string, string>> group, AnnotationTags tags, ref int annotationCounter)
        {
            foreach (var entry in group)
            {
                string clinicalSignificance = null;
                foreach (var value in entry.Value)
                {
                    switch (value.Key.ToLowerInvariant())
                    {
                        case "clinicalsignificance":clinicalSignificance = value.Value;break;
                    }
                }
                if (String.IsNullOrEmpty(clinicalSignificance)) continue;
                annotationCounter++;
                if (annotationCounter > 1) tags.Clinvar += ',';
                tags.Clinvar += clinicalSignificance;
            }
        }

        protected void ProcessRegulatoryGroup(Dictionary<string, Dictionary<string, string>> group, AnnotationTags tags, AnnotationResult result, HashSet<string> geneIDs, ref int annotationCounter, out Dictionary<string, Dictionary<string, string>> sortedGroup)
        {
            sortedGroup = new Dictionary<string, Dictionary<string, string>>(new SortedDictionary<string, Dictionary<string, string>>(group));
            foreach (var trns in sortedGroup)
            {
                csqFields.Clear();
                csqFields.Feature = trns.Key;
                foreach (var value in trns.Value)
                {
                    switch (value.Key.ToLowerInvariant())
                    {
                        case "consequence":
                            {
                                // note: substitute commas because string is quite often in CSV field
                                csqFields.Consequence = value.Value.Replace(",", ":").Replace(" ", "");
                                break;
                            }
                    }
                }
                annotationCounter++;
                if (annotationCounter > 1) tags.CSQRString += ',';
                tags.CSQRString += BuildCSQRstring(csqFields);
            }
        }

        protected void ProcessTranscriptGroup(Dictionary<string, Dictionary<string, string>> group, AnnotationTags tags, AnnotationResult result, HashSet<string> geneIDs, ref int annotationCounter, out Dictionary<string, Dictionary<string, string>> sortedGroup)
        {
            sortedGroup = new Dictionary<string, Dictionary<string, string>>(new SortedDictionary<string, Dictionary<string, string>>(group));
            foreach (var trns in sortedGroup)
            {
                csqFields.Clear();
                csqFields.Feature = trns.Key;
                foreach (var value in trns.Value)
                {
                    switch (value.Key.ToLowerInvariant())
                    {
                        case "consequence":
                            {
                                // note: substitute commas because string is quite often in CSV field
                                csqFields.Consequence = value.Value.Replace(",", ":").Replace(" ", "");
                                break;
                            }
                        case "hgnc":
                            {
                                csqFields.HGNC = value.Value;
                                break;
                            }
                        case "iscanonical":
                            {
                                csqFields.Canonical = value.Value;
                                break;
                            }
                        case "gene": csqFields.Gene = value.Value; break;
                        case "featuretype": csqFields.FeatureType = value.Value; break;
                        case "cdspos": csqFields.CDSPosition = value.Value; break;
                    }
                }
                if (csqFields.Canonical == null || (csqFields.Canonical.ToLowerInvariant() != "true" && csqFields.Canonical.ToLowerInvariant() != "yes")) continue;
                annotationCounter++;
                if (annotationCounter > 1) tags.CSQTString += ',';
                if (Parameters.Structural)
                {
                    AddGeneID(geneIDs, csqFields);
                }
                else
                {
                    tags.CSQTString += BuildCSQTstring(csqFields);
                }
            }
        }

        public void GetCSQString(AnnotationResult result, AnnotationTags tags)
        {
            tags.CSQTString = "";
            tags.CSQRString = "";
            int csqtCount = 0;
            int csqrCount = 0;
            int cosmicCount = 0;
            int hgmdCount = 0;
            int clinvarCount = 0;
            HashSet<string> geneIDs = null;
            if (Parameters.Structural)
            {
                geneIDs = new HashSet<string>();
            }

            Dictionary<string, Dictionary<string, string>> sortedTranscriptGroup = null;
            Dictionary<string, Dictionary<string, string>> sortedRegulatoryGroup = null;
            foreach (var annotationGroup in result.Annotation)
            {
                // annotationGroup.Key is the data source
                // each annotationGroup.Value is a dictionary of transcripts (or whatever)
                // each transcript is a dictionary of key/value annotation pairs associated with that transcript
                if (Parameters.VerboseLogging) Log("Group: {0}", annotationGroup.Key);
                switch (annotationGroup.Key)
                {
                    case AnnotationGroupName.Allelic:
                        {
                            ProcessAllelicGroup(annotationGroup.Value, tags);
                            break;
                        }
                    case AnnotationGroupName.Positional:
                        {
                            ProcessPositionalGroup(annotationGroup.Value, tags);
                            break;
                        }
                    case AnnotationGroupName.Regulatory:
                        {
                            sortedRegulatoryGroup = null;
                            ProcessRegulatoryGroup(annotationGroup.Value, tags, result, geneIDs, ref csqrCount, out sortedRegulatoryGroup);
                            break;
                        }
                    case AnnotationGroupName.Cosmic:
                        {
                            ProcessCosmicGroup(annotationGroup.Value, tags, ref cosmicCount);
                            break;
                        }
                    case AnnotationGroupName.Hgmd:
                        {
                            if (Parameters.HGMD)
                            {
                                ProcessHGMDGroup(annotationGroup.Value, tags, ref hgmdCount);
                            }
                            break;
                        }
                    case AnnotationGroupName.Clinvar:
                        {
                            ProcessClinvarGroup(annotationGroup.Value, tags, ref clinvarCount);
                            break;
                        }
                    case AnnotationGroupName.RefSeqTranscripts:
                    case AnnotationGroupName.EnsemblTranscripts:
                        {
                            if (annotationGroup.Key == TranscriptGroup)
                            {
                                ProcessTranscriptGroup(annotationGroup.Value, tags, result, geneIDs, ref csqtCount, out sortedTranscriptGroup);
                            }
                            break;
                        }
                }
            }
            if (!Parameters.HGMD)
            {
                result.Annotation.Remove(AnnotationGroupName.Hgmd);
            }
            if (sortedTranscriptGroup != null)
            {
                result.Annotation[TranscriptGroup] = sortedTranscriptGroup;
            }
            if (sortedRegulatoryGroup != null)
            {
                result.Annotation[AnnotationGroupName.Regulatory] = sortedRegulatoryGroup;
            }
            tags.Genes = GetGenesString(geneIDs);
            if (csqtCount == 0)
            {
                tags.CSQTString = null;
            }
            if (csqrCount == 0)
            {
                tags.CSQRString = null;
            }
        }

        private string GetGenesString(HashSet<string> geneIDs)
        {
            if (geneIDs == null || geneIDs.Count == 0) return null;
            string retVal = "";
            foreach (var id in geneIDs)
            {
                retVal += (retVal == "" ? id : "," + id);
            }
            return retVal;
        }

        /// <summary>
        /// Updates the InfoFields dictionary with the supplied tags
        /// </summary>
        /// <param name="InfoFields"></param>
        protected void UpdateInfoTags(Dictionary<string, string> InfoFields, AnnotationTags tags)
        {
            if (tags.AA != null)
            {
                InfoFields["AA"] = tags.AA;
            }

            if (tags.AF != null)
            {
                InfoFields["AF1000G"] = tags.AF;
            }

            if (tags.Cosmic != null)
            {
                InfoFields["cosmic"] = tags.Cosmic;
            }

            if (tags.EVS != null)
            {
                InfoFields["EVS"] = tags.EVS;
            }

            if (tags.GMAF != null)
            {
                InfoFields["GMAF"] = tags.GMAF;
            }

            if (tags.HGMD != null)
            {
                InfoFields["hgmd"] = tags.HGMD;
            }

            if (tags.Clinvar != null)
            {
                InfoFields["clinvar"] = tags.Clinvar;
            }

            if (tags.phastCons)
            {
                InfoFields["phastCons"] = null;
            }
            else
            {
                if (InfoFields.ContainsKey("phastCons"))
                {
                    InfoFields.Remove("phastCons");
                }
            }
        }


        private void AddGeneID(HashSet<string> geneIDs, CSQ csqfields)
        {
            if (IsGenic(csqFields))
            {
                if (Parameters.AnnotationDatabase == "refseq")
                {
                    if (csqFields.Gene != null && csqFields.Gene.StartsWith("ENSG"))
                    {
                        Log("Warning: found ensembl gene id when refseq source was requested. Ensembl gene id will not be used for annotation: {0}", csqFields.Gene);
                    }
                    if (csqFields.Gene != null)
                    {
                        geneIDs.Add(csqFields.Gene);
                    }
                    else
                    {
                        geneIDs.Add("");
                    }
                }
                else
                {
                    if (csqFields.Gene != null && !csqFields.Gene.StartsWith("ENSG"))
                    {
                        Log("Warning: found gene that does not appear to be from ensembl database. Gene will not be used for annotation. Gene: {0}", csqFields.Gene);
                    }
                    if (csqFields.Gene != null)
                    {
                        geneIDs.Add(csqFields.Gene);
                    }
                    else
                    {
                        geneIDs.Add("");
                    }
                }
            }
        }

        private static bool IsGenic(CSQ csqFields)
        {
            if (csqFields == null || csqFields.Canonical == null) return false;
            // n.b. canonical flags from refseq are just 'YES' despite the field name...hence the lower-case check below.
            var canonical = csqFields.Canonical.ToLower();
            if (canonical != "true" && canonical != "yes") return false;
            if (!String.IsNullOrEmpty(csqFields.CDSPosition)) return true;
            var consequence = csqFields.Consequence.ToLower();
            if (consequence == "5_prime_utr_variant" || consequence == "3_prime_utr_variant") return true;
            bool intronCheck = false;
            if (consequence == "intron_variant" || consequence == "splice_region_variant" || consequence == "splice_donor_variant" || consequence == "splice_acceptor_variant")
            {
                intronCheck = true;
            }
            bool geneSetCheck = false;
            if (!String.IsNullOrEmpty(csqFields.Gene) || (csqFields.FeatureType.ToLower() == "transcript" && !String.IsNullOrEmpty(csqFields.Feature)))
            {
                geneSetCheck = true;
            }
            if (intronCheck && geneSetCheck) return true;
            return false;
        }

        private string BuildCSQTstring(CSQ csqFields)
        {
            string retVal = null;
            retVal += csqFields.HGNC + "|";
            retVal += csqFields.Feature + "|";
            retVal += csqFields.Consequence;
            return retVal;
        }

        private string BuildCSQRstring(CSQ csqFields)
        {
            string retVal = null;
            retVal += csqFields.Feature + "|";
            retVal += csqFields.Consequence;
            return retVal;
        }

        protected void InputThread(string InputPath, ref Dictionary<string, int> ChromosomeNumbers)
        {
            int chromCounter = 1;
            int? minChunkID = null;
            using (var vcfReader = new SequencingFiles.GzipReader(InputPath))
            {
                while (true)
                {
                    if (ExitCode != ExitCodes.Success) return;
                    int numChunks = 0;
                    VcfChunk retryChunk = null;
                    lock (Chunks)
                    {
                        numChunks = Chunks.Count;
                        if (AtEOF && numChunks == 0) break;
                        foreach (var c in Chunks)
                        {
                            if (c.IsSubmitted && !c.IsAnnotated)
                            {
                                if (Parameters.TotalTimer.ElapsedMilliseconds > Parameters.TotalTimeout)
                                {
                                    string message = string.Format("Error: Unable to annotate file after {0} min.  Giving up!", Math.Round(Parameters.TotalTimer.Elapsed.TotalMinutes));
                                    Error(message);
                                    ExitCode = ExitCodes.Failure;
                                    return;
                                }
                                if (c.TotalTimer.ElapsedMilliseconds > Parameters.ChunkTotalTimeout)
                                {
                                    string message = string.Format("Error: Unable to annotate Chunk {0} after {1} min.  Giving up!", c.ID, Math.Round(c.TotalTimer.Elapsed.TotalMinutes));
                                    Error(message);
                                    ExitCode = ExitCodes.Failure;
                                    return;
                                }
                                var threshold = Parameters.ChunkRequestTimeout * (c.RetryCount + 1);
                                if (minChunkID != null && (c.ID < minChunkID + Parameters.ConcurrentRequestCount))
                                {
                                    threshold = 2 * threshold;
                                }
                                if (threshold < Parameters.ChunkRequestTimeout) threshold = Parameters.ChunkRequestTimeout;
                                if (c.RequestTimer.ElapsedMilliseconds > threshold)
                                {
                                    Error(">>> Annotation request for Chunk {0} timed out after {1} seconds.  Retrying...", c.ID, Math.Round(c.RequestTimer.Elapsed.TotalSeconds));
                                    c.TotalTimer.Stop();
                                    c.RequestTimer.Stop();
                                    c.RetryCount++;
                                    c.IsSubmitted = false;
                                }
                            }
                            if (retryChunk == null && !c.IsSubmitted)
                            {
                                retryChunk = c;
                            }
                        }
                        if (retryChunk != null && Collection != null)
                        {
                            retryChunk.RequestTimer.Restart();
                            retryChunk.TotalTimer.Start();
                            int oldChunkID = retryChunk.ID;
                            int uploadTimeout = (int)(Parameters.UploadTimeout + Parameters.UploadTimeoutIncreaseFactor * retryChunk.RetryCount * (retryChunk.RetryCount + 1) / 2.0);
                            int id = Client.UploadJobChunk(retryChunk.Variants, (i, r, e) => AnnotationResultCallback(i, r, e), Parameters.SecondPass || !Parameters.TwoPasses, uploadTimeout);
                            retryChunk.ID = id;
                            if (minChunkID == null) minChunkID = id;
                            if (oldChunkID != -1) Error(">>> Chunk {0} reborn with new ID {1}", oldChunkID, retryChunk.ID);
                            Log(">>> Chunk {0} with {1} records submitted to annotation client (skipped annotation for {2} records) ", retryChunk.ID, retryChunk.Variants.Count, retryChunk.VariantsFiltered.Count);
                            retryChunk.IsSubmitted = true;
                        }
                    }
                    if (numChunks >= Parameters.ConcurrentRequestCount || AtEOF)
                    {
                        Thread.Sleep(500);
                        continue;
                    }
                    var chunk = new VcfChunk(Parameters.ChunkSize);
                    bool reachedEndOfInput = false;
                    while (true)
                    {
                        string line = vcfReader.ReadLine();
                        // after reading first nonheader line from input, safe to assume header reading is complete
                        // we could even call UpdateVCFHeader(...) at this point, but might as well do it where it'll be used
                        if (line == null || !line.StartsWith("#"))
                        {
                            if (Collection == null)
                            {
                                Collection = GetCollection();
                                if (Collection == null)
                                {
                                    Error("Unable to annotate: No annotation collection found.");
                                    ExitCode = ExitCodes.NoAnnotationAvailable;
                                    return;
                                }
                                InitiateClients(RequestSettings);
                            }
                            HeadersRead = true;
                        }
                        if (line == null)
                        {
                            reachedEndOfInput = true;
                            break;
                        }
                        if (line.StartsWith("#"))
                        {
                            ParseHeaderLine(line, Headers);
                            continue;
                        }
                        var record = VcfParser.GetVariant(line);
                        if (record == null)
                        {
                            Error("Ignoring invalid vcf line: '{0}'", line.Trim());
                            continue;
                        }
                        if (ChromosomeNumbers != null)
                        {
                            if (!ChromosomeNumbers.ContainsKey(record.bits[0]))
                            {
                                ChromosomeNumbers[record.bits[0]] = chromCounter++;
                            }
                        }
                        if (Parameters.SkipAnnotationForVariantFilter != null && record.filter != null && record.filter.Overlaps(Parameters.SkipAnnotationForVariantFilter))
                        {
                            chunk.VariantsFiltered.Add(record.variant);
                            chunk.LinesFiltered.Add(record.bits);
                            chunk.SkippedAnnotation.Add(true);
                        }
                        else
                        {
                            chunk.Variants.Add(record.variant);
                            chunk.Lines.Add(record.bits);
                            chunk.SkippedAnnotation.Add(false);

                        }
                        if (chunk.Variants.Count >= Parameters.ChunkSize) break;
                    }
                    if (ExitCode != ExitCodes.Success) return;
                    lock (Chunks)
                    {
                        if (chunk.Lines.Count != 0)
                        {
                            Chunks.Add(chunk);
                        }
                        AtEOF = reachedEndOfInput;
                    }
                }
            }
        }

        public static void Log(string format, params object[] args)
        {
            Console.WriteLine(DateTime.Now + " " + format, args);
        }

        public static void Error(string format, params object[] args)
        {
            Console.Error.WriteLine(DateTime.Now + " " + format, args);
        }

        protected void AnnotationResultCallback(int ChunkID, IEnumerable<AnnotationResult> response, Exception e)
        {
            Log(">>> Received Annotation result callback from chunk {0}", ChunkID);
            VcfChunk chunk = null;
            lock (Chunks)
            {
                foreach (VcfChunk c in Chunks)
                {
                    if (c.ID == ChunkID)
                    {
                        chunk = c;
                        break;
                    }
                }
            }
            if (chunk == null)
            {
                if (e != null)
                {
                    Error(">>> Error: Did not expect annotation response for chunk ID {0}. Exception: {1}", ChunkID, e.ToString());
                }
                else
                {
                    Error(">>> Error: Did not expect annotation response for chunk ID {0}", ChunkID);
                }
                return;
            }
            chunk.TotalTimer.Stop();
            chunk.RequestTimer.Stop();
            if (e != null)
            {
                Error(">>> Exception from annotation of chunk {0}: {1}.  Retrying...", ChunkID, e.ToString());
            }
            else if (response != null)
            {
                chunk.Result = response.ToList();
                int n = chunk.Result.Count();
                int m = chunk.Result.Where(p=> p == null).Count();
                if (n != chunk.Variants.Count)
                {
                    Error(">>> Chunk {0} missing {1}/{2} annotations.  Retrying...", chunk.ID, (chunk.Variants.Count - n), chunk.Variants.Count);
                }
                else if (m > 0)
                {
                    Error(">>> Chunk {0} had {1}/{2} null annotation collections.  Retrying...", chunk.ID, m, chunk.Variants.Count);
                }
                else
                {
                    chunk.IsAnnotated = true;
                    return;
                }
            }
            else
            {
                Error(">>> Chunk {0} got no annotations.  Retrying...", chunk.ID);
            }

            chunk.Result = null;
            chunk.IsAnnotated = false;
            if (chunk.TotalTimer.ElapsedMilliseconds > Parameters.ChunkTotalTimeout)
            {
                string message = string.Format("Error: Unable to annotate Chunk {0} after {1} min.  Giving up!", ChunkID, Math.Round(chunk.TotalTimer.Elapsed.TotalMinutes));
                Error(message);
                ExitCode = ExitCodes.Failure;
                return;
            }
            chunk.RetryCount++;
            var delay = (long)Math.Round(Parameters.ResubmissionDelay * chunk.RetryCount * (chunk.RetryCount + 1) / 2.0 - chunk.TotalTimer.ElapsedMilliseconds);
            chunk.TotalTimer.Start();
            Thread.Sleep((int)Math.Max(delay, 0));
            chunk.TotalTimer.Stop();
            lock (Chunks)
            {
                TotalRetryCount++;
                chunk.IsSubmitted = false;
            }
        }

        public class AnnotationTags
        {
            public string AA;                       // Inferred Ancestral Allele (1000 genomes)
            public string AF;                       // Allele Frequency
            public string Cosmic;                   // The numeric identifier for the variant in the Catalogue of Somatic Mutations in Cancer (COSMIC) database
            public string CSQRString;               // Regulatory string for CSQR info header field
            public string CSQTString;               // Transcript string for CSQT info header field
            public string DBSNPID;                  // DBSNP ID
            public string EVS;                      // EVS allele frequency, coverage and sample count
            public string Genes;                    // Comma-separated gene IDs (according to refseq or ensembl as appropriate)
            public string GlobalMinorAllele;
            public string GMAF;                     // Global minor allele and its frequency

            public void Clear()
            {
                AA = null;
                AF = null;
                Cosmic = null;
                CSQRString = null;
                CSQTString = null;
                DBSNPID = null;
                EVS = null;
                Genes = null;
                GlobalMinorAllele = null;
                GMAF = null;
                Clinvar = null;
                HGMD = null;
                phastCons = false;
            }

            public string Clinvar;                  // Clinical significance
            public string HGMD;                     // Human Gene Mutation Database
            public bool phastCons;                  // Conserved region flag
        }

        /// <summary>
        /// Outputs headers to vcf, sets annotation collection id, and writes chunk data to .ant
        /// </summary>
        /// <param name="OutputPathAnnotated"></param>
        protected void OutputThread(string OutputPathAnnotated, string OutputPathUnannotated = null)
        {
            var headersOutput = false;
            AnnotationTags tags = new AnnotationTags();
            string antOutputPath = OutputPathAnnotated + ".ant";
            string antOutputIndex = antOutputPath + ".idx";
            StreamWriter unannotatedOutputWriter = null;

            var infoFields = new Dictionary<string, string>();
            var infoBuilder = new StringBuilder();
            try
            {
                if (!String.IsNullOrEmpty(OutputPathUnannotated))
                {
                    unannotatedOutputWriter = new StreamWriter(OutputPathUnannotated);
                }
                using (var antWriter = new BinaryWriter(File.Open(antOutputPath, FileMode.Create)))
                {
                    antWriter.Write("ANT".ToArray());// magic string (3 bytes)
                    antWriter.Write(AnnotationParameters.AntFormatNumber); // ant format number (4 bytes)
                    antWriter.Write(0);// annotation collection id, filled in after output thread finishes (4 bytes)
                    antWriter.Write(new byte[16]);// first checksum, md5 of vcf output file, filled in after output thread finishes (16 bytes)
                    antWriter.Write(new byte[16]);// second checksum (16 bytes)

                    var currentAnnotations = new List<AnnotationResult>(Parameters.ChunkSize);
                    using (var vcfWriter = new StreamWriter(OutputPathAnnotated))
                    {
                        using (var idxWriter = new StreamWriter(antOutputIndex))
                        {
                            vcfWriter.NewLine = "\n";
                            while (true)
                            {
                                if (ExitCode != ExitCodes.Success) return;
                                VcfChunk chunk = null;
                                int numChunks = 0;
                                lock (Chunks)
                                {
                                    numChunks = Chunks.Count;
                                    if (numChunks == 0 && AtEOF)
                                    {
                                        if (headersOutput)
                                        {
                                            break;
                                        }
                                    }
                                    if (Chunks.Count > 0 && Chunks[0].IsAnnotated)
                                    {
                                        chunk = Chunks[0];
                                        Chunks.RemoveAt(0);
                                    }
                                }
                                if (HeadersRead && !headersOutput)
                                {
                                    var updatedHeaders = UpdateVCFHeader(Headers);
                                    foreach (var hdr in updatedHeaders)
                                    {
                                        vcfWriter.WriteLine(hdr);
                                    }
                                    headersOutput = true;
                                }
                                if (chunk == null)
                                {
                                    Thread.Sleep(200);    
                                    continue;
                                }
                                this.ReorderAnnotationRecords(chunk);
                                this.MergeSkippedRecordsToVariants(chunk);
                                if (chunk.Variants.Count >= Parameters.ChunkSize)
                                    ChunkAnnotationTimes.Add(chunk.RequestTimer.Elapsed.TotalSeconds);
                                // Write rows to vcfWriter
                                // Write annotations to antWriter
                                int numUnannotatedRows = 0;
                                int numSkippedAnnotatedRows = 0;
                                for (int i = 0; i < chunk.Variants.Count; i++)
                                {
                                    var fields = chunk.Lines[i];
                                    infoFields.Clear();
                                    var infoFieldBits = fields[7].Split(';');
                                    foreach (var bit in infoFieldBits)
                                    {
                                        if (bit == ".") continue;

                                        // edge case when a field of info is a flag.  We will treat it as a
                                        // field with value null.  When this field gets written out, if it has null value
                                        // it will be written as a flag instead of a field.
                                        int eq = bit.IndexOf('=');
                                        if (eq == -1)
                                        {
                                            infoFields[bit] = null;
                                        }
                                        else
                                        {
                                            infoFields[bit.Substring(0, eq)] = bit.Substring(eq + 1);
                                        }
                                    }
                                    tags.Clear();
                                    if (chunk.SkippedAnnotation[i])
                                    {
                                        numSkippedAnnotatedRows++;
                                    }
                                    else
                                    {
                                        bool outputUnannotated = true;
                                        if (chunk.Result != null && i < chunk.Result.Count && chunk.Result[i] != null)
                                        {
                                            if (chunk.Result[i].Annotation.Any())
                                            {
                                                foreach (var annoSource in chunk.Result[i].Annotation.Values)
                                                {
                                                    if (annoSource != null && annoSource.Any())
                                                    {
                                                        outputUnannotated = false;
                                                        break;
                                                    }
                                                }
                                            }
                                            if (ExcludeMito && (chunk.Variants[i].Chromosome == "chrM" || chunk.Variants[i].Chromosome == "MT"))
                                            {
                                                chunk.Result[i].Annotation.Clear();
                                                outputUnannotated = false;
                                            }
                                            else
                                            {
                                                try
                                                {
                                                    GetCSQString(chunk.Result[i], tags);
                                                }
                                                catch (Exception xcp)
                                                {
                                                    Error("Error! Unable to parse annotation result for variant: {0} {1} {2} {3}", chunk.Result[i].Variant.Chromosome, chunk.Result[i].Variant.Position, chunk.Result[i].Variant.ReferenceAllele, chunk.Result[i].Variant.VariantAlleles);
                                                    Error("Error from parsing annotation result: {0}", xcp.ToString());
                                                }
                                            }
                                        }
                                        if (outputUnannotated)
                                        {
                                            numUnannotatedRows++;
                                            if (unannotatedOutputWriter != null)
                                            {
                                                unannotatedOutputWriter.WriteLine(string.Join("\t", fields));
                                                if (!Parameters.SecondPass)
                                                {
                                                    continue;
                                                }
                                            }
                                        }
                                    }
                                    currentAnnotations.Add(chunk.Result[i]);
                                    // Update infoFields
                                    if (Parameters.Structural)
                                    {
                                        // remove old gene id tags
                                        if (Parameters.AnnotationDatabase == "refseq")
                                        {
                                            infoFields.Remove("refseq_gene_id");
                                        }
                                        else
                                        {
                                            infoFields.Remove("ensembl_gene_id");
                                        }
                                        // overwrite new gene id tags
                                        if (tags.Genes != null)
                                        {
                                            if (Parameters.AnnotationDatabase == "refseq")
                                            {
                                                infoFields["refseq_gene_id"] = tags.Genes;
                                            }
                                            else
                                            {
                                                infoFields["ensembl_gene_id"] = tags.Genes;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        fields[2] = UpdateDbSnp(fields[2], tags.DBSNPID);
                                        UpdateInfoTags(infoFields, tags);
                                        // Remove DB flag in 2nd VCF
                                        infoFields.Remove("DB");
                                        // Update CSQ in 2nd VCF
                                        if (string.IsNullOrEmpty(tags.CSQRString))
                                        {
                                            if (infoFields.ContainsKey("CSQR"))
                                            {
                                                infoFields.Remove("CSQR");
                                            }
                                        }
                                        else
                                        {
                                            infoFields["CSQR"] = tags.CSQRString;
                                        }
                                        if (string.IsNullOrEmpty(tags.CSQTString))
                                        {
                                            if (infoFields.ContainsKey("CSQT"))
                                            {
                                                infoFields.Remove("CSQT");
                                            }
                                        }
                                        else
                                        {
                                            infoFields["CSQT"] = tags.CSQTString;
                                        }
                                    }

                                    infoBuilder.Clear();
                                    foreach (var element in infoFields)
                                    {
                                        if (infoBuilder.Length > 0)
                                        {
                                            infoBuilder.Append(";");
                                        }
                                        if (element.Value == null)
                                        {
                                            infoBuilder.Append(element.Key);
                                        }
                                        else
                                        {
                                            infoBuilder.AppendFormat("{0}={1}", element.Key, element.Value);
                                        }
                                    }
                                    if (infoBuilder.Length == 0)
                                    {
                                        infoBuilder.Append(".");
                                    }
                                    fields[7] = infoBuilder.ToString();

                                    vcfWriter.WriteLine(string.Join("\t", fields));
                                }
                                WriteBinaryChunk(currentAnnotations, antWriter, idxWriter, Parameters.TempAntSerializationFormat);
                                currentAnnotations.Clear();
                                Log(">>> Chunk {0} got {1} annotated and {2} unannotated ({3} skipped)", chunk.ID, chunk.Result.Count - numUnannotatedRows - numSkippedAnnotatedRows, numUnannotatedRows, numSkippedAnnotatedRows);
                            }
                            Log(">>> Output thread complete.");
                        }
                    }
                    antWriter.Seek(4, SeekOrigin.Begin);
                    antWriter.Write(Collection.Id);
                }
                // Update antWriter bytes for checksum
                UpdateChecksum(antOutputPath, OutputPathAnnotated, false);
            }
            catch (Exception e)
            {
                ExitCode = ExitCodes.Failure;
                Error("Error in output thread: {0}", e.ToString());
            }
            finally
            {
                if (unannotatedOutputWriter != null)
                {
                    unannotatedOutputWriter.Close();
                }
            }
        }

        public static void UpdateChecksum(string antpath, string vcfpath, bool secondChecksum=true)
        {
            if (!File.Exists(antpath) || !File.Exists(vcfpath)) return;
            using (var antWriter = new BinaryWriter(File.Open(antpath, FileMode.Open)))
            {
                if (secondChecksum)
                {
                    antWriter.Seek(24, SeekOrigin.Begin);
                }
                else
                {
                    antWriter.Seek(8, SeekOrigin.Begin);
                }
                antWriter.Write(SequencingFiles.FileHelper.GetMD5Checksum(vcfpath));
            }
        }

        protected static void WriteBinaryChunk(List<AnnotationResult> Results, BinaryWriter AntWriter, StreamWriter IndexWriter, string SerializationFormat)
        {
            if (Results == null || Results.Count == 0) return;
            // Index the chunk by the variant of the first non-null result
            string chrom = null;
            long ch_pos = 0;
            foreach (var result in Results)
            {
                if (result == null) continue;
                chrom = result.Variant.Chromosome;
                ch_pos = result.Variant.Position;
                break;
            }
            if (chrom == null) return;
            IndexWriter.WriteLine(string.Format("{0}\t{1}\t{2}", chrom, ch_pos, AntWriter.BaseStream.Position));
            byte[] bytes;
            if (SerializationFormat == "json")
            {
                bytes = EldeNo.ServiceClient.SerializationExtensions.SerializeToJson(Results);
            }
            else if (SerializationFormat == "binary")
            {
                bytes = EldeNo.ServiceClient.SerializationExtensions.SerializeToBinary(Results);
            }
            else // assume "protobuf"
            {
                bytes = EldeNo.ServiceClient.SerializationExtensions.SerializeToProtoBuf(Results);
            }
            AntWriter.Write(bytes.Length);
            AntWriter.Write(bytes);
        }


        /// <summary>
        /// Specific to file system based workflows
        /// </summary>
        /// <param name="filePath"></param>
        public static void SafeDelete(string filePath)
        {
            if (String.IsNullOrEmpty(filePath)) return;
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
    }
}
