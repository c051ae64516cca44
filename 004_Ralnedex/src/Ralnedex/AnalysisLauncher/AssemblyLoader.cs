/*
 * Finds which workflow DLL in one folder implements a requested workflow name. GetWorkFlowPath
 * loads each DLL whose file name contains "Worker.dll". It returns the first file that declares a
 * type exported, through an ExportAttribute, under a contract assignable to IWorkflow with a
 * matching name, and null when none matches. Deriving from MarshalByRefObject lets
 * AppDomainDllSearch create it in a throwaway AppDomain and then unload the scanned assemblies.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Reflection;
using RunWorkflow;

namespace Ralnedex.AnalysisLauncher
{
    public class AssemblyLoader : MarshalByRefObject
    {
        /// <summary>
        /// Returns null rather than throwing for a file that is not a valid managed image, so the
        /// caller skips it; other load failures still propagate.
        /// </summary>
        internal Assembly SafeLoadAssembly(string path)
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

        internal string GetWorkFlowPath(string requestedWorkflowNameFromSampleSheet, string workFlowsDirectoryPath)
        {
            var workflowDirectory = new DirectoryInfo(workFlowsDirectoryPath);
            var allWorkflowFiles = workflowDirectory.GetFiles("*.dll");
            string appLibraryPath = null;
            foreach (var file in allWorkflowFiles)
            {
                Assembly assembly = null;
                // This is a substring test on the file name: "AlignWorker.dll" is loaded, while
                // "Helpers.dll" leaves assembly null and is skipped.
                if (file.Name.Contains("Worker.dll"))
                {
                    assembly = SafeLoadAssembly(file.FullName);
                }
                if (assembly == null)
                    continue;
                Type[] types;
                // If any type in the file fails to load, the whole file is skipped after a console
                // message.
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    Console.WriteLine("Error getting types from {0}: {1}", file.FullName, ex);
                    continue;
                }
                foreach (var type in types)
                {
                    try
                    {
                        var contractsTheTypeSupports = new List<string>();
                        var customAttributes = type.GetCustomAttributes(typeof(ExportAttribute), true).Cast<ExportAttribute>().ToList();
                        foreach (var customAttribute in customAttributes)
                        {
                            // Contract names are compared ignoring case, so a request for
                            // "resequencing" matches an export named "Resequencing".
                            if (typeof(IWorkflow).IsAssignableFrom(customAttribute.ContractType) &&
                                string.Compare(customAttribute.ContractName, requestedWorkflowNameFromSampleSheet,
                                               StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                contractsTheTypeSupports.Add(customAttribute.ContractName);
                            }
                        }

                        if (contractsTheTypeSupports.Any())
                        {
                            appLibraryPath = file.FullName;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error checking assignability for type {0} from {1}: {2}", type.Name, file.FullName, ex);
                    }
                }
                // Stops at the first matching file, so a second match in this same folder is never
                // seen; AppDomainDllSearch only detects duplicates across different subfolders.
                if (appLibraryPath != null)
                    break;
            }
            return appLibraryPath;
        }
    }

    public class WorkflowLaunchingException : Exception
    {
        public WorkflowLaunchingException(string message, Exception ex)
            : base(message, ex)
        {
        }
    }
}
