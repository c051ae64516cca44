/*
 * Runs one FASTQ-generation step for a single lane and read, driven entirely by a
 * protobuf-serialized arguments file named by the first command-line argument. It deserializes the
 * arguments and points a FastqGenerator at the source run folder's Data/Intensities directory. It
 * then generates FASTQ files using either the samples carried in the arguments or the run's sample
 * sheet. Totals, trimmed lengths, adapter statistics and collected error messages are serialized
 * to the path given as the second argument. Any exception still produces an output file, marked
 * with FatalError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralnedex.SecondaryAnalysis;
using ProtoBuf;
using SequencingFiles;

namespace BuildFASTQ
{
  class Program
  {
    /// <summary>
    /// OnError fills this list while the generator runs, and the success path copies it into the
    /// outputs. The catch path builds fresh outputs, so that result carries only the exception
    /// text.
    /// </summary>
    static List<string> ErrorMessages = new List<string>();

    static int Main(string[] arguments)
    {
      // Any arguments after the first two are ignored. With fewer than two, the process returns -1
      // and no output file is written.
      if (arguments.Length < 2)
      {
        Console.WriteLine("* Error: Input and output file paths not specified.");
        return -1;
      }

      string startupFile = arguments[0];
      string outFile = arguments[1];

      try
      {
        GenerateFastqFilesArguments fastqArguments = null;

        using (FileStream stream = new FileStream(startupFile, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
          fastqArguments = Serializer.Deserialize<GenerateFastqFilesArguments>(stream);
        }

        // Missing lists are replaced with empty ones, so later code sees empty lists rather than
        // null.
        if (fastqArguments.Adapters == null)
          fastqArguments.Adapters = new List<string>();

        if (fastqArguments.LimitTileNumbers == null)
          fastqArguments.LimitTileNumbers = new List<int>();

        Console.WriteLine("BuildFASTQ invoked for lane {0} read {1}", fastqArguments.LaneNumber, fastqArguments.ReadName);

        GenerateFastqFilesOutputs outputs = new GenerateFastqFilesOutputs();

        string intensitiesPath = Path.Combine(fastqArguments.SourceRunFolder, "Data", "Intensities");

        FastqGenerator dataExtractor = new FastqGenerator(OnLog, OnError, intensitiesPath, fastqArguments.Config);

        // The sample sheet is read only when the arguments supply no samples. It comes from
        // WorkingRunFolder, while intensities come from SourceRunFolder.
        if (fastqArguments.Samples == null || fastqArguments.Samples.Count == 0)
        {
          string sampleSheetPath = Path.Combine(fastqArguments.WorkingRunFolder, "SampleSheet.csv");
          SampleSheet sheet = SampleSheet.LoadSampleSheetWithRename(sampleSheetPath, true);

          OnLog(string.Format("Loading the sample sheet from {0}", sampleSheetPath));
          dataExtractor.GenerateSampleFastqFilesForLane(fastqArguments, sheet);
        }
        else
        {
          OnLog("Loading samples from arguments samples");
          dataExtractor.GenerateSampleFastqFilesForLane(fastqArguments, fastqArguments.Samples);
        }
        
        // The generator's totals are read only after generation has finished for the lane.
        outputs.ReadName = fastqArguments.ReadName;
        outputs.TotalBases = dataExtractor.TotalBases;
        outputs.TotalBasesQ30 = dataExtractor.TotalBasesQ30;
        outputs.TrimmedLengths = dataExtractor.TrimmedLengths;
        outputs.ErrorMessages = ErrorMessages;

        var adapterMasking = dataExtractor.AdapterMaskingStats;
        var adapterCounts = dataExtractor.AdapterCounts;

        GenerateFastqFilesOutputs.SetDict(adapterMasking, outputs.AdapterMaskingKeys, outputs.AdapterMaskingValues);
        GenerateFastqFilesOutputs.SetDict(adapterCounts, outputs.AdapterCountKeys, outputs.AdapterCountValues);

        // FileMode.Create overwrites any existing output file.
        using (FileStream stream = new FileStream(outFile, FileMode.Create))
        {
          Serializer.Serialize(stream, outputs);
        }
      }
      catch (Exception e)
      {
        Console.WriteLine("*** Error in BuildFASTQ.  Details:");
        Console.WriteLine(e.ToString());
        // The exit code is still 0 after this path. FatalError in the written file is what marks
        // the failure.
        GenerateFastqFilesOutputs outputs = new GenerateFastqFilesOutputs();
        outputs.ErrorMessages.Add(e.ToString());
        outputs.FatalError = true;
        using (FileStream stream = new FileStream(outFile, FileMode.Create))
        {
          Serializer.Serialize(stream, outputs);
        }
      }

      Console.WriteLine("BuildFASTQ complete");
      return 0;
    }

    static void OnLog(string Message)
    {
      Console.WriteLine(Message);
    }

    static void OnError(string Message)
    {
      Console.WriteLine(Message);
      ErrorMessages.Add(Message);
    }
  }
}
