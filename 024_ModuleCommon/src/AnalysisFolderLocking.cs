/*
 * Packs an analysis folder into a password-protected 7-Zip archive, empties the folder, and hands
 * the archive plus any listed files to a copy service. LockAnalysisFolder runs the steps in order.
 * SecureZipAnalysisFolder calls the bundled 7z.exe twice: first it stores the folder's contents in
 * a plain archive, then it wraps that archive in a second one whose password
 * GeneratePasswordFromRunParameters derives. The folder is emptied only when an archive path comes
 * back, copies are queued either way, and a failed archive raises an exception after queuing.
 */
using Ralnedex.MAP.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace ModuleCommon
{
    public class AnalysisFolderLocking
    {
        /// <summary>
        /// Folder paths must be non-empty and the service and loggers non-null, while filesToCopy
        /// may be null; an empty string is rejected like a null one.
        /// </summary>
        public void LockAnalysisFolder(string AnalysisFolder, string RunFolder, IModuleCopyService copyService, List<string> filesToCopy, FileLogger logger, FileLogger errorLogger)
        {
            if (string.IsNullOrEmpty(AnalysisFolder) || string.IsNullOrEmpty(RunFolder) || copyService == null || logger == null || errorLogger == null)
            {
                throw new ArgumentNullException();
            }
            var pathToSecureZipFile = SecureZipAnalysisFolder(AnalysisFolder, RunFolder, logger, errorLogger);
            // An empty path is how archiving reports failure, so the folder's contents are left in
            // place whenever no secured archive exists.
            if (!string.IsNullOrEmpty(pathToSecureZipFile))
            {
                DeleteAnalysisFolder(AnalysisFolder, filesToCopy, logger, errorLogger);
            }

            //Ensure we dont return null.
            if (filesToCopy == null)
            {
                // Gives CopyRequiredFiles a list to walk; a caller's non-null list is modified in
                // place when the archive path is added below.
                filesToCopy = new List<string>();
            }
            if (!string.IsNullOrEmpty(pathToSecureZipFile))
            {
                filesToCopy.Add(pathToSecureZipFile);
            }

            // Queuing comes before the failure check, so listed files still reach the copy service
            // when archiving failed, and the exception follows.
            CopyRequiredFiles(copyService, RunFolder, filesToCopy, logger, errorLogger);
            if (string.IsNullOrEmpty(pathToSecureZipFile))
            {
                throw new Exception("Cleaning up Analysis Folder - Failed.");
            }
        }

        private string SecureZipAnalysisFolder(string AnalysisFolder, string RunFolder, FileLogger logger, FileLogger errorLogger)
        {
            //Phase I - Generate normal ZIP File
            logger.LogMessage("Cleaning up Analysis Folder - Phase I Starting");
            var pathTo7zipExe = Path.Combine(Directory.GetParent(Assembly.GetExecutingAssembly().CodeBase.Substring(("file:///".Length))).FullName, @"Dependencies\7zip\7z.exe");
            // The plain archive lands beside the folder, e.g. D:\Runs\R1\Analysis gives
            // D:\Runs\R1\Analysis.7z, so the * wildcard, resolved from the folder as working
            // directory, does not include it; -m0=Copy stores files uncompressed.
            var regularZipFile = AnalysisFolder + ".7z";
            ProcessStartInfo info = new ProcessStartInfo(pathTo7zipExe, "a -m0=Copy \"" + regularZipFile + "\" *");
            info.WindowStyle = ProcessWindowStyle.Hidden;
            info.UseShellExecute = false;
            info.WorkingDirectory = AnalysisFolder;
            try
            {
                var result = Process.Start(info);
                result.WaitForExit();
                // A non-zero exit code, or any exception while starting 7-Zip, returns an empty
                // path before the second archive is attempted.
                if (result.ExitCode != 0)
                {
                    errorLogger.LogMessage("Cleaning up Analysis Folder - Phase I Failed. Code - " + result.ExitCode);
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                errorLogger.LogError("Cleaning up Analysis Folder - Phase I Failed.", ex);
                return string.Empty;
            }
            logger.LogMessage("Cleaning up Analysis Folder - Phase I Completed");

            //Phase II - Generate Password ZIP File
            logger.LogMessage("Cleaning up Analysis Folder - Phase II Starting");
            // When no password can be derived from RunParameters.xml, the fixed fallback string is
            // used so the secure archive is still produced.
            var password = GeneratePasswordFromRunParameters(RunFolder);
            if (string.IsNullOrEmpty(password))
            {
                password = "DEFAULT_PASSWORD_PLACEHOLDER";
            }
            var secureZipFile = AnalysisFolder + "_S.7z";
            // Wraps the plain archive in AnalysisFolder_S.7z, with -p supplying the password; e.g.
            // D:\Runs\R1\Analysis yields D:\Runs\R1\Analysis_S.7z, the path returned on success.
            ProcessStartInfo info2 = new ProcessStartInfo(pathTo7zipExe, "a -m0=Copy \"" + secureZipFile + "\" \"" + regularZipFile + "\" -p" + password);
            info2.WindowStyle = ProcessWindowStyle.Hidden;
            info2.UseShellExecute = false;
            info2.WorkingDirectory = AnalysisFolder;
            try
            {
                var result = Process.Start(info2);
                result.WaitForExit();
                if (result.ExitCode != 0)
                {
                    errorLogger.LogMessage("Cleaning up Analysis Folder - Phase II Failed. Code - " + result.ExitCode);
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                errorLogger.LogError("Cleaning up Analysis Folder - Phase I Failed.", ex);
                return string.Empty;
            }
            logger.LogMessage("Cleaning up Analysis Folder - Phase II Completed");

            //Phase III - Delete unnecessary ZIP File
            logger.LogMessage("Cleaning up Analysis Folder - Phase III Starting");
            try
            {
                // Removing the intermediate plain archive is best effort: a failure is logged and
                // the secure archive path is still returned.
                File.Delete(regularZipFile);
            }
            catch (Exception ex)
            {
                errorLogger.LogError("Cleaning up Analysis Folder - Phase III Failed. Ignoring Error. Continuing Execution.", ex);
                return secureZipFile;
            }
            logger.LogMessage("Cleaning up Analysis Folder - Phase III Completed");

            return secureZipFile;
        }

        /// <summary>
        /// Deletes every subdirectory recursively, then every top-level file whose full path is not
        /// in filesToCopy. Matching is exact string comparison against Directory.GetFiles output,
        /// so entries must be spelled as the folder path joined with the file name; listed files
        /// inside subdirectories are removed anyway. A failure on one entry is logged and the loop
        /// continues.
        /// </summary>
        private void DeleteAnalysisFolder(string AnalysisFolder, List<string> filesToCopy, FileLogger logger, FileLogger errorLogger)
        {
            //Phase IV - Delete unnecessary directories
            logger.LogMessage("Cleaning up Analysis Folder - Phase IV Starting");
            foreach (var directory in Directory.GetDirectories(AnalysisFolder))
            {
                try
                {
                    Directory.Delete(directory, true);
                }
                catch (Exception ex)
                {                    
                    errorLogger.LogError("Cleaning up Analysis Folder - Phase IV Failed. Ignoring Error. Continuing Execution.", ex);
                    continue;
                }
            }
            logger.LogMessage("Cleaning up Analysis Folder - Phase IV Completed");

            //Phase V - Delete unneccesary files.
            logger.LogMessage("Cleaning up Analysis Folder - Phase V Starting");
            var files = Directory.GetFiles(AnalysisFolder);
            foreach (var file in files)
            {
                if(filesToCopy==null || !filesToCopy.Contains(file))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        errorLogger.LogError("Cleaning up Analysis Folder - Phase IV Failed. Ignoring Error. Continuing Execution.", ex);
                    }
                }
            }
            logger.LogMessage("Cleaning up Analysis Folder - Phase V Completed");
        }

        //Phase VI - Copy ZIP and the others. Copy is done by injecting themn into the existing behaviour.
        private void CopyRequiredFiles(IModuleCopyService copyService, string RunFolder, List<string> filesToCopy, FileLogger logger, FileLogger errorLogger)
        {
            // Each file path must start with RunFolder: the prefix is cut and leading backslashes
            // trimmed to form the destination, e.g. D:\Runs\R1 and D:\Runs\R1\Analysis_S.7z give
            // Analysis_S.7z; a path shorter than RunFolder makes Substring throw.
            logger.LogMessage("Cleaning up Analysis Folder - Phase VI Starting");
            foreach (var file in filesToCopy)
            {
                var relativePath = file.Substring(RunFolder.Length).TrimStart('\\');
                copyService.QueueFileCopy(file, relativePath);
            }
            logger.LogMessage("Cleaning up Analysis Folder - Phase VI Completed");
        }

      

        /// <summary>
        /// Splits on underscores and keeps the last segment starting with M, or an empty string if
        /// none does; for the format shown below that is the second segment.
        /// </summary>
        private static string ExtractSerialFromRunId(string runId)
        {
            //RunId Format: 151021_M00318_0041_000000000-AFV3N
            var splitString = runId.Split('_');
            var serialNumber = "";
            foreach (var item in splitString)
            {
                if (item.StartsWith("M"))
                {
                    serialNumber = item;
                }
            }
            return serialNumber;
        }

        /// <summary>
        /// Reads the run ID from RunParameters.xml, trying RunID before RunId, then hashes it with
        /// its serial segment as salt. A missing file, run ID or serial gives an empty string,
        /// which the caller replaces with its fallback.
        /// </summary>
        private string GeneratePasswordFromRunParameters(string RunFolder)
        {
            var runParametersPath = Path.Combine(RunFolder, "RunParameters.xml");
            if (!File.Exists(runParametersPath))
            {
                return string.Empty;
            }
            XMLReader reader = new XMLReader(runParametersPath);
            var runId = reader.GetNodeText("descendant::RunID");
            if (string.IsNullOrEmpty(runId))
            {
                runId = reader.GetNodeText("descendant::RunId");
            }
            if (string.IsNullOrEmpty(runId))
            {
                return string.Empty;
            }

            var serialNumber = ExtractSerialFromRunId(runId);
            if (string.IsNullOrEmpty(serialNumber))
            {
                return string.Empty;
            }
            var passwordGen = new PasswordGenerator();
            return passwordGen.GeneratePasswordHash(runId, serialNumber);
        }
    }
}
