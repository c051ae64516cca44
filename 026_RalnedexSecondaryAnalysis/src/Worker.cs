using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SequencingFiles;
using Isis.Shared;


namespace Ralnedex.SecondaryAnalysis
{
   /// <summary>
   /// Base for a background job: Start runs InternalExecute on its own thread, Stop asks it to end
   /// and aborts it after a timeout, and progress, errors and completion are raised as events, or
   /// written to the console when nobody subscribes.
   /// </summary>
   public class Worker
   {
      protected int UpdateIntervalInMsec = 500;
      private const int ShutdownTimeoutInMsec = 2500;


      public delegate void LogHandler(string message, int percent);

      public event LogHandler Log;

      public event ErrorHandler Error;

      public delegate void FinishedHandler(string message);

      public event FinishedHandler Finished;

      protected bool Done;
      private Thread _executeThread;
      private string _name;
      protected int Percent;
      public string WarningMsg { get; private set; }

      protected void OnLog(string message, int percent)
      {
         // Out-of-range values such as -1 mean "message only" and leave the stored Percent
         // unchanged, while the handler still gets the raw value.
         if(percent >= 0 && percent <= 100)
         {
            Percent = percent;
         }

         if(Log != null)
         {
            Log(message, percent);
         }
         else
         {
            Console.WriteLine(message);
         }
      }

      protected void OnLog(string message)
      {
         // -1 keeps the current Percent, so plain messages never move the progress bar.
         OnLog(message, -1);
      }

      protected void OnError(string message)
      {
         if(Error != null)
         {
            // Remember last warning in case it has to be written to completedjobinfo
            this.WarningMsg = message;
            Error(message);
         }
         else
         {
            Console.WriteLine(message);
         }
      }

      protected void OnFinished(string message)
      {
         if(Finished != null)
         {
            Finished(message);
         }
         else
         {
            Console.WriteLine(message);
         }
      }

      public void Start(string name)
      {
         try
         {
            // A second Start while the thread is alive is reported as an error and ignored, so a
            // running job never has two threads.
            if(IsRunning())
            {
               OnError("Already Started");
               return;
            }

            Done = false;
            _name = name;

            // InternalStart runs on the caller's thread before the worker exists; if it throws, no
            // thread is started and the exception is reported through OnError.
            InternalStart();

            _executeThread = new Thread(Execute)
            {
               Name = "Thread for " + _name
            };
            _executeThread.Start();
         }
         catch (Exception ex)
         {
            OnError(ex.Message + " Stacktrace: " + ex.StackTrace);
         }
      }

      
      public void Stop()
      {
         try
         {
            if (_executeThread == null)
            {
               return;
            }

            // InternalStop runs before Done is raised so the subclass can prepare its own shutdown
            // while InternalExecute is still looping.
            InternalStop();
            Done = true;

            DateTime killStart = DateTime.Now;
            // Polls every 200 ms; after ShutdownTimeoutInMsec (2500 ms) the thread is aborted, and
            // the loop ends once the state becomes AbortRequested or the thread dies.
            while (_executeThread != null && _executeThread.IsAlive && _executeThread.ThreadState != ThreadState.AbortRequested)
            {
               if ((DateTime.Now.Subtract(killStart)).TotalMilliseconds > ShutdownTimeoutInMsec)
               {
                  try
                  {
                     _executeThread.Abort();
                  }
                  catch (ThreadAbortException)
                  {
                     OnError("Timeout - Thread Aborted");
                  }
               }
               Thread.Sleep(200);
            }
         }
         catch (Exception ex)
         {
            OnError("Error shutting down thread: " + ex.Message);
         }
         finally
         {
            // Always cleared, even after an error, so IsRunning reports false and Start can create
            // a fresh thread.
            _executeThread = null;
         }
      }

      public bool IsRunning()
      {
         var running = false;
         if (_executeThread != null)
         {
            running = _executeThread.IsAlive;
         }

         return running;
      }

