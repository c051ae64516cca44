/*
 * Attaches gene and HGVS annotations to each alternate allele of a variant. The constructor finds
 * a refGene.txt table and builds a reader over it. The caller must then load a chromosome with
 * LoadReferenceSequence and assign CurrentGene before calling Annotate. Annotate walks each
 * alternate allele and asks the reader for overlapping entries on the loaded chromosome. It pairs
 * each entry with an HGVS result and a chr:position string. RefGeneListIndex is passed by
 * reference into every reader lookup, so it carries state between calls until ResetRefGeneIndex
 * clears it.
 */
using System;
using System.IO;
using Isis.Shared;
using SequencingFiles;
using System.Collections.Generic;

namespace AnnotateVariants
{
    public class Annotator
    {
        #region Public Fields

        /// <summary>
        /// Gene window that GetHGVSAnnotation checks positions against; the caller must set it,
        /// since nothing in this class assigns it.
        /// </summary>
        public GeneData CurrentGene = null;
        /// <summary>
        /// Set by LoadReferenceSequence and cleared by UnloadReferenceSequence; its ChrName drives
        /// both the refGene lookup and the HGVS chromosome check.
        /// </summary>
        public ChrInfo CurrentRefChromosome = null;

        #endregion

        #region Public Fields

        public MARS.RefGeneReader RefGeneReader;
        /// <summary>
        /// Passed by ref to every refGene lookup, so its value carries from one variant to the
        /// next; ResetRefGeneIndex returns it to 0.
        /// </summary>
        public int RefGeneListIndex = 0;

        #endregion

        #region Private Fields

        private readonly string RefGeneAnnotationsPath;
        private string ReferenceFolder;

        #endregion

        #region Constructors

