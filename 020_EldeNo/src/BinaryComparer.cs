/*
 * Compares annotation output files and loads them for timing. One path checks a chunked binary
 * results file against a VCF record by record. Another checks two chunked binary files chunk by
 * chunk, and a third starts a merge of known and novel annotated VCFs. The binary files start with
 * a 40-byte header, then chunks, each an Int32 byte count followed by that many bytes that decode
 * to AnnotationResult items. When chunk bytes differ, CompareAnnotationResults walks the decoded
 * results in pairs and hands each pair's annotations to the CompareDictionaries overloads, which
 * recurse from the outer grouping down to string-to-string maps. Mismatches are reported through
 * AnnotatorBase.Log, and CompareBinaries and LoadBinary block on Console.ReadLine, so they need an
 * interactive console.
 */
using EldeNo.ServiceClient;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;

namespace EldeNo
{
    public static class BinaryComparer
    {
        /// <summary>
        /// Treats parameters.InputVcfPath as the binary results file and OutputVcfPath as the VCF,
        /// and walks them in lockstep, one VCF data line per AnnotationResult, logging each
        /// mismatch and stopping when either side runs out first.
        /// </summary>
        public static void CompareBinaryToVcf(AnnotationParameters parameters)
        {
            string vcfPath1 = parameters.InputVcfPath;
            string vcfPath2 = parameters.OutputVcfPath;
            string line;
            bool endOfFile = false;

            List<AnnotationResult> resultList = new List<AnnotationResult>();
            IEnumerator<AnnotationResult> resultsEnumerator = (new List<AnnotationResult>()).GetEnumerator();

            using (BinaryReader reader = new BinaryReader(File.Open(vcfPath1, FileMode.Open)))
            using (StreamReader sr2 = new StreamReader(vcfPath2))
            {
                // Consumes header lines up to and including the "#CHROM" line, so the first read
                // inside the loop returns the first data line; with no "#CHROM" line this reads to
                // the end and line becomes null.
                do
                {
                    line = sr2.ReadLine();
                }
                while (line != null && !line.StartsWith("#CHROM"));
                // Skips the ten-Int32 (40-byte) file header so the reader sits at the first chunk,
                // the same header size CompareBinaries and LoadBinary skip.
                reader.ReadBytes(10 * sizeof(int));
                while (true)
                {
                    line = sr2.ReadLine();

                    // The enumerator starts over an empty list, so the first pass pulls the first
                    // chunk; later passes fetch a new chunk only once the current one is used up,
                    // and MoveNext on the new enumerator moves it to that chunk's first result.
                    if (!resultsEnumerator.MoveNext())
                    {
                        var nextResultList = ChunkedAnnotatorTwoPass.GetChunk(reader, "protobuf");
                        // if next result is null then we're at the end of the file
                        if (nextResultList == null)
                        {
                            endOfFile = true;
                        }
                        else
                        {
                            resultList.AddRange(nextResultList);
                            resultsEnumerator = nextResultList.GetEnumerator();
                            resultsEnumerator.MoveNext();
                        }
                    }
                    // Running out on both sides together is the normal end; running out on one
                    // side first is a count mismatch, e.g. a VCF with 1,000 data lines against 999
                    // results logs on the 1,000th pass and stops.
                    if (line == null && endOfFile)
                    {
                        break;
                    }
                    if (line == null || endOfFile)
                    {
                        AnnotatorBase.Log("different number of variants!");
                        break;
                    }
                    // GetVariant keeps only the first alternate allele, so for a line whose ALT
                    // column is "A,T" the compared VariantAlleles is "A".
                    VcfRecord line2 = VcfParser.GetVariant(line);
                    if (resultsEnumerator.Current.Annotation == null)
                    {
                        AnnotatorBase.Log("Error, found null annotation collection for variant");
                    }
                    // A null variant is logged and then also falls through to the mismatch
                    // message, giving two log lines for that record; a null annotation alone is
                    // logged but the variant is still compared.
                    if (resultsEnumerator.Current.Variant == null)
                    {
                        AnnotatorBase.Log("Error, found AnnotationResult with null variant");
                    }
                    else
                    {
                        // All four fields must match; string equality here is ordinal and
                        // case-sensitive, so "chr1" against "1" counts as a mismatch, and Position
                        // comes from Convert.ToInt64 of the VCF's second column.
                        if (line2.variant.Chromosome == resultsEnumerator.Current.Variant.Chromosome 
                            && line2.variant.Position == resultsEnumerator.Current.Variant.Position
                            && line2.variant.ReferenceAllele == resultsEnumerator.Current.Variant.ReferenceAllele
                            && line2.variant.VariantAlleles == resultsEnumerator.Current.Variant.VariantAlleles)
                        {
                            continue;
                        }
                    }
                    // The loop keeps going after a mismatch, so one missing or extra record shifts
                    // the pairing and every later record logs this message too.
                    AnnotatorBase.Log("Error, variant in vcf file did not match variant in AnnotationResult");
                }
            }
        }