      private void Execute()
      {
         try
         {
            OnLog("Starting Execution for " + _name);
            InternalExecute();
            OnLog("Ending Execution for " + _name, 100);
         }
         catch(ThreadAbortException taex)
         {
            // An aborted thread logs at 100 percent so progress reads as complete; OnFinished
            // below still fires from the finally block.
            OnLog(taex.Message, 100);
         }
         catch(Exception ex)
         {
            OnError("Fatal Processing Error for " + _name + ": " + ex.Message + "\n Stack Trace: " + ex.StackTrace);
         }
         finally
         {
            // Raised on the worker thread on every exit path: normal, aborted or failed. Windows
            // Forms handlers must marshal back to the UI thread.
            OnFinished("Worker Thread Exit for " + _name);
         }
      }

      public virtual void InternalExecute()
      {
      }

      public virtual void InternalStart()
      {
      }

      public virtual void InternalStop()
      {
      }

      public void CreateEventFile(string filename, string message)
      {
	      try
	      {
		      // StreamWriter overwrites any existing file, so an event file only ever holds the
		      // latest message under a version header.
		      using (TextWriter sw = new StreamWriter(filename))
		      {
			      sw.WriteLine(GetVersionString());
			      sw.WriteLine(message);
		      }
	      }
	      catch (Exception ex)
	      {
		      OnError("Unable to write event file " + ex.Message);
	      }
      }

      /// <summary>
      /// Get a string to use in the header of log files to indicate the release number
      /// </summary>
      public static string GetVersionString()
      {
         return Application.ProductName + " " + Application.ProductVersion;
      }

      /// <summary>
      /// Extracts run information from a candidate analysis run
      /// </summary>
      /// <param name="candidateInfo">AnalysisJobInfo populated with run folder and analysis folder </param>
      /// <param name="flagErrorsAndContinue">If true, create "Error" flag and continue processing done. Otherwise, throws exceptions</param>
      /// <returns>true if candidateInfo is valid and can be analyzed</returns>
      public bool GetCandidateRunInformation(
         AnalysisJobInfo candidateInfo,
         bool flagErrorsAndContinue,
         SampleSheet sheet)
      {
	      bool returnValue = false;
	      try
	      {
		      // The job info is filled from the supplied sheet before validation, so the Workflow
		      // and Sheet are present even when the checks below fail.
		      SetJobInfo(candidateInfo, sheet);
		      returnValue = GetRunInfoHelper(candidateInfo, flagErrorsAndContinue, sheet);
	      }
	      catch (Exception)
	      {
			// Assume error if we can't read
		      string errorMessage = "Sample Sheet file IO Error - is the file locked? In folder " + candidateInfo.RunFolder;
		      HandleError(candidateInfo, errorMessage, flagErrorsAndContinue);
	      }

	      return returnValue;
      }

      /// <summary>
      /// Retrieves run information given only an AnalysisJobInfo
      /// </summary>
      public bool GetCandidateRunInformation(
		AnalysisJobInfo candidateInfo,
         bool flagErrorsAndContinue)
      {
         bool returnValue = false;
         string errorMessage;
         SampleSheet sheet = null;

         try
         {
            string sampleSheetPath = Path.Combine(candidateInfo.RunFolder, "SampleSheet.csv");
            if (!File.Exists(sampleSheetPath))
            {
               HandleError(candidateInfo, string.Format("Error - No sample sheet found at {0}", sampleSheetPath), flagErrorsAndContinue);
               return false;
            }
            // RequireSample is passed on to the loader; a null result means the sheet was read but
            // rejected.
            sheet = SampleSheet.LoadSampleSheetWithRename(sampleSheetPath, this.RequireSample);

            if (sheet == null)
            {
               errorMessage = "Detected error in sample sheet in " + candidateInfo.RunFolder;
               HandleError(candidateInfo, errorMessage, flagErrorsAndContinue);
               return false;
            }

            SetJobInfo(candidateInfo, sheet);               
            returnValue = true;
         }
		catch (IOException)
		{
			// Assume error if we can't read
			errorMessage = "Sample Sheet file IO Error - is the file locked? In folder " + candidateInfo.RunFolder;
			HandleError(candidateInfo, errorMessage, flagErrorsAndContinue);
		}
		catch (Exception ex)
		{
			errorMessage = String.Format("Sample sheet load error: {0} : in folder {1}", ex.Message, candidateInfo.RunFolder);
			HandleError(candidateInfo, errorMessage, flagErrorsAndContinue);
		}

         // Run information is only checked once the sheet has loaded, because the checks depend on
         // the sheet.
         if (!returnValue)
         {
            return returnValue;
         }

         return GetRunInfoHelper(candidateInfo, flagErrorsAndContinue, sheet);
      }


