/*
 * Genotypes extra CFTR loci from each sample BAM in an alignment folder, writing one VCF per
 * sample and one deletion-count output for the whole folder. RunExtraCFTRGenotyping picks the .bam
 * files, matches each to its sample sheet entry, and passes it to RunExtraCFTRGenotypingPerBam.
 * That method streams the alignments into a PolyTG/PolyT test, a large-deletion test and a
 * DeletionCounter shared across all BAMs. Once a BAM is read, its genotypes go to
 * WriteSampleVCFOutput, which writes the VCF beside the BAM. The shared counter is written only
 * after every BAM has been processed.
 */
using Ralnedex.SecondaryAnalysis.VariantCalling;
using SequencingFiles;
using SequencingFiles.VCFUtil;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;


namespace Ralnedex.SecondaryAnalysis.CustomAmpliconCFTRMode
{
    /// <summary>
    /// This class contains code related to genotyping functionality.
    /// </summary>
    public static class CFTRTests
    {
        private static void WriteSampleVCFOutput(string filePath, PolyTGResult pgt, LargeDeletionResult[] dgt,
            string sampleId)
        {
            const string bamExtn = ".bam";
            var samSuffix = filePath;
            // Drops the last four characters on the assumption that the path ends in ".bam"; the
            // caller passes only such files. For example, "S1.bam" becomes "S1", and the output is
            // "S1.cftr.vcf".
            var sfx = filePath.Substring(0, filePath.Length - bamExtn.Length);
            var outFile = sfx + ".cftr" + ".vcf";

			var sampleName = Utilities.GetSampleNameFromFilePath(samSuffix) ?? "SAMPLE";
            
            using (var sw = new StreamWriter(outFile))
            {
                var vout = new VCFOutStreamer(sw, new[] {sampleName}, new[] {sampleId});
                
                vout.AddHeaderKeyVal("FILTER", "<ID=GQ20,Description='Genotype Quality is less than 20'>"); 
                vout.AddHeaderKeyVal("FORMAT", "<ID=GT,Number=1,Type=String,Description='Genotype'>"); 
                vout.AddHeaderKeyVal("FORMAT", "<ID=GQ,Number=1,Type=Integer,Description='Genotype Quality'>"); 
                vout.AddHeaderKeyVal("FORMAT", "<ID=DP,Number=1,Type=Integer,Description='Read depth'>"); 
                vout.AddHeaderKeyVal("FORMAT", "<ID=AD,Number=.,Type=Integer,Description='Allelic depths for the ref and alt alleles in the order listed'>"); 
                vout.AddHeaderKeyVal("INFO", "<ID=END,Number=1,Type=Integer,Description='End position of the variant described in this record'>"); 
                vout.AddHeaderKeyVal("INFO", "<ID=SVLEN,Number=.,Type=Integer,Description='Difference in length between REF and ALT alleles'>"); 
                vout.AddHeaderKeyVal("INFO", "<ID=SVTYPE,Number=1,Type=String,Description='Type of structural variant'>"); 
                vout.AddHeaderKeyVal("ALT", "<ID=DEL,Description='Deletion'>"); 
                vout.AddHeaderKeyVal("FORMAT", "<ID=PolySum,Number=1,Type=String,Description='PolyTG/PolyT Genotype Summary'>");
                
                vout.WriteHeader();
                // The PolyTG locus comes first, followed by one locus per configured deletion; dgt
                // must hold at least CFTRData.Deletions.Count results, indexed the same way.
                var loci = new List<VCFLocus> {CFTRPolyTGPolyTTest.GetPolyTGVcfLocus(pgt)};
				for(var i=0; i<CFTRData.Deletions.Count; i++)
					loci.Add(LargeDeletionTest.GetDeletionVcfLocus(i, dgt[i]));
				// Sorting uses VCFLocus's own ordering, so records are written in that order
				// rather than in the order they were added.
				loci.Sort();
                foreach (var l in loci)
                {
                    vout.WriteLocus(l);
                }
            }
        }

        private static void RunExtraCFTRGenotypingPerBam(string filePath, int sampleNumber,
			DeletionCounter dcount, string sampleId)
        {
            var pgt = new CFTRPolyTGPolyTTest();
			var dgt = new LargeDeletionTest();
            
            using (var br = new BamReader(filePath))
            {
                var al = new BamAlignment();
                while (br.GetNextAlignment(ref al))
                {
                    // Each filter runs before any test sees the read, so rejected reads affect
                    // neither the genotypes nor the per-amplicon counts.
                    if (al.IsFailedQC())
                        continue;
                    // For paired data only the first mate of a proper pair is kept, so each pair
                    // is counted once. Unpaired reads pass this check.
                    if (al.IsPaired() && (!al.IsFirstMate() || !al.IsProperPair()))
                        continue;
                    // The XN tag holds the amplicon target name used to route the read below.
                    var targetName = TagUtils.GetStringTag(al.TagData, "XN");

					// Get PolyTG+PolyT information from appropriate amplicon only
                    if (targetName.IsTargetNameMatch(CFTRData.PolyTGTestTargetName)) 
						pgt.ProcessRead(al);

					// Process reads that could support deletions.
					dgt.ProcessRead(targetName, al);

					// Count reads per amplicon
					dcount.ProcessRead(sampleNumber, targetName);
                }
            }

            // Genotypes are taken only after the whole BAM has been read, because each test builds
            // its result from the reads it accumulated.
            var p = pgt.GetGenotype();
			var n = CFTRData.Deletions.Count;
			var  d = new LargeDeletionResult[n];
			for(var i=0; i<n; i++)
				d[i] = dgt.GetGenotype(i);
            WriteSampleVCFOutput(filePath, p, d, sampleId);
        }


        public static void RunExtraCFTRGenotyping(string alignmentFolder, SampleSheet sampleSheet)
        {
            const string bamExtn = ".bam";

            Utilities.CheckDir(alignmentFolder, "alignment");

			var dcount = new DeletionCounter();

			var maxSampleNumber = 0;
			var processedBamFileCount = 0;
            foreach (var bamFilePath in Directory.GetFiles(alignmentFolder))
            {
				// Skip files that are not bam.
                if (string.Compare(Path.GetExtension(bamFilePath), bamExtn, StringComparison.OrdinalIgnoreCase) != 0)
					continue;

				// We don't process Undetermined or non FASTQ bam files.
				var sampleNumber = Utilities.GetSampleNumberFromFilePath(bamFilePath);
				// A negative sample number marks files that do not map to a sample, such as
				// Undetermined reads.
				if(sampleNumber < 0)
					continue;

				// Get Sample ID
				var sampleId = sampleSheet.Samples[sampleNumber-1].SampleID;
				sampleId = String.IsNullOrEmpty(sampleId) ? "SAMPLE" : sampleId;

				// Book-keeping for the total number samples and the index of the highest sample.
				maxSampleNumber = Math.Max(maxSampleNumber, sampleNumber);
				// This count drives the error below when the folder held no usable BAMs.
				++processedBamFileCount;
				
				// Genotype the bam file.
                RunExtraCFTRGenotypingPerBam(bamFilePath, sampleNumber, dcount, sampleId);
            }

			// Error checking
			if(processedBamFileCount == 0)
				throw new Exception(String.Format("No .bam files seen at {0}", alignmentFolder));

			// Finally emit the large deletion counter outputs.
			dcount.WriteOutput(alignmentFolder);
        }
    }
}