        /// <summary>
        /// Walks the union of both sides' keys; a key on only one side is accepted when its inner
        /// dictionary there is empty, e.g. {G:{}} against {} gives true, while {G:{"t":{}}} against
        /// {} logs and gives false; shared keys go to the next overload down, and two empty
        /// dictionaries give true.
        /// </summary>
        public static bool CompareDictionaries(Dictionary<AnnotationGroupName, Dictionary<string, Dictionary<string, string>>> dict1, Dictionary<AnnotationGroupName, Dictionary<string, Dictionary<string, string>>> dict2)
        {
            foreach (AnnotationGroupName key in dict1.Keys.Union(dict2.Keys))
            {
                if (!dict1.ContainsKey(key))
                {
                    if (dict2.ContainsKey(key) && dict2[key].Count > 0)
                    {
                        AnnotatorBase.Log("different number of items in dictionary!");
                        return false;
                    }
                }
                else if (!dict2.ContainsKey(key))
                {
                    if (dict1.ContainsKey(key) && dict1[key].Count > 0)
                    {
                        AnnotatorBase.Log("different number of items in dictionary!");
                        return false;
                    }
                }
                else
                {
                    // Any exception thrown while comparing the nested level is turned into false
                    // without a log line.
                    try
                    {
                        if (!BinaryComparer.CompareDictionaries(dict1[key], dict2[key]))
                            return false;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Same rule one level down: a key present on one side only passes when its string map is
        /// empty, e.g. {"T1":{}} against {} is true, and shared keys go to the string-to-string
        /// overload.
        /// </summary>
        public static bool CompareDictionaries(Dictionary<string, Dictionary<string, string>> dict1, Dictionary<string, Dictionary<string, string>> dict2)
        {
            foreach (string key in dict1.Keys.Union(dict2.Keys))
            {
                if (!dict1.ContainsKey(key))
                {
                    if (dict2.ContainsKey(key) && dict2[key].Count > 0)
                    {
                        AnnotatorBase.Log("different number of items in dictionary!");
                        return false;
                    }
                }
                else if (!dict2.ContainsKey(key))
                {
                    if (dict1.ContainsKey(key) && dict1[key].Count > 0)
                    {
                        AnnotatorBase.Log("different number of items in dictionary!");
                        return false;
                    }
                }
                else
                {
                    try
                    {
                        if (!BinaryComparer.CompareDictionaries(dict1[key], dict2[key]))
                            return false;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Equal counts plus every key of dict1 found in dict2 means both hold the same key set; a
        /// key missing from dict2 makes the indexer throw KeyNotFoundException, caught as false,
        /// e.g. {a:1,b:2} against {a:1,c:2}. Values use ordinal string equality, and only a count
        /// difference is logged.
        /// </summary>
        public static bool CompareDictionaries(Dictionary<string, string> dict1, Dictionary<string, string> dict2)
        {
            if (dict1.Keys.Count != dict2.Keys.Count)
            {
                AnnotatorBase.Log("different number of items in dictionary!");
                return false;
            }
            foreach (string key in dict1.Keys)
            {
                try
                {
                    if (dict1[key] != dict2[key])
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Counts both sequences first, which enumerates them. Pairs are then walked in step: a
        /// variant difference ends the walk, while annotation differences only clear the match
        /// flag. The result goes to the log, not to the caller.
        /// </summary>
        public static void CompareAnnotationResults(IEnumerable<AnnotationResult> resultList1, IEnumerable<AnnotationResult> resultList2)
        {
            int chunkNumber = 0;
            bool same = true;
            if (resultList1.Count() != resultList2.Count())
            {
                AnnotatorBase.Log("different number of variants and results!");
                return;
            }
            else
            {
                IEnumerator<AnnotationResult> resList1Enumerator = resultList1.GetEnumerator();
                IEnumerator<AnnotationResult> resList2Enumerator = resultList2.GetEnumerator();
                bool EOF1 = false;
                bool EOF2 = false;

                if (resultList1.Count() != resultList2.Count())
                {
                    AnnotatorBase.Log("different number of annotation results in chunk!");
                    same = false;
                    return;
                }
                else
                {
                    // now loop through this chunk comparing every annotation
                    int annotationNumber = 0;
                    while (true)
                    {
                        // Both enumerators advance on every pass before either end is checked, so
                        // with equal counts they finish on the same pass.
                        if (!resList1Enumerator.MoveNext())
                            EOF1 = true;
                        if (!resList2Enumerator.MoveNext())
                            EOF2 = true;
                        if (EOF1 || EOF2)
                            break;

                        // The first pair whose variants differ in chromosome, position or
                        // alleles ends the walk.
                        var variant1 = resList1Enumerator.Current.Variant;
                        var variant2 = resList2Enumerator.Current.Variant;
                        if (variant1.Chromosome != variant2.Chromosome || variant1.Position != variant2.Position ||
                            variant1.ReferenceAllele != variant2.ReferenceAllele || variant1.VariantAlleles != variant2.VariantAlleles)
                        {
                            AnnotatorBase.Log("different variants!");
                            same = false;
                            break;
                        }
                        var dictionary1 = resList1Enumerator.Current.Annotation;
                        var dictionary2 = resList2Enumerator.Current.Annotation;
                        // An annotation mismatch does not stop the walk, so later pairs are still
                        // checked for variant differences.
                        if (!BinaryComparer.CompareDictionaries(dictionary1, dictionary2))
                            same = false;
                        annotationNumber++;
                    }
                }
                // The success message appears only when every pair matched on both variant and
                // annotations.
                if (same)
                {
                    AnnotatorBase.Log("chunks {0} contain the same information", chunkNumber);
                }
            }
        }

        /// <summary>
        /// Reads InputVcfPath and OutputVcfPath as two chunked binary files. Each is first fully
        /// loaded by LoadBinary, the first as protobuf and the second as "binary", and each load
        /// waits for Enter. The files are then compared chunk by chunk, and only differing chunks
        /// are decoded.
        /// </summary>
        public static void CompareBinaries(AnnotationParameters parameters)
        {
            string binFile1Path = parameters.InputVcfPath;
            string binFile2Path = parameters.OutputVcfPath;
            LoadBinary(binFile1Path, "protobuf");
            LoadBinary(binFile2Path, "binary");
            // Each stopwatch is started and stopped with nothing in between, so the times printed
            // just below are near zero; their real totals print after the loop.
            Stopwatch sw1 = new Stopwatch();
            sw1.Start();
            sw1.Stop();
            Stopwatch sw2 = new Stopwatch();
            sw2.Start();
            sw2.Stop();
            Console.WriteLine("Time to load bin1: {0}", sw1.Elapsed);
            Console.WriteLine("Time to load bin2: {0}", sw2.Elapsed);
            // Blocks until a line is entered on the console before the byte comparison starts.
            Console.ReadLine();
            using (BinaryReader reader1 = new BinaryReader(File.Open(binFile1Path, FileMode.Open)))
            using (BinaryReader reader2 = new BinaryReader(File.Open(binFile2Path, FileMode.Open)))
            {
                // first get the top header
                byte[] file1Bytes = reader1.ReadBytes(10 * sizeof(int));
                byte[] file2Bytes = reader2.ReadBytes(10 * sizeof(int));
                // A header difference is only logged; chunk comparison still runs.
                if (!file1Bytes.SequenceEqual(file2Bytes))
                {
                    AnnotatorBase.Log("Headers are different!");
                }
                bool EOF1 = false;
                bool EOF2 = false;
                IEnumerable<AnnotationResult> results1 = null;
                IEnumerable<AnnotationResult> results2 = null;
                int chunkNumber = 0;
                bool bytesSame = true;
                while (true)
                {
                    // now end of file?
                    if (reader1.BaseStream.Position == reader1.BaseStream.Length)
                        EOF1 = true;
                    if (reader2.BaseStream.Position == reader2.BaseStream.Length)
                        EOF2 = true;
                    // If file1 has 3 chunks and file2 has 4, reader1 reaches its length after the
                    // third chunk while reader2 does not, so "different number of chunks!" is
                    // logged and the loop ends.
                    if (EOF1 && EOF2)
                        break;
                    if (EOF1 || EOF2)
                    {
                        AnnotatorBase.Log("different number of chunks!");
                        break;
                    }

                    // BinaryReader reads the count as a little-endian Int32, so a 1,000-byte chunk
                    // occupies 1,004 bytes; ReadInt32 throws EndOfStreamException when fewer than
                    // 4 bytes remain.
                    int bytesToRead1 = reader1.ReadInt32();
                    int bytesToRead2 = reader2.ReadInt32();

                    // A count difference is only logged; each reader still reads its own count so
                    // both stay on their own chunk boundaries, and the byte check below then
                    // reports the chunk as different.
                    if (bytesToRead1 != bytesToRead2)
                    {
                        AnnotatorBase.Log("Found chunks {0} with different byte count!", chunkNumber);
                    }

                    file1Bytes = reader1.ReadBytes(bytesToRead1);
                    file2Bytes = reader2.ReadBytes(bytesToRead2);

                    // SequenceEqual compares length and every byte, so identical chunks skip
                    // decoding entirely.
                    if (!file1Bytes.SequenceEqual(file2Bytes))
                    {
                        AnnotatorBase.Log("Chunks {0} contain different byte data!", chunkNumber);
                        sw1.Start();
                        // The first file is decoded as protobuf, as LoadBinary loaded it above,
                        // in the "binary" mode that Main calls this in; otherwise as JSON. The
                        // second is always decoded as "binary". The stopwatches add up decode time
                        // over differing chunks only.
                        if (parameters.AnnotationDatabase == "binary")
                        {
                            results1 = file1Bytes.DeserializeFromProtoBuf();
                        }
                        else
                        {
                            results1 = file1Bytes.DeserializeFromJson();
                        }
                        
                        sw1.Stop();
                        sw2.Start();
                        results2 = file2Bytes.DeserializeFromBinary();
                        sw2.Stop();
                        CompareAnnotationResults(results1, results2);
                    }
                    else
                    {
                        if (bytesSame)
                        {
                            AnnotatorBase.Log("chunks {0} contain the same information", chunkNumber);
                        }
                        // Only byte-identical chunks advance chunkNumber, so a differing chunk
                        // shares its number with the chunk after it.
                        chunkNumber++;
                    }
                }

            }

            Console.WriteLine("Time to load bin1: {0}", sw1.Elapsed);
            Console.WriteLine("Time to load bin2: {0}", sw2.Elapsed);
            Console.ReadLine();
        }

        /// <summary>
        /// Reads every chunk of one file into memory and prints the result count and the elapsed
        /// time, then waits for Enter; nothing is returned. "json" and "binary" are matched exactly
        /// and case-sensitively, and any other string, including "protobuf", decodes as protobuf.
        /// </summary>
        public static void LoadBinary(string path, string SerializationFormat)
        {
            string binFilePath = path;
            List<AnnotationResult> annotationResults = new List<AnnotationResult>();
            Stopwatch sw = new Stopwatch();
            // The timing covers opening the file, skipping the header and decoding every chunk.
            sw.Start();
            using (BinaryReader reader = new BinaryReader(File.Open(binFilePath, FileMode.Open)))
            {
                // first get the top header
                byte[] bytes = reader.ReadBytes(10 * sizeof(int));
                bool EOF = false;
                IEnumerable<AnnotationResult> results = null;
                // Ends when the stream position equals its length just after a chunk; a file
                // holding only the 40-byte header yields zero results.
                while (true)
                {
                    // now end of file?
                    if (reader.BaseStream.Position == reader.BaseStream.Length)
                        EOF = true;
                    if (EOF)
                        break;

                    // read in the number of bytes we wanna read for this chunk
                    int bytesToRead = reader.ReadInt32();
                    // read in the byte[] array here
                    bytes = reader.ReadBytes(bytesToRead);

                    if (SerializationFormat == "json")
                    {
                        results = bytes.DeserializeFromJson();
                    }
                    else if (SerializationFormat == "binary")
                    {
                        results = bytes.DeserializeFromBinary();
                    }
                    else
                    {
                        results = bytes.DeserializeFromProtoBuf();
                    }
                    annotationResults.AddRange(results);
                }

            }
            sw.Stop();
            // The placeholders reorder the arguments: {0} is the count, {1} the format and {2} the
            // time, e.g. "Time to load bin1 binary format with 5000 results: 00:00:01.2", with the
            // "bin1" label used for either file.
            Console.WriteLine("Time to load bin1 {1} format with {0} results: {2}", annotationResults.Count, SerializationFormat, sw.Elapsed);
            Console.WriteLine("Press any key to continue...");
            Console.ReadLine();
        }

        /// <summary>
        /// Derives the known and novel file names from OutputVcfPath, e.g. "/out/sample.vcf" gives
        /// "/out/sample.known.annotated.vcf" and "/out/sample.novel.annotated.vcf". Only the last
        /// extension is stripped, so "sample.vcf.gz" gives "sample.vcf.known.annotated.vcf", and a
        /// bare file name yields names relative to the working directory.
        /// </summary>
        public static void MergeBinary(AnnotationParameters Parameters)
        {
            string outputDir = Path.GetDirectoryName(Parameters.OutputVcfPath);
            string outputFilename = Path.GetFileNameWithoutExtension(Parameters.OutputVcfPath);
            string knownFileName = Path.Combine(outputDir, string.Format("{0}.known.annotated.vcf", outputFilename));
            string novelFileName = Path.Combine(outputDir, string.Format("{0}.novel.annotated.vcf", outputFilename));

            // Ranks chromosome names for the merge: chrM is 1, chr1 to chr22 are 2 to 23, chrX is
            // 24 and chrY is 25; keys are exact strings, so names such as "1" or "chr1_random" are
            // not in the table.
            Dictionary<string, int> Chromosomes = new Dictionary<string, int>()
            {
                { "chrM",  1 }
                , { "chr1",  2 }
                , { "chr2",  3 }
                , { "chr3",  4 }
                , { "chr4",  5 }
                , { "chr5",  6 }
                , { "chr6",  7 }
                , { "chr7",  8 }
                , { "chr8",  9 }
                , { "chr9",  10 }
                , { "chr10", 11 }
                , { "chr11", 12 }
                , { "chr12", 13 }
                , { "chr13", 14 }
                , { "chr14", 15 }
                , { "chr15", 16 }
                , { "chr16", 17 }
                , { "chr17", 18 }
                , { "chr18", 19 }
                , { "chr19", 20 }
                , { "chr20", 21 }
                , { "chr21", 22 }
                , { "chr22", 23 }
                , { "chrX",  24 }
                , { "chrY",  25 }
            };
            ChunkedAnnotatorTwoPass.MergeAntFiles(knownFileName, novelFileName, Parameters.OutputVcfPath, Parameters, 4, Chromosomes);
        }
    }
}