	   private void SetJobInfo(AnalysisJobInfo candidateInfo, SampleSheet sheet)
	   {
		   candidateInfo.Workflow = new SecondaryAnalysisWorkflow();
		   candidateInfo.Sheet = sheet;

		   // Store version number for origination workflow
		   candidateInfo.Workflow.WorkflowVersion = Assembly.GetAssembly(this.GetType()).GetName().Version.ToString();
	   }

	   private bool GetRunInfoHelper(AnalysisJobInfo candidateInfo, bool flagErrorsAndContinue, SampleSheet sheet)
	   {
		   bool returnValue = true;
		   
		   // see if there's a "source run folder" that is populated by demultiplexing
         if(returnValue == true)
         {      
            string sourceRunFolder = candidateInfo.RunFolder;
            if(sheet != null)
            {
               List<string> sourceFolders = sheet.GetSourceRunFolders();
               // Only the first listed source folder is used; with none, the job's own run folder
               // supplies RunInfo.xml.
               if(sourceFolders.Count > 0)
               {
                  sourceRunFolder = sourceFolders[0];

                  string runInfoPath = Path.Combine(sourceRunFolder, "RunInfo.xml");
                  if(!File.Exists(runInfoPath))
                  {
                     // Demultiplexing scenario: we don't have the un-regenerated fastq files, but we do have
                     // the (old) fastqs from the Universal. When re-performing alignment, the runInfo is
                     // written to the alignment folder, thus leaving the original intact.

                     // In this case, the source run folder need to be re-determined by loading the sample sheet
                     // out of the current directory (which still has the RunInfo.xml)
                     if(sheet.Settings.ContainsKey("FastqInput") && sheet.Settings["FastqInput"].ToLowerInvariant() == "useexisting")
                     {
                        string sampleSheetPath = Path.Combine(sourceRunFolder, "SampleSheet.csv");
                        SampleSheet reSheet = SampleSheet.LoadSampleSheetWithRename(sampleSheetPath, this.RequireSample);
                        sourceFolders = reSheet == null ? new List<string>() : reSheet.GetSourceRunFolders();
                        // The sheet reloaded from the source folder must list at least one folder.
                        if(sourceFolders.Count == 0)
                        {
                           HandleError(candidateInfo, String.Format("Detected error in sample sheet at '{0}'", sampleSheetPath), flagErrorsAndContinue);
                           return false;
                        }
                        sourceRunFolder = sourceFolders[0];
                     }
                  }
               }
            }

            if(!Directory.Exists(sourceRunFolder))
            {
		         string errorMessage = String.Format("Sample sheet specifies non-existent run folder at '{0}'", sourceRunFolder);
		         HandleError(candidateInfo, errorMessage, flagErrorsAndContinue);
               returnValue = false;
            }
            else
            {
               string runInfoPath = Path.Combine(sourceRunFolder, "RunInfo.xml");
 		   
               try
               {
                  if(this.RequireRunInfo)
                  {
                     candidateInfo.RTARunInfo = RunInfo.Load(runInfoPath);
                  }
                  else
                  {
                     // With RequireRunInfo false, RunInfo.xml is never read and a dummy run info
                     // stands in for it.
                     candidateInfo.RTARunInfo = RunInfo.GetDummyRunInfo();
                  }
               }
               catch(Exception ex)
               {
                  string txt = ex.ToString();
                  // Only the first line of the exception text is kept so the error message fits on
                  // one line in flag files.
                  int ix = txt.IndexOfAny(new char[]{'\r','\n'});
                  if(ix != -1)
                  {
                     txt = txt.Substring(0, ix-1);
                  }
                  string errorMessage = String.Format("Detected Error in RunInfo file at '{0}': {1}", runInfoPath, txt);
                  HandleError(candidateInfo, errorMessage, flagErrorsAndContinue);
                  returnValue = false;
               }
            }

         }

		   if(returnValue == true)
		   {
			   bool isIndexedRun = false;
			   foreach(RunInfo.RunInfoRead rir in candidateInfo.RTARunInfo.Run.Reads)
			   {
				   if(rir.IsIndexedRead())
				   {
					   isIndexedRun = true;
				   }
			   }

			   // Without an index read, samples can only be told apart by run folder and lane, so
			   // each key may appear at most once. A dummy run info (RequireRunInfo off) has no
			   // reads, so it is not checked.
			   if(isIndexedRun == false && this.RequireRunInfo)
			   {
				   // scan against dictionary of 'run folder'+'lane'
				   HashSet<string> d = new HashSet<string>();
				   foreach(SampleSheet.Sample s in sheet.Samples)
				   {
					   foreach(string lk in s.RunFoldersAndLanes.Keys)
					   {
						   if(d.Contains(lk))
						   {
							   string errorMessage = String.Format("Invalid sample sheet in {0}: Multiple samples specified for same lane and run folder, but no index sequence available", candidateInfo.RunFolder);
							   HandleError(candidateInfo, errorMessage, flagErrorsAndContinue);
							   return false;
						   }
						   d.Add(lk);
					   }
				   }
			   }
		   }

	      return returnValue;
	   }

