/*
 * Holds one refGene transcript's annotation for one allele and renders annotations as
 * tab-separated text. AnnotationsToFile writes the header once, then each variant in turn, with
 * one line for every annotation of each of its alleles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SequencingFiles;
using System.IO;
using Ralnedex.Shared.Version;
using Isis.Shared;

namespace AnnotateVariants
{
    public class AtomicAnnotation
    {
        public string GenomeCoordinate;
        public dbSNPEntry DBSnpEntry;
        public RefGeneEntry RefGeneEntry;
        public HGVSNomenclature HGVSAnnotation;

        public static string ToColHeaderString()
        {
            string returnString;
            returnString = String.Join("\t", "GeneSymbol", "GenomeCoordinate", "TranscriptIdentifier", "HGVSNameRelativeToCodingDNA",
                "HGVSNameRelativeToProtein");
            return returnString;
        }

        /// <summary>
        /// Writes the five columns named by ToColHeaderString, each followed by a tab, so every
        /// line ends with a trailing tab. RefGeneEntry and HGVSAnnotation must be non-null, and
        /// DBSnpEntry is not written.
        /// </summary>
        public string ToAnnotationEntryString()
        {

            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(RefGeneEntry.GeneID + "\t");
            stringBuilder.Append(GenomeCoordinate + "\t");
            stringBuilder.Append(RefGeneEntry.TranscriptID + "\t");
            stringBuilder.Append(HGVSAnnotation.NomenclatureRelativeToCodingDNA + "\t");
            stringBuilder.Append(HGVSAnnotation.NomenclatureRelativeToProtein + "\t");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Flattens the per-allele lists into newline-terminated lines; empty allele lists add
        /// nothing, so a variant with no annotations adds no lines.
        /// </summary>
        public static string AnnotationsToString(List<List<AtomicAnnotation>> annotationsForVcfVariant)
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (var MARSCallsforAllele in annotationsForVcfVariant)
            {
                foreach (AtomicAnnotation call in MARSCallsforAllele)
                {
                    stringBuilder.Append(call.ToAnnotationEntryString() + "\n");
                }
            }
            return stringBuilder.ToString();
        }

        public static void AnnotationsToFile(string path, List<List<List<AtomicAnnotation>>> annotationsForVcfVariants)
        {
            using (StreamWriter sw = new StreamWriter(path))
            {
                sw.WriteLine(ToColHeaderString());
                foreach (List<List<AtomicAnnotation>> annotationsForVcfVariant in annotationsForVcfVariants)
                {
                    sw.Write(AnnotationsToString(annotationsForVcfVariant));
                }
                sw.Close();
            }

        }
    }
}
