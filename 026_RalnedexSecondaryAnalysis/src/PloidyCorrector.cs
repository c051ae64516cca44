using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using Isis.Shared;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis
{
	public class PloidyCorrector
	{
		public static string FilterString = "PLOIDY_CONFLICT";

		public Dictionary<String, int> ChromosomePloidySettings = new Dictionary<string, int>();
		public Dictionary<string, List<GenomicInterval>> PARIntervals = new Dictionary<string, List<GenomicInterval>>();
		public bool PloidyKnown;

		public bool IsCorrectionNeeded()
		{
			return ChromosomePloidySettings.Keys.Count > 0;
		}

		public void AddFilterToHeader(string vcfPath)
		{
			var tempPath = vcfPath + ".old";
			if (File.Exists(tempPath))
				File.Delete(tempPath);
			
			// The input is renamed aside so the output can be written to the original path. Any
			// leftover file with the same name is removed first.
			File.Move(vcfPath, tempPath);
			
			using (var reader = new VcfReader(tempPath, false, false))
			{
				// Write updated vcf header.
				if (vcfPath.EndsWith(".vcf"))
				{
					using (var writer = new StreamWriter(vcfPath))
						WriteUpdatedHeader(reader, writer.WriteLine);
				}
				else
					using (var writer = new BgzipWriter(vcfPath, GzipCompressionLevel.Level5))
						WriteUpdatedHeader(reader, writer.WriteLine);

			}
			Utilities.SafeDelete(tempPath);
		}

		private void WriteUpdatedHeader(VcfReader reader, WritelineHandler writeline)
		{
			WriteUpdatedHeader(reader, writeline, true);
		}

		private void WriteUpdatedHeader(VcfReader reader, WritelineHandler writeline, bool passThroughVariants)
		{
			const string conflictFilterHeaderLine = "##FILTER=<ID=PLOIDY_CONFLICT,Description=\"Genotype call from variant caller not consistent with chromosome ploidy\">";
			bool foundFilter = false;
			bool addedLine = false;
			for (int i = 0; i < reader.HeaderLines.Count; i++)
			{
				var headerLine = reader.HeaderLines[i];
				// Any existing PLOIDY_CONFLICT definition is dropped so that the single line added
				// below is never duplicated.
				if (headerLine.StartsWith("##FILTER=<ID=PLOIDY_CONFLICT"))
					continue; // Skip any existing PLOIDY_CONFLICT filters.

				if (headerLine.StartsWith("##FILTER="))
					foundFilter = true;
				else if (foundFilter && !addedLine)
				{
					// First non-filter line after ##FILTERs: add the custom filter string.
					addedLine = true;
					writeline(conflictFilterHeaderLine);
				}

				// Last header line: write the ##FILTER line before it if not written already.
				if (i == reader.HeaderLines.Count -1 && !addedLine)
				{
					addedLine = true;
					writeline(conflictFilterHeaderLine);
				}

				writeline(headerLine);
			}

			// Pass through all variant lines.
			VcfVariant variant = new VcfVariant();
			string rawVariantLine = null;
			// The reader has already consumed the header, so this loop only copies variant lines
			// through unchanged.
			while (passThroughVariants && reader.GetNextVariant(variant, ref rawVariantLine))
			{
				writeline(rawVariantLine);
			}
		}

		// Load info about pseudoautosomal regions to avoid applying monoploid fix to them
		public void LoadPARRegions(string FASTAPath)
		{
			var annotationFolder = SequenceUtilities.GetAnnotationFolder(Path.GetDirectoryName(FASTAPath));
			if (annotationFolder == null)
				return;
			var PARBedPath = Path.Combine(annotationFolder, "PAR.bed");

			// The map is reset only after an annotation folder is found. A missing folder leaves
			// any intervals from earlier loads in place.
			PARIntervals = new Dictionary<string, List<GenomicInterval>>();
			if (!File.Exists(PARBedPath))
			{
				Console.WriteLine("* Error: PAR.bed not found - not treating PAR regions specially in ploidy correction");
				return;
			}
			using (var sr = new StreamReader(PARBedPath))
			{
				while (true)
				{
					var line = sr.ReadLine();
					if (line == null)
						break;
					var fields = line.Split();
					if (fields.Length >= 3)
					{
						var chrom = fields[0];
						// Int32.Parse throws on a non-numeric start or end, so a BED header or
						// track line with three or more fields stops the load.
						var start = Int32.Parse(fields[1]);
						var end = Int32.Parse(fields[2]);

						if (!PARIntervals.ContainsKey(chrom))
							PARIntervals[chrom] = new List<GenomicInterval>();

						PARIntervals[chrom].Add(new GenomicInterval(start, end));
					}
				}
			}
		}

		public void EstimatePloidyFromBAM(string bamPath)
		{
			// Earlier settings are cleared so that an inconclusive estimate leaves no correction
			// active.
			ChromosomePloidySettings.Clear();

			string samtoolsPath = Utilities.GetExecutablePath("samtools");

			var indexStatsPath = bamPath + ".idx";

			// Use idxstats for all files to estimate read counts per chromosome.
			var proc = new Process
			{
				StartInfo = {UseShellExecute = false, RedirectStandardOutput = true, FileName = samtoolsPath, Arguments = String.Format("idxstats \"{0}\"", bamPath)}
			};

			Console.WriteLine("Arguments: {0}", proc.StartInfo.Arguments);

			proc.Start();
			// Standard output is read fully before WaitForExit. Waiting first can deadlock once
			// the output pipe buffer fills.
			File.WriteAllText(indexStatsPath, proc.StandardOutput.ReadToEnd());
			proc.WaitForExit();

			// Construct coverage-per-length estimates for all chromosomes
			Dictionary<string, float> chromosomeCoverage = new Dictionary<string, float>();
			List<float> coveragePerLength = new List<float>();
			using (var sr = new StreamReader(indexStatsPath))
			{
				while (true)
				{
					var line = sr.ReadLine();
					if (line == null)
						break;
					var fields = line.Split();
					if (fields.Length >= 4)
					{
						var readCount = 0;
						// Lines whose name starts with '*' hold the unmapped-read counts and are
						// not contigs.
						if (fields[0].Length == 0 || fields[0][0] == '*')
							continue; // Skip unaligned reads and header

						readCount += int.Parse(fields[2]);
						var chromosomeLen = int.Parse(fields[1]);
						// This is reads per 100 bases of contig length, not true depth. It is only
						// meaningful when compared with other contigs, and a contig of length 0
						// gives Infinity or NaN.
						float estimatedCoverage = 100.0f * readCount / (chromosomeLen);
						chromosomeCoverage[fields[0]] = estimatedCoverage;
						coveragePerLength.Add(estimatedCoverage);
					}
				}
			}
			coveragePerLength.Sort();
			File.Delete(indexStatsPath);

			// Take median across all chromosomes; we'll use X and Y's coverage relative to this,
			// if estimates are available, to decide what to assume based on the sex.
			var medianEstimatedChromosomeCoverage = coveragePerLength[coveragePerLength.Count/2];

			var xPloidy = float.NaN;
			var yPloidy = float.NaN;

			string chromosomeNameOfX = null;
			string chromosomeNameOfY = null;

		    foreach (var chromosome in chromosomeCoverage.Keys)
			{
				var chromosomeLowercase = chromosome.ToLowerInvariant();
				// The ratio is relative to the median, so an X with half the median coverage gives
				// 0.5, which is the value expected for a single copy.
				var ploidy = chromosomeCoverage[chromosome] / medianEstimatedChromosomeCoverage;
		        Console.WriteLine(">>> {0} has coverage level {1} versus median {2}",
		            chromosome, chromosomeCoverage[chromosome], medianEstimatedChromosomeCoverage);

				if (chromosomeLowercase == "x" || chromosomeLowercase == "chrx")
				{
					chromosomeNameOfX = chromosome;
					xPloidy = ploidy;
				}

				if (chromosomeLowercase == "y" || chromosomeLowercase == "chry")
				{
					chromosomeNameOfY = chromosome;
					yPloidy = ploidy;
				}
			}

			// Both X and Y must be present, otherwise no ploidy setting is made and
			// IsCorrectionNeeded stays false.
			if (float.IsNaN(xPloidy) || float.IsNaN(yPloidy))
			{
				Console.WriteLine("Not estimating sample sex; no chrX/chrY coverage available");
				return;
			}

			// Assume sample to be XX in this case (criteria may be changed)
			if (xPloidy >= 0.75 && xPloidy <= 1.25 && yPloidy <= 0.25)
			{
				Console.WriteLine("Assuming XX based on chromosome coverage");
				ChromosomePloidySettings[chromosomeNameOfY] = 0;
				return;
			}

			// Assume sample to be XY in this case (criteria may be changed)
			else if (xPloidy >= 0.25 && xPloidy <= 0.75 && yPloidy >= 0.25 && yPloidy <= 0.75)
			{
				Console.WriteLine("Assuming XY based on chromosome coverage");
				ChromosomePloidySettings[chromosomeNameOfX] = 1;
				ChromosomePloidySettings[chromosomeNameOfY] = 1;
				return;
			}

			Console.WriteLine("Not estimating sample sex; chrX/chrY coverage ratios {0:F3} and {1:F3}", xPloidy, yPloidy);
		}

		public void DebugPrintCorrectionInfo()
		{
			Console.WriteLine("Ploidy corrector has " + ChromosomePloidySettings.Keys.Count + " chromosomes specified");
			foreach (var chromosome in ChromosomePloidySettings.Keys)
			{
				Console.WriteLine("'" + chromosome + "' -> " + ChromosomePloidySettings[chromosome]);
			}
		}

		public void ProcessVCFFile(VcfReader reader, WritelineHandler writeline)
		{
			var variant = new VcfVariant();
			string variantLine = null;

			while (reader.GetNextVariant(variant, ref variantLine))
			{
				// If this chromosome isn't the one we're concerned about, just handle it normally and move on
				if (!ChromosomePloidySettings.ContainsKey(variant.ReferenceName) || variant.Genotypes.Count < 1 || !variant.Genotypes[0].ContainsKey("GT"))
				{
					writeline(variantLine);
					continue;
				}

                // Handle regions where ploidy estimate is wrong specially
				if (PARIntervals.ContainsKey(variant.ReferenceName))
				{
					bool inPAR = false;
					foreach (var interval in PARIntervals[variant.ReferenceName])
					{
						// PAR.bed holds 0-based, half-open intervals, so position 1001 matches the
						// interval 1000 to 1001 but not 1001 to 1002.
						if (variant.ReferencePosition-1 >= interval.Start && variant.ReferencePosition-1 < interval.End)
						{
							inPAR = true; // Pos of variant has 1-based coordinates - subtract one to get to 0-based
							break;
						}
					}

                    // Don't apply ploidy correction in this region
					if (inPAR)
					{
						writeline(variantLine);
						continue;
					}
				}

				int chromosomePloidy = ChromosomePloidySettings[variant.ReferenceName];
				string originalGT = variant.Genotypes[0]["GT"];

				int ploidyCalled = 0;
				// Only GT characters 0 and 2 are checked, so ploidyCalled counts at most two
				// alleles. For example, "0/1" gives 2, "./." gives 0 and "1" gives 1.
				if (char.IsDigit(originalGT[0]))
					ploidyCalled++;
				if (originalGT.Length > 2 && char.IsDigit(originalGT[2]))
					ploidyCalled++;

				// Calls with no more alleles than the chromosome allows pass through unchanged,
				// including every call on a chromosome set to ploidy 0 that has no digit alleles.
				if (ploidyCalled <= chromosomePloidy)
				{
					writeline(variantLine);
					continue;
				}
				// If we've gotten to this point, it means the caller called something more polyploid than this chromosome.
				// A homozygous call on a monoploid chromosome is reduced to a single allele; anything else is filtered.
				if (chromosomePloidy == 1 && originalGT[0] == originalGT[2])
				{
					variant.Genotypes[0]["GT"] = originalGT.Substring(0, 1);
				} else
				{
					variant.AddFilter(FilterString);
				}
				writeline(variant.ToString());
			}
		}

		public void ProcessVCFFile(string VCFPath)
		{
			Console.WriteLine(">>> Ploidy corrector: Processing " + VCFPath);

			if (!File.Exists(VCFPath))
			{
				Console.WriteLine("* Warning: Skipping non-existent file '" + VCFPath + "'");
				return;
			}

			// Move VCFPath to <tempPath>
			var tempPath = VCFPath + ".old";
			if (File.Exists(tempPath))
				File.Delete(tempPath);
			File.Move(VCFPath, tempPath);

			if (VCFPath.EndsWith(".vcf"))
			{
				using (var reader = new VcfReader(tempPath, false, false))
				{
					using (var writer = new StreamWriter(VCFPath))
					{
						WriteUpdatedHeader(reader, writer.WriteLine, false);
						// Only the header is written above, so every variant line is handled
						// by the ploidy correction below.
						ProcessVCFFile(reader, writer.WriteLine);
					}
				}
			}

			else
			{
				using (VcfReader reader = new VcfReader(tempPath, false, true))

				using (BgzipWriter writer = new BgzipWriter(VCFPath, GzipCompressionLevel.Level5))
				{
					ProcessVCFFile(reader, writer.WriteLine);
				}
			}

			Utilities.SafeDelete(tempPath);
		}

		public delegate void WritelineHandler(string message);

	}
}
