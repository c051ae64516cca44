/*
 * Finds a module's folder under the install root, checks that its DLL exists, and loads an IModule
 * from it. By default the module runs in a new child AppDomain rooted at that folder. The factory
 * holds at most one such domain in _appDomain, and Get, Reset and dispose each unload it first.
 * GetUIFiles uses the same folder lookup to list the module's UI scripts.
 */
using System;
using System.IO;
using System.Linq;
using Ralnedex.MAP.Common.Infrastructure;
using Ralnedex.MAP.Common.Utility;
using Ralnedex.MAP.Interfaces;

namespace Ralnedex.MAP.Common.Module
{
    public class ModuleFactory : Disposable, IModuleFactory
    {
        private string _installFolder;
        /// <summary>
        /// Set only when Get builds its own domain. It stays null when the caller supplies one.
        /// </summary>
        private AppDomain _appDomain;

        public AppDomain GetModuleAppDomain()
        {
            return _appDomain;
        }

        public IModule Get(string moduleName, string directoryName, string dllFile, AppDomain appDomain = null)
        {
            // Proxies from an earlier Get become unusable here, even if this call then fails.
            Reset();
            var workDir = GetModuleDirectory(moduleName, directoryName);
            var assemblyFile = Path.Combine(workDir, dllFile);
            if (!File.Exists(assemblyFile))
                throw new Exception(string.Format("Unable to find dll file '{0}' for module '{1}'. Check installation.",
                    assemblyFile, moduleName));

            try
            {
                // A caller-supplied domain is used as is and is not tracked, so Reset never
                // unloads it.
                if (appDomain == null)
                    _appDomain = PluginUtilities.BuildChildDomain(AppDomain.CurrentDomain, workDir);
                return PluginUtilities.Get<IModule>(moduleName, assemblyFile, appDomain ?? _appDomain);
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("Error: Unsuccessfully attempted to launch module type {0}", moduleName), e);
            }
        }

        public ModuleFactory(string installFolder)
        {
            if (!Directory.Exists(installFolder)) Directory.CreateDirectory(installFolder);
            _installFolder = installFolder;
        }

        public string[] GetUIFiles(string moduleName, string directoryName)
        {
            var workDir = GetModuleDirectory(moduleName, directoryName);
            try
            {
                // Returns bare names, so '...\UI\main.js' becomes 'main.js'. A missing UI folder
                // lands in the catch below.
                return Directory.GetFiles(Path.Combine(workDir, "UI"), "*.js").Select(f => new FileInfo(f).Name).ToArray();
            }
            catch (Exception)
            {
                throw new Exception(string.Format("Unable to find UI files for module '{0}'. Check installation.",
                    moduleName));
            }
        }

        private string GetModuleDirectory(string moduleName, string directoryName)
        {
            var workDir = Path.Combine(_installFolder, directoryName);
            if (!Directory.Exists(workDir))
                throw new Exception(string.Format("Unable to find install directory '{0}' for module '{1}'. Check installation.",
                    directoryName, moduleName));
            return workDir;
        }

        protected override void DisposeCore()
        {
            Reset();
        }

        public void Reset()
        {
            if (_appDomain != null)
            {
                AppDomain.Unload(_appDomain);
                _appDomain = null;
            }
        }
    }
}
