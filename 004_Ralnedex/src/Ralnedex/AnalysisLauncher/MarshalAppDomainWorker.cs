/*
 * Runs inside the child AppDomain that AnalysisLauncher creates with the workflow's folder as its
 * application base. Run loads the DLL named by WorkflowPath, picks the type exported for
 * WorkflowType, builds it with its public parameterless constructor and blocks while the workflow
 * runs. The instance is kept in _workerObject so the status getters and Stop can reach it while
 * Run is still executing. The launcher calls them through the cross-domain proxy from other
 * threads. Before the workflow exists they return null or 0.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using RunWorkflow;

namespace Ralnedex.AnalysisLauncher
{
    public class MarshalAppDomainWorker : MarshalByRefObject
    {
        /// <summary>
        /// Null until Run has constructed the workflow; each forwarding method checks it first.
        /// </summary>
        private IWorkflow _workerObject;

        public Assembly SafeLoadAssembly(string path)
        {
            try
            {
                return Assembly.LoadFrom(path);
            }
            catch (BadImageFormatException)
            {
                return null;
            }
        }

        public int Run(IWorkflowParameters parameters, out string errorMessage)
        {
            var result = 0;

            var assemblyPath = parameters.WorkflowPath;
            // An empty path fails here, naming the workflow type, before any loading is attempted.
            if (string.IsNullOrEmpty(assemblyPath))
            {
                throw new Exception(string.Format("Error: Unable to find plugin for workflow '{0}' - check the Workflow in the [Header] portion of the sample sheet.", parameters.WorkflowType));
            }

            var appLibrary = SafeLoadAssembly(assemblyPath);

            var type = GetWorkflowType(parameters.WorkflowType, appLibrary);
            // Only a public constructor with no parameters is accepted; a workflow type whose
            // constructors all take arguments throws here.
            var constructor = type.GetConstructor(Type.EmptyTypes);
            if (constructor == null)
            {
                throw new NullReferenceException(string.Format("Cannot find correct constructor for workflow type \"{0}\"", parameters.WorkflowType));
            }
            _workerObject = (IWorkflow)constructor.Invoke(null);
            // The parameters arrive as a proxy to the launcher's CrossDomainParameters; copying
            // them into a local RunWorkflowParameters lets the workflow read them as an object of
            // this domain.
            var workflowParameters = new RunWorkflowParameters(parameters);
            // Blocks until the workflow finishes; AnalyzeRunJob treats a return of 0 as success
            // and otherwise reports errorMessage.
            result = _workerObject.Run(workflowParameters, out errorMessage);

            return result;
        }

        public string GetCurrentJob()
        {
            if (_workerObject == null)
                return null;
            return _workerObject.GetCurrentJobRunFolder();
        }

        public string GetCurrentJobStep()
        {
            if (_workerObject == null)
                return null;
            return _workerObject.GetCurrentJobStep();
        }

        public int GetJobProgressPercent()
        {
            if (_workerObject == null)
                return 0;
            return _workerObject.GetJobProgressPercent();
        }

        public string GetCurrentJobTime()
        {
            if (_workerObject == null)
                return null;
            return _workerObject.GetCurrentJobTime();
        }

        /// <summary>
        /// Reached from AnalysisLauncher.Stop on a different thread from the one blocked in Run;
        /// does nothing if the workflow has not been constructed yet.
        /// </summary>
        public void Stop()
        {
            if (_workerObject != null)
                _workerObject.StopThreads();
        }

        /// <summary>
        /// Applies the same export-matching rule as AssemblyLoader.GetWorkFlowPath to one assembly.
        /// Unlike that method, it throws when types fail to load or nothing matches, instead of
        /// returning null. The first matching type in GetTypes order is returned.
        /// </summary>
        private Type GetWorkflowType(string requestedWorkflowNameFromSampleSheet, Assembly assembly)
        {           
            Type[] types;
            Type result = null;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                throw new Exception(string.Format("Error getting types from {0}: {1}",  assembly.Location, ex), ex);
            }
            foreach (var type in types)
            {
                try
                {                    
                    var contractsTheTypeSupports = new List<string>();
                    var customAttributes =
                        type.GetCustomAttributes(typeof(ExportAttribute), true).Cast<ExportAttribute>().ToList();
                    foreach (var customAttribute in customAttributes)
                    {
                        if (typeof(IWorkflow).IsAssignableFrom(customAttribute.ContractType) &&
                            string.Compare(customAttribute.ContractName, requestedWorkflowNameFromSampleSheet,
                                           StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            contractsTheTypeSupports.Add(customAttribute.ContractName);
                        }
                    }

                    if (contractsTheTypeSupports.Any())
                    {                        
                        result = type;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // A type whose attributes cannot be read is logged and skipped, so one bad
                    // type does not stop the search.
                    Console.WriteLine("Error checking assignability for type {0} from {1}: {2}", type.Name, assembly.FullName, ex);
                }
            }
            if (result == null)
                throw new NullReferenceException(string.Format(
                        "Cannot find workflow type \"{0}\" in any assemblies in folder \"{1}\"; did you set the output folder for your workflow project to this location?",
                        requestedWorkflowNameFromSampleSheet,
                        assembly.Location));
            return result;
        }
    }

    /// <summary>
    /// Plain in-domain copy of the launcher's parameters, handed to the workflow's Run.
    /// </summary>
    public class RunWorkflowParameters : IWorkflowParameters
    {
        public string RunFolder { get; private set; }
        public string ForceAlignmentDir { get; private set; }
        public int StartCheckpoint { get; private set; }
        /// <summary>
        /// Not set by the constructor, so it stays null unless the workflow assigns it; it is the
        /// only member with a public setter.
        /// </summary>
        public string StartFromStepName { get; set; }
        public int StopCheckpoint { get; private set; }
        public string LogName { get; private set; }
        public string ErrorLogName { get; private set; }
        public string WorkflowType { get; private set; }
        public string WorkflowPath { get; private set; }
        public Dictionary<string, string> ConfigParameters { get; private set; }
        public byte[] SerializedWorkerData { get; private set; }

        /// <summary>
        /// Copies each member of the source interface except StartFromStepName.
        /// </summary>
        public RunWorkflowParameters(IWorkflowParameters cdp)
        {
            RunFolder = cdp.RunFolder;
            ForceAlignmentDir = cdp.ForceAlignmentDir;
            StartCheckpoint = cdp.StartCheckpoint;
            StopCheckpoint = cdp.StopCheckpoint;
            LogName = cdp.LogName;
            ErrorLogName = cdp.ErrorLogName;
            WorkflowType = cdp.WorkflowType;
            WorkflowPath = cdp.WorkflowPath;
            ConfigParameters = cdp.ConfigParameters;
            SerializedWorkerData = cdp.SerializedWorkerData;
        }
    }
}
