/*
 * Loads a tab-separated gene table into per-chromosome lists of RefGeneEntry sorted by
 * transcription start. It then answers which transcripts cover a position or range, and counts
 * gene and exon bases per chromosome. Reading happens once, in the constructor. The lookups rely
 * on the sort order and on a caller-held list index, so that queries in ascending order resume
 * from the last match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Isis.Shared;

namespace MARS
{
    public class RefGeneReader
    {
        /// <summary>
        /// Per-chromosome counts of distinct non-N bases inside any exon or transcript, filled by
        /// CountGeneAndExonSites.
        /// </summary>
        public Dictionary<string, ulong> ExonSites = new Dictionary<string, ulong>();
        public Dictionary<string, ulong> GeneSites = new Dictionary<string, ulong>();
        public Dictionary<string, List<RefGeneEntry>> RefGeneDictionary = new Dictionary<string, List<RefGeneEntry>>();

        public RefGeneReader(string inputFile)
        {
            GetrefGeneDictionary(inputFile);
        }

        private void GetrefGeneDictionary(string inputFile)
        {
            using (var sRdr = new StreamReader(inputFile))
            {
                while (!sRdr.EndOfStream)
                {
                    var line = sRdr.ReadLine();
                    // Columns are read by position: 0 bin, 1 transcript ID, 2 chromosome, 3
                    // strand, 4 to 7 transcription and coding bounds, 8 exon count, 9 and 10
                    // comma-separated exon starts and ends, 11 score, 12 gene ID, 13 and 14 coding
                    // status, 15 exon frames. A missing column or a non-integer field throws.
                    var val = line.Split('\t');

                    // Adding 1 to starts but not to ends turns 0-based half-open intervals into
                    // 1-based inclusive ones. Example: start 99, end 200 becomes 100 to 200.
                    var rgEntry = new RefGeneEntry
                    {
                        Bin = int.Parse(val[0]),
                        TranscriptID = val[1],
                        Chromosome = val[2],
                        Strand = char.Parse(val[3]),
                        TranscriptionStart = int.Parse(val[4]) + 1,
                        TranscriptionEnd = int.Parse(val[5]),
                        CodingStart = int.Parse(val[6]) + 1,
                        CodingEnd = int.Parse(val[7]),
                        NumberOfExons = int.Parse(val[8])
                    };

                    rgEntry.ExonStart = new int[rgEntry.NumberOfExons];
                    rgEntry.ExonEnd = new int[rgEntry.NumberOfExons];
                    rgEntry.ExonFrame = new int[rgEntry.NumberOfExons];

                    var exonstarttoks = val[9].Split(',');
                    var exonendtoks = val[10].Split(',');

                    var exonframetoks = val[15].Split(',');

                    for (var i = 0; i < rgEntry.NumberOfExons; i++)
                    {
                        rgEntry.ExonStart[i] = int.Parse(exonstarttoks[i]) + 1;
                        rgEntry.ExonEnd[i] = int.Parse(exonendtoks[i]);
                        rgEntry.ExonFrame[i] = int.Parse(exonframetoks[i]);
                    }

                    rgEntry.Score = int.Parse(val[11]);
                    rgEntry.GeneID = val[12];

                    rgEntry.CodingStartStat = val[13];
                    rgEntry.CodingEndStat = val[14];

                    var chr = rgEntry.Chromosome;
                    if (RefGeneDictionary.ContainsKey(chr))
                        RefGeneDictionary[chr].Add(rgEntry);
                    else
                        RefGeneDictionary.Add(chr, new List<RefGeneEntry> {rgEntry});
                }
            }

            // This sort lets the lookups stop as soon as a transcript begins past the query.
            foreach (var chr in RefGeneDictionary.Keys)
                RefGeneDictionary[chr].Sort((x, y) => x.TranscriptionStart.CompareTo(y.TranscriptionStart));
        }

        /// <summary>
        /// Flags each base covered by any transcript or exon, skipping N, so overlapping
        /// transcripts count once, then stores the totals. With hasrefGenes false both totals are
        /// 0. Dictionary.Add throws if a chromosome is counted twice, and the indexer throws when
        /// hasrefGenes is true but the chromosome has no entries.
        /// </summary>
        public void CountGeneAndExonSites(string chromosome, StringBuilder referenceGenome, bool hasrefGenes)
        {
            ulong numGeneSites = 0;
            ulong numExonSites = 0;

            if (hasrefGenes)
            {
                var geneSiteCheck = new bool[referenceGenome.Length];
                var exonSiteCheck = new bool[referenceGenome.Length];

                foreach (var rgEntry in RefGeneDictionary[chromosome])
                {
                    for (var i = rgEntry.TranscriptionStart; i <= rgEntry.TranscriptionEnd; i++)
                        if (referenceGenome[i - 1] != 'N')
                            geneSiteCheck[i - 1] = true;

                    for (var i = 0; i < rgEntry.NumberOfExons; i++)
                    for (var j = rgEntry.ExonStart[i]; j <= rgEntry.ExonEnd[i]; j++)
                        if (referenceGenome[j - 1] != 'N')
                            exonSiteCheck[j - 1] = true;
                }

                for (var i = 0; i < referenceGenome.Length; i++)
                {
                    if (geneSiteCheck[i])
                        numGeneSites++;
                    if (exonSiteCheck[i])
                        numExonSites++;
                }
            }

            GeneSites.Add(chromosome, numGeneSites);
            ExonSites.Add(chromosome, numExonSites);
        }


        /// <summary>
        /// Scans from refGeneListIndex and collects transcripts containing the position, moving the
        /// index to the first match so later, larger positions skip earlier entries. The scan stops
        /// at the first transcript starting after the position. An unknown chromosome returns an
        /// empty list and leaves the index unchanged.
        /// </summary>
        public List<RefGeneEntry> GetrefGeneAnnotation(string chromosome, int chromosomePosition, ref int refGeneListIndex)
        {
            if (!RefGeneDictionary.ContainsKey(chromosome))
                return new List<RefGeneEntry>();

            var listrgAnno = RefGeneDictionary[chromosome];
            var rgAnnotation = new List<RefGeneEntry>();
            var currListIndex = refGeneListIndex;
            for (var i = currListIndex; i < listrgAnno.Count; i++)
            {
                var rgAnno = listrgAnno[i];
                if (chromosomePosition >= rgAnno.TranscriptionStart &&
                    chromosomePosition <= rgAnno.TranscriptionEnd)
                {
                    rgAnnotation.Add(rgAnno);
                    if (rgAnnotation.Count == 1)
                        refGeneListIndex = i;
                }
                else if (chromosomePosition < rgAnno.TranscriptionStart)
                    break;
            }

            return rgAnnotation;
        }

        /// <summary>
        /// A transcript matches if either end of the range falls inside it or the range covers it,
        /// e.g. a range of 90 to 210 matches a transcript spanning 100 to 200. The scan stops once
        /// a transcript starts after chromosomeEnd. An unknown chromosome prints an error and
        /// returns an empty list.
        /// </summary>
        public List<RefGeneEntry> GetrefGeneAnnotation(string chromosome, int chromosomeStart, int chromosomeEnd, ref int refGeneListIndex)
        {
            var rgAnnotation = new List<RefGeneEntry>();
            if (!RefGeneDictionary.ContainsKey(chromosome))
            {
                Console.WriteLine("* Error: No refGene entries available for chromosome '{0}'", chromosome);
                return rgAnnotation;
            }

            var listrgAnno = RefGeneDictionary[chromosome];
            var currListIndex = refGeneListIndex;
            for (var i = currListIndex; i < listrgAnno.Count; i++)
            {
                var rgAnno = listrgAnno[i];

                if ((chromosomeStart >= rgAnno.TranscriptionStart &&
                     chromosomeStart <= rgAnno.TranscriptionEnd) ||
                    (chromosomeEnd >= rgAnno.TranscriptionStart &&
                     chromosomeEnd <= rgAnno.TranscriptionEnd) ||
                    (chromosomeStart <= rgAnno.TranscriptionStart &&
                     chromosomeEnd >= rgAnno.TranscriptionEnd))
                {
                    rgAnnotation.Add(rgAnno);
                    if (rgAnnotation.Count == 1)
                        refGeneListIndex = i;
                }
                else if (chromosomeEnd < rgAnno.TranscriptionStart)
                    break;
            }
            return rgAnnotation;
        }
    }
}
