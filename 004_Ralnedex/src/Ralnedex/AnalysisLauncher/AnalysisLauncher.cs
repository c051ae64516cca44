using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Ralnedex.AnalysisLauncher
{
    /// <summary>
    /// Class to be instantiated in order to launch a given analysis pipeline
    /// </summary>
    public class AnalysisLauncher
    {
        /// <summary>
        /// Stop waits this long for the worker thread to end on its own before it calls
        /// Thread.Abort; the loop checks every 200 ms, so the abort comes about 2.5 to 2.7 seconds
        /// after the stop request.
        /// </summary>
        private const int ShutdownTimeoutInMsec = 2500;
        /// <summary>
        /// An updated interval (in milliseconds). Defaults to 1/2 second.
        /// </summary>
        protected int UpdateIntervalInMsec = 500;

        /// <summary>
        /// Set only while AnalyzeRunJob has a live proxy to the child domain, and cleared in its
        /// finally block, so the progress getters and InternalStop return defaults or do nothing
        /// when no job is running.
        /// </summary>
        private MarshalAppDomainWorker _worker;

        /// <summary>
        /// Built by PrepWorkerToRun and read by AnalyzeRunJob, so PrepWorkerToRun has to run before
        /// Start.
        /// </summary>
        private RunWorkflow.IWorkflowParameters _cdp;

        /// <summary>
        /// Represents the AnalysisLauncher finishing message.
        /// </summary>
        /// <param name="message"></param>
        public delegate void FinishedHandler(string message);

        /// <summary>
        /// Represents the AnalysisLauncher error message.
        /// </summary>
        /// <param name="message"></param>
        public delegate void ErrorHandler(string message);

        /// <summary>
        /// This event is fired when finished.
        /// </summary>
        public event FinishedHandler Finished;


        /// <summary>
        /// Public function to trigger the finished event from within AnalysisLauncher.
        /// </summary>
        protected void OnFinished(string message)
        {
            // With no subscriber the message goes to the console and is not lost.
            if (null != Finished)
            {
                Finished(message);
            }
            else
            {
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// This event is fired when erroring out.
        /// </summary>
        public event ErrorHandler Error;


        /// <summary>
        /// Public function to trigger the error event from within AnalysisLauncher.
        /// </summary>
        protected void OnError(string message)
        {
            if (null != Error)
            {
                Error(message);
            }
            else
            {
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// Function to launch a pipeline workflow...
        ///    .. create a free version of this to call in AnalysisLauncher
        /// </summary>
        /// <param name="runFolder"></param>
        /// <param name="currentPath"></param>
        /// <param name="workflowtype"></param>
        /// <param name="startCheckpoint"></param>
        /// <param name="stopCheckpoint"></param>
        /// <param name="configSettings"></param>
        /// <param name="logName"></param>
        /// <param name="errorLogName"></param>
        /// <returns></returns>
        public static int AnalyzeRun(string runFolder, string alignmentFolder, string currentPath,
            string workflowType, int startCheckpoint, int stopCheckpoint,
            Dictionary<string, string> configSettings, string logName, string errorLogName, byte[] protoBufSerializedWorkerData = null)
        {
            // Keeps 0 when the worker returns 0; any other value comes from the workflow's own
            // Run.
            var result = 0;
            var errorMessage = string.Empty;
            try
            {
                string dllPath;
                string basePath;
                bool dupes;
                // dllPath comes back as a comma-separated list when duplicates are found, which is
                // why that case ends the analysis here instead of loading a path.
                PrepareForMarshalAppDomainObject(currentPath, workflowType, out dllPath, out basePath, out dupes);

                if (dupes)
                {
                    throw new Exception(string.Format("Found multiple workflow .dlls which handle workflow '{0}'.  Terminating analysis.  Clashing dll paths: {1}", workflowType, dllPath));
                }

                RunWorkflow.IWorkflowParameters parameters = new CrossDomainParameters(dllPath, runFolder, alignmentFolder, startCheckpoint,
                    stopCheckpoint, workflowType, configSettings, logName, errorLogName, protoBufSerializedWorkerData);

                // The worker type lives in this assembly, so its own file location is loaded into
                // the child domain.
                var assemblyToLoad = typeof(MarshalAppDomainWorker);
                // The child domain's application base is the plugin's folder, so the plugin's
                // dependencies resolve from beside it.
                AppDomain secondDomain = BuildChildDomain(AppDomain.CurrentDomain, basePath);
                try
                {
                    var loadedObject =
                        (MarshalAppDomainWorker)
                            secondDomain.CreateInstanceFromAndUnwrap(assemblyToLoad.Assembly.Location,
                                                                     assemblyToLoad.FullName);
                    // The call crosses the domain boundary; parameters is a MarshalByRefObject, so
                    // the worker reads it through a proxy back into this domain.
                    result = loadedObject.Run(parameters, out errorMessage);
                }
                finally
                {
                    // Unloading in finally releases the plugin assembly even when Run throws.
                    AppDomain.Unload(secondDomain);
                }
            }
            catch (Exception e)
            {
                // Every failure, including the duplicate check above, comes out wrapped in one
                // exception with the workflow name, and the cause kept as the inner exception.
                throw new Exception(string.Format("Error: Unsuccessfully attempted to launch workflow type {0}",
                                                  workflowType), e);
            }
            return result;
        }

        /// <summary>
        /// Gathers all information necessary for running an analysis job in exactly the same fashion as the static AnlayzeRun function as a 
        /// non-static instance of AnalysisLauncher
        ///     ..This is for batch, which is not
        /// done using a static call, but rather it uses a thread to call AnlaysisJobRun which needs all the class instance 
        /// fields initialized.
        /// </summary>
        public void PrepWorkerToRun(string runFolder, string alignmentFolder, string currentPath, string workflowType,
            int startCheckpoint, int stopCheckpoint, Dictionary<string, string> configSettings, string logName,
            string errorLogName, byte[] serializedWorkerData = null)
        {
            try
            {
                string dllPath;
                bool dupes;

                // The base path goes straight into the field that AnalyzeRunJob later uses for the
                // child domain.
                PrepareForMarshalAppDomainObject(currentPath, workflowType, out dllPath, out _basePath, out dupes);

                // Unlike AnalyzeRun, duplicates here are only reported and preparation goes on,
                // with dllPath holding the comma-joined list and _basePath set to that same list.
                if (dupes)
                {
                    OnError(string.Format(">>> Error: Identified multiple workflow dlls which handle workflow '{0}'.  Using {1}", workflowType, dllPath));
                }
                
                _cdp = new CrossDomainParameters(dllPath, runFolder, alignmentFolder, startCheckpoint, stopCheckpoint,
                    workflowType, configSettings, logName, errorLogName, serializedWorkerData);
            }
            catch (Exception e)
            {
                throw new WorkflowLaunchingException(string.Format("Error: Unsuccessfully attempted to launch workflow type {0}", workflowType), e);
            }
        }

        /// <summary>
        /// Actual call to WorkFlow pipeline with variables.
        /// </summary>
        public void AnalyzeRunJob()
        {
            try
            {
                var result = -1;
                var errorMessage = string.Empty;
                var assemblyToLoad = typeof(MarshalAppDomainWorker);
                // Runs on the thread that Start creates, so all outcomes are reported through the
                // events and not thrown.
                AppDomain secondDomain = BuildChildDomain(AppDomain.CurrentDomain, _basePath);
                try
                {
                    _worker = (MarshalAppDomainWorker)secondDomain.CreateInstanceFromAndUnwrap(assemblyToLoad.Assembly.Location, assemblyToLoad.FullName);
                    
                    // Create the sponsor for this remote object. 
                    _sponsor = new System.Runtime.Remoting.Lifetime.ClientSponsor();

                    // Register the given remote object.
                    _sponsor.Register(_worker);

                    result = _worker.Run(_cdp, out errorMessage);
                }
                finally
                {
                    // _worker is null when CreateInstanceFromAndUnwrap throws, and then the
                    // sponsor was never created, so _sponsor.Close below would throw a
                    // NullReferenceException that the outer catch reports.
                    if (_worker != null)
                    {
                        _sponsor.Unregister(_worker);
                    }

                    // Clearing the worker before the unload makes GetCurrentJob and the other
                    // getters return their defaults instead of calling into a domain that is going
                    // away.
                    _worker = null;
                    _sponsor.Close();
                    _sponsor = null;
                    try
                    {
                        // Stop may abort this thread during the unload, or the domain may already
                        // be gone, so those two unload exceptions are swallowed.
                        AppDomain.Unload(secondDomain);
                    }
                    catch (AppDomainUnloadedException) // Ignore
                    {
                    }
                    catch (CannotUnloadAppDomainException) // Ignore, already in progress
                    {
                    }
                    

                    // Finished is raised only for a zero result; any other value raises Error,
                    // with the worker's message when it has one.
                    if (result == 0)
                    {
                        OnFinished("Launcher is complete");
                    }
                    else
                    {
                        OnError(String.IsNullOrEmpty(errorMessage)
                            ? "Error during analysis.  Please check logs in run folder"
                            : errorMessage);
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // We don't need to do anything right here that is done elseware
            }
            catch (Exception e)
            {
                // The message includes the full exception text, stack trace included, since no
                // caller receives the exception itself.
                string errorMessage = String.Format("Error: Unsuccessfully attempted to run workflow type {0}.  Exception info: {1}.", _cdp.WorkflowType, e);
                OnError(errorMessage);
            }
        }

        /// <summary>
        /// Prep for marshaling call to workflow
        /// </summary>
        /// <param name="currentPath"></param>
        /// <param name="workflowType"></param>
        /// <param name="dllPath"></param>
        /// <param name="basePath"></param>
        public static void PrepareForMarshalAppDomainObject(string currentPath, string workflowType, out string dllPath, out string basePath, out bool DuplicatesFound)
        {            
            // Plugins are looked for only one level down, in the subfolders of a Workflows folder
            // under currentPath.
            var plugInFolder = Path.Combine(currentPath, "Workflows");
            dllPath = AppDomainDllSearch(workflowType, plugInFolder, out DuplicatesFound);

            if (dllPath == null)
                throw new Exception(string.Format("Error: Unable to find correct DLL within {0} to launch {1} workflow type", plugInFolder, workflowType));

            // With duplicates, basePath gets the comma-joined list itself and not a folder;
            // callers must check the flag before using it.
            if (DuplicatesFound)
            {
                basePath = dllPath;
                return;
            }
            
            // DirectoryInfo is used here only to take the parent folder of the dll file path.
            var workflowDirectory = new DirectoryInfo(dllPath);
            var containingDirectory = workflowDirectory.Parent;
            if (containingDirectory == null)
            {
                throw new Exception(string.Format("Error: Unable to find correct DLL within {0} to launch {1} workflow type", dllPath, workflowType));
            }
            basePath = containingDirectory.FullName;
        }

        /// <summary>
        /// This function iterates over all worflow folder / dll's in the specified directory to see which one contains a requested workflow AssemblyPath
        /// </summary>
        /// <param name="requestWorkFlowAssemblyPath"></param>
        /// <param name="workFlowsDirectoryPath"></param>
        /// <returns></returns>
        public static string AppDomainDllSearch(string requestedWorkflowNameFromSampleSheet, string workFlowsDirectoryPath, out bool DuplicatesFound)
        {
            DuplicatesFound = false;
            string appLibraryPath = null;
            // A missing folder and a folder with no subfolders both throw; finding no match
            // returns null.
            if (string.IsNullOrEmpty(workFlowsDirectoryPath) || !Directory.Exists(workFlowsDirectoryPath))
            {
                throw new Exception(string.Format("Error: Could not find {0} within {1}", requestedWorkflowNameFromSampleSheet, workFlowsDirectoryPath));
            }
            var subdirectories = Directory.GetDirectories(workFlowsDirectoryPath);
            if (!subdirectories.Any())
            {
                throw new Exception(string.Format("Error: Could not get workflow directories within {0}", workFlowsDirectoryPath));
            };
            foreach (var directory in subdirectories)
            {
                // Each subfolder is scanned in a new domain that is unloaded afterwards, so
                // assemblies loaded while searching do not stay in this process.
                System.AppDomain assemblyLoaderDomain = BuildChildDomain(AppDomain.CurrentDomain);
                try
                {
                    var assemblyHandle = typeof(AssemblyLoader);
                    var assemblyLoader =
                        (AssemblyLoader)
                        assemblyLoaderDomain.CreateInstanceFrom(assemblyHandle.Assembly.Location,
                                                                assemblyHandle.FullName).Unwrap();
                    var dllPath = assemblyLoader.GetWorkFlowPath(requestedWorkflowNameFromSampleSheet, directory);
                    if (dllPath != null)
                    {
                        // Each further match is appended with a comma, for example
                        // "a\Worker.dll,b\Worker.dll", and the caller is told through
                        // DuplicatesFound.
                        if (appLibraryPath != null)
                        {
                            DuplicatesFound = true;
                            appLibraryPath = String.Format("{0},{1}", appLibraryPath, dllPath);
                        }
                        else
                        {
                            appLibraryPath = dllPath;
                        }
                    }
                }
                finally
                {
                    AppDomain.Unload(assemblyLoaderDomain);
                }
            }
            return appLibraryPath;
        }

        public static AppDomain BuildChildDomain(AppDomain parentDomain)
        {
            // The child domain copies the parent's evidence and setup, so it probes the same
            // places the launcher does.
            var evidence = new System.Security.Policy.Evidence(parentDomain.Evidence);

            var setup = parentDomain.SetupInformation;
            var domain = AppDomain.CreateDomain("DLLSearchDomain", evidence, setup);

            return domain;
        }

        public static AppDomain BuildChildDomain(AppDomain parentDomain, string basePath)
        {
            var evidence = new System.Security.Policy.Evidence(parentDomain.Evidence);

            // A fresh setup whose only setting is ApplicationBase, so assemblies resolve from the
            // plugin folder and not from the launcher's folder.
            var setup = new AppDomainSetup();
            setup.ApplicationBase = basePath;

            var domain = AppDomain.CreateDomain("SearchDomain", evidence, setup);

            return domain;
        }

        /// <summary>
        /// Stops the thread execution loop (via calling the handler).  In the case of a timeout of the thread, this method will execute
        /// the Thread Abort method to force the thread to end.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (_executeThread == null)
                {
                    return;
                }

                // First asks the workflow to stop its own threads; the abort below is only a
                // fallback after the timeout.
                InternalStop();
                Done = true;

                DateTime start = DateTime.Now;
                // The loop ends once the thread has exited or an abort is pending, so Abort is
                // called at most once.
                while (_executeThread.IsAlive && _executeThread.ThreadState != ThreadState.AbortRequested)
                {
                    if ((int)DateTime.Now.Subtract(start).TotalMilliseconds > ShutdownTimeoutInMsec)
                    {
                        try
                        {
                            _executeThread.Abort();
                        }
                        catch (ThreadAbortException)
                        {
                            // Shown here only when Abort throws ThreadAbortException; a normal
                            // abort reports nothing.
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
                // Always cleared, so a later Start can create a new thread even if shutdown
                // failed.
                _executeThread = null;
            }
        }

        /// <summary>
        /// Calls the internal processing handler.
        /// </summary>
        private void InternalStop()
        {
            if (null != _worker)
            {
                _worker.Stop();
            }
        }

        /// <summary>
        /// Returns true if the thread is still alive and running
        /// </summary>
        /// <returns></returns>
        public bool IsRunning()
        {
            bool result = false;

            if (null != _executeThread)
            {
                result = _executeThread.IsAlive;
            }
            return result;
        }

        public string GetCurrentJob()
        {
            if (_worker == null)
                return null;

           return _worker.GetCurrentJob();
        }

        public string GetCurrentJobStep()
        {
            if (_worker == null)
                return null;
            return _worker.GetCurrentJobStep();
        }

        public int GetJobProgressPercent()
        {
            if (_worker == null)
                return 0;
            return _worker.GetJobProgressPercent();
        }

        public string GetCurrentJobTime()
        {
            if (_worker == null)
                return null;
            return _worker.GetCurrentJobTime();
        }

        /// <summary>
        /// Starts the thread
        /// </summary>
        public void Start(string name)
        {
            try
            {
                // A second Start while a job thread is alive is reported and ignored.
                if (IsRunning())
                {
                    OnError("Already Started");
                    return;
                }

                Done = false;
                _name = name;
                // The thread runs AnalyzeRunJob with whatever PrepWorkerToRun stored.
                _executeThread = new Thread(AnalyzeRunJob) { Name = "Thread for " + _name };
                _executeThread.Start();
            }
            catch (Exception ex)
            {
                OnError(ex.Message + " Stacktrace: " + ex.StackTrace);
                throw new WorkflowLaunchingException("Unsuccessfully tried to launch AnalysisLauncher Thread", ex);
            }
        }

        /// <summary>
        /// Indicator that processing has completed.
        /// </summary>
        protected bool Done;

        /// <summary>
        /// Thread that executes a process loop until the done flag is set.
        /// </summary>
        private Thread _executeThread;

        /// <summary>
        /// The name of the thread.
        /// </summary>
        private string _name;

        private System.Runtime.Remoting.Lifetime.ClientSponsor _sponsor;

        /// <summary>
        /// Used for unloading the App Domain
        /// </summary>
        private string _basePath;
    }
}