        // parsing out reference folder from fasta file path must happen outside this class
        public Annotator(string referenceFolder, string annotationFolder)
        {
            ReferenceFolder = referenceFolder;

            // On either early return RefGeneReader stays null, so GetRefGeneEntries returns null
            // and Annotate returns empty annotations.
            if (string.IsNullOrEmpty(annotationFolder))
            {
                Console.WriteLine("WARNING: No annotation folder was found. No annotations will be made.");
                return;
            }
            if (string.IsNullOrEmpty(referenceFolder))
            {
                Console.WriteLine("WARNING: No reference folder was found. No annotations will be made.");
                return;
            }

            // Tries annotationFolder/Genes/refGene.txt first, then annotationFolder/refGene.txt;
            // if neither exists the path ends up empty, and the reader below is still built with
            // it.
            RefGeneAnnotationsPath = Path.Combine(annotationFolder, "Genes", "refGene.txt");
            if (!File.Exists(RefGeneAnnotationsPath))
            {
                RefGeneAnnotationsPath = Path.Combine(annotationFolder, "refGene.txt");
            }
            if (!File.Exists(RefGeneAnnotationsPath))
            {
                RefGeneAnnotationsPath = string.Empty;
            }


            Console.WriteLine("Loading refGene");
            RefGeneReader = new MARS.RefGeneReader(RefGeneAnnotationsPath);
            Console.WriteLine("Done Loading refGene");
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns one inner list per alternate allele, in the same order as VariantBases, so
        /// results can be indexed by allele; for two alternate alleles there are always two inner
        /// lists, even when one or both are empty.
        /// </summary>
        public List<List<AtomicAnnotation>> Annotate(ShortVcfVariant shortVariant)
        {
            VcfVariant variant = shortVariant.ToVcfVariant();
            List<List<AtomicAnnotation>> MARSCallsForAlleles = new List<List<AtomicAnnotation>>();
            for (int i = 0; i < shortVariant.VariantBases.Length; i++)
            {
                List<RefGeneEntry> refGeneEntries = GetRefGeneEntries(variant, i);
                List<AtomicAnnotation> MARSCallsForAllele = new List<AtomicAnnotation>();
                // GetRefGeneEntries returns null when no reader was built; an empty list stands in
                // so the allele still gets its (empty) slot.
                foreach (RefGeneEntry refGeneEntry in refGeneEntries ?? new List<RefGeneEntry>())
                {
                    AtomicAnnotation marsCall = new AtomicAnnotation
                    {
                        RefGeneEntry = refGeneEntry,
                        HGVSAnnotation = GetHGVSAnnotation(variant, refGeneEntry, i),
                        GenomeCoordinate = GetGenomeCoordinate(variant)
                    };
                    MARSCallsForAllele.Add(marsCall);
                }
                MARSCallsForAlleles.Add(MARSCallsForAllele);
            }

            return MARSCallsForAlleles;
        }

        /// <summary>
        /// Returns a fresh HGVSNomenclature, whose fields all read "N/A", when the loaded
        /// chromosome name differs from the variant's or the position lies outside CurrentGene's
        /// inclusive range; e.g. with a window of 117115016..117310719, position 117115015 is
        /// rejected and 117115016 passes.
        /// </summary>
        private HGVSNomenclature GetHGVSAnnotation(VcfVariant vcfVariant, RefGeneEntry rgEntry, int i)
        {
            HGVSNomenclature HGVSError = new HGVSNomenclature();


            if (CurrentRefChromosome == null || vcfVariant.ReferenceName != CurrentRefChromosome.ChrName)
            {
                Console.WriteLine("WARNING: Please check the current reference chr.  No annotation will be made.");
                return HGVSError;
            }
            if (CurrentGene == null || vcfVariant.ReferencePosition < CurrentGene.GeneStartIndex ||
                vcfVariant.ReferencePosition > CurrentGene.GeneLastIndex)
            {
                Console.WriteLine("WARNING: The wrong reference gene is currently loaded.  No annotation will be made.");
                return HGVSError;
            }

            // Allele index i is passed on so the calculation uses the same alternate allele the
            // refGene entries were fetched for.
            HGVSCalculations hgvsCalculations = new HGVSCalculations(CurrentGene, vcfVariant, CurrentRefChromosome, i);
            hgvsCalculations.AnnotateWithHGVS(rgEntry);
            return hgvsCalculations.AnnotationNames;
        }

        private string GetGenomeCoordinate(VcfVariant vcfVariant)
        {
            // e.g. chr7 at 117180358 yields "chr7:117180358".
            return vcfVariant.ReferenceName + ":" + vcfVariant.ReferencePosition;
        }

        /// <summary>
        /// Queries from the variant position to that position plus the allele's LengthVariant on
        /// the loaded chromosome; whenever a reader exists, CurrentRefChromosome must already be
        /// loaded, because its ChrName is read without a null check.
        /// </summary>
        public List<RefGeneEntry> GetRefGeneEntries(VcfVariant vcfVariant, int alleleIndex)
        {
            if (RefGeneReader == null)
            {
                return null;
            }
            List<RefGeneEntry> refGeneAnnotation = RefGeneReader.GetrefGeneAnnotation(CurrentRefChromosome.ChrName,
                vcfVariant.ReferencePosition,
                vcfVariant.ReferencePosition + vcfVariant.LengthVariant(alleleIndex),
                ref RefGeneListIndex);
            return refGeneAnnotation;
        }



        /// <summary>
        /// Replaces any previously loaded chromosome; bases are stored upper-cased, and LengthChr
        /// is taken from that stored string.
        /// </summary>
        public void LoadReferenceSequence(GenomeMetadata genomeMetadata, string chrName)
        {
            GenomeMetadata.SequenceMetadata sm = genomeMetadata.GetSequence(chrName);
            Console.WriteLine("Loading {0}", sm.Name);
            CurrentRefChromosome = new ChrInfo { ReferenceChromosome = sm.GetBases(false).ToUpperInvariant(), ChrName = chrName };
            CurrentRefChromosome.LengthChr = CurrentRefChromosome.ReferenceChromosome.Length;
            Console.WriteLine("Loading complete");
        }

        public void UnloadReferenceSequence()
        {
            CurrentRefChromosome = null;
        }

        public void ResetRefGeneIndex()
        {
            RefGeneListIndex = 0;
        }

        #endregion

        #region Inner classes

        public static class SequenceUtilities
        {
            private static readonly char[] ReverseComplementLookupTable;
            public static string OriginFilename = "origin.txt";

            /// <summary>
            /// Builds a 256-entry table indexed by character code. Every code defaults to 'N', then
            /// each character of forwardLookup maps to the character at the same position in
            /// reverseLookup, so lower-case input gives upper-case output.
            /// </summary>
            static SequenceUtilities()
            {
                // Initialize lookup table for DNA complements
                ReverseComplementLookupTable = new char[256];
                // Map everything to 'N' first
                for (int i = 0; i < 256; i++)
                    ReverseComplementLookupTable[i] = 'N';

                const string forwardLookup = "ABCDGHKMRTVYabcdghkmrtvy";
                const string reverseLookup = "TVGHCDMKYABRTVGHCDMKYABR";
                for (int i = 0; i < forwardLookup.Length; i++)
                    ReverseComplementLookupTable[forwardLookup[i]] = reverseLookup[i];
            }

            /// <summary>
            /// Reads the input from its end and complements each character; e.g. "ACg" becomes
            /// "CGT", and a character missing from the table, such as 'N' or '-', becomes 'N'.
            /// </summary>
            public static string GetReverseComplement(string bases)
            {
                int n = bases.Length;
                char[] bytes = new char[n];
                for (int i = 0; i < n; i++)
                    bytes[i] = ReverseComplementLookupTable[bases[n - i - 1]];
                return new string(bytes);
            }

            /// <summary>
            /// Uses the same table as GetReverseComplement but keeps the order; e.g. "ACg" becomes
            /// "TGC".
            /// </summary>
            public static string GetComplement(string bases)
            {
                int n = bases.Length;
                char[] bytes = new char[n];
                for (int i = 0; i < n; i++)
                    bytes[i] = ReverseComplementLookupTable[bases[i]];
                return new string(bytes);
            }

            /// <summary>
            /// Accepts a folder or a file path and climbs two parents from that folder; the result
            /// is returned only if it holds both Sequence and Annotation subfolders. E.g.
            /// /ref/G/Sequence/Fasta/genome.fa starts at /ref/G/Sequence/Fasta and ends at /ref/G.
            /// </summary>
            public static string GetIGenomesFolder(string fastaFolder)
            {
                string result = "";
                result = Directory.Exists(fastaFolder) ? fastaFolder : Path.GetDirectoryName(fastaFolder);

                result = Directory.GetParent(result).FullName;
                result = Directory.GetParent(result).FullName;
                if (!Directory.Exists(result) ||
                    !Directory.Exists(Path.Combine(result, "Sequence")) ||
                    !Directory.Exists(Path.Combine(result, "Annotation")))
                    return null;
                return result;
            }

            public static string GetIGenomesAnnotationFolder(string fastaFolder)
            {
                string result = fastaFolder;
                result = GetIGenomesFolder(result);
                if (string.IsNullOrEmpty(result))
                    return null;
                result = Path.Combine(result, "Annotation");

                return result;
            }

            /// <summary>
            /// Prefers the Annotation folder of the layout found above; Directory.Exists returns
            /// false for null, so a failed lookup falls through to fastaFolder/Annotation, and null
            /// comes back when neither exists.
            /// </summary>
            public static string GetAnnotationFolder(string fastaFolder)
            {
                string result = GetIGenomesAnnotationFolder(fastaFolder);
                if (Directory.Exists(result))
                    return result;

                result = Path.Combine(fastaFolder, "Annotation");
                if (Directory.Exists(result))
                    return result;
                return null;
            }
        }
        #endregion
    }

    /// <summary>
    /// Its "N/A" defaults let an unmodified instance stand for a variant that could not be
    /// annotated.
    /// </summary>
    public class HGVSNomenclature
    {
        public string NomenclatureRelativeToChromosome = "N/A";
        public string NomenclatureRelativeToCodingDNA = "N/A";
        public string NomenclatureRelativeToGene = "N/A";
        public string NomenclatureRelativeToProtein = "N/A";
    }
}