	   private void HandleError(AnalysisJobInfo candidateInfo, string errorMessage, bool flagErrorsAndContinue)
	   {
		   // In flag mode the error is written to the QueuedForAnalysis.txt event file and the
		   // completed-job record, then raised; otherwise the caller gets an ApplicationException
		   // and nothing is written to disk.
		   if(flagErrorsAndContinue)
		   {
			   CreateEventFile(IsisFilePaths.GetDefaultFilePath(candidateInfo, "QueuedForAnalysis.txt"), errorMessage);
			   candidateInfo.Error = errorMessage;
			   SaveCompletedJobInfo(candidateInfo);
			   OnError(errorMessage);
		   }
		   else
		   {
			   throw new ApplicationException(errorMessage);
		   }
	   }

      /// <summary>
      /// Serializes the AnalysisJobInfo to the run folder and alignment folder. 
      /// This routine is not guaranteed to succeed and instead just writes a message
      /// </summary>
      /// <param name="runJob">AnalysisJobInfo to serialize</param>
      public void SaveCompletedJobInfo(AnalysisJobInfo runJob)
      {
	      // A job that never started (StartTime unset) gets the current time, so the elapsed time
	      // is about zero instead of spanning from DateTime.MinValue.
	      if(runJob.StartTime.Equals(DateTime.MinValue))
	      {
		      runJob.StartTime = DateTime.Now;
	      }

         runJob.Warning = this.WarningMsg;
	      runJob.CompletionTime = DateTime.Now;
	      TimeSpan elapsedTime = runJob.CompletionTime - runJob.StartTime;

	      // Log total elapsed time
	      string elapsedMsg;
	      // Days appear only when nonzero; tenths of a second come from Milliseconds/100, for
	      // example 1 day 2 h 3 m 4.567 s gives "1:02:03:04.5".
	      if (elapsedTime.Days > 0)
	      {
		      elapsedMsg = string.Format("Total execution time: {0}:{1:D2}:{2:D2}:{3:D2}.{4:D1}", elapsedTime.Days, elapsedTime.Hours, elapsedTime.Minutes, elapsedTime.Seconds, elapsedTime.Milliseconds / 100);
	      }
	      else
	      {
		      elapsedMsg = string.Format("Total execution time: {0:D2}:{1:D2}:{2:D2}.{3:D1}", elapsedTime.Hours, elapsedTime.Minutes, elapsedTime.Seconds, elapsedTime.Milliseconds / 100);
	      }

	      OnLog(elapsedMsg, 99);

	      string strOutputFile = Path.Combine(runJob.RunFolder, "CompletedJobInfo.xml");

	      try
	      {
		      // The alignment-folder copy is taken from the file just written, so both copies
		      // match; an existing copy is deleted first because File.Copy will not overwrite.
		      Utilities.XMLSerialize(runJob, strOutputFile);

		      string outputFile = Path.Combine(runJob.AlignmentFolder, "CompletedJobInfo.xml");

		      if (File.Exists(outputFile))
		      {
			      File.Delete(outputFile);
		      }
		      File.Copy(strOutputFile, outputFile);
	      }
	      catch(Exception ex)
	      {
		      // This method is just a reflection of changes to the runjob object...
		      // if we can't serialize it, it's not a big deal.
		      Console.WriteLine("Error serializing CompletedJobInfo.xml: {0}", ex.ToString());
	      }
      }

      public bool RequireRunInfo = true;
      public bool RequireSample = true;
   }
}
