/*
 * Annotates variants by running an external script as a child process and parsing what it prints
 * into annotation results for the configured transcript source. Each variant is written to the
 * script's standard input as one tab-separated line, and each non-header output line becomes a
 * record. Any exception during a run triggers another run, up to three runs in total.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using EldeNo.Model;
using EldeNo.Model.Mappers;
using Ralnedex.Annotator.Model;

namespace EldeNo.Annotator
{
	public class VepAnnotator : INovelVariantAnnotator
	{
		private readonly int _vepTimeout;
		private readonly string _scriptPath;
		private TranscriptSource _transcriptSource;

		public VepAnnotator(string scriptPath, TranscriptSource transcriptSource, int vepTimeout)
		{
			_scriptPath = scriptPath;
			_transcriptSource = transcriptSource;
			// The timeout arrives in seconds and is kept in milliseconds, the unit
			// WaitForExit(int) takes; 30 becomes 30000.
			_vepTimeout = vepTimeout * 1000;
		}

		public IEnumerable<AnnotationResult> Annotate(IEnumerable<Variant> variants)
		{
			var results = new List<VepAnnotationRecord>();
			var variantsList = variants.ToList();

			var processInfo = new ProcessStartInfo
			{
				FileName = _scriptPath,
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				CreateNoWindow = true,
				UserName = "vep",
				Arguments = _transcriptSource.ToString().ToLower()
			};

			var retry = true;
			var retryCount = 0;
			while (retry)
			{
				try
				{
					// Drops records parsed during a failed run so that a retry starts from an
					// empty list.
					results.Clear();
					using (var process = new Process
					{
						StartInfo = processInfo,
						EnableRaisingEvents = true
					})
					{
						process.OutputDataReceived += (sender, e) =>
						{
							// Blank lines and lines starting with "#", "refseq" or "ensembl" are
							// not parsed as records.
							if (string.IsNullOrEmpty(e.Data) ||
							    e.Data.StartsWith("#") ||
							    e.Data.StartsWith("refseq") ||
							    e.Data.StartsWith("ensembl")) return;

							results.Add(VepMappers.VepLineToVepAnnotationRecord(e.Data));
						};

						process.ErrorDataReceived += (sender, e) =>
						{
							if (!string.IsNullOrEmpty(e.Data)) Console.WriteLine("VEP stderror: {0}", e.Data);
						};

						process.Start();
						process.BeginOutputReadLine();
						process.BeginErrorReadLine();

						foreach (var variant in variantsList)
						{
							// Each line holds chromosome, position, ".", reference allele, variant
							// alleles, then three "." fields.
							process.StandardInput.WriteLine("{0}\t{1}\t.\t{2}\t{3}\t.\t.\t.", variant.Chromosome,
								variant.Position, variant.ReferenceAllele, variant.VariantAlleles);
						}
						// Closing standard input gives the script end of input after the last
						// variant.
						process.StandardInput.Close();
						Console.WriteLine("Waiting for process exit...");
						// WaitForExit(int) can return before the asynchronous output handlers have
						// drained, so the parameterless WaitForExit below waits for them; the killed
						// process on timeout is surfaced as an exception so the retry path handles
						// it.
						if (!process.WaitForExit(_vepTimeout))
						{
							process.Kill();
							throw new Exception("VEP execution timeout.");
						}
						process.WaitForExit();

						retry = false;
					}
				}
				catch (Exception exception)
				{
					// The counter is compared before it is incremented, so failures 1 and 2 retry
					// and failure 3 rethrows.
					if (retryCount++ < 2)
					{
						Console.WriteLine("An error occurred executing VEP: {0}", exception);
						continue;
					}
					throw;
				}
			}
			Console.WriteLine("VEP finished.");
			// The mapping to results runs only when the caller enumerates the returned sequence.
			return results.Select(p => p.ToModel(_transcriptSource));
		}
	}
}
