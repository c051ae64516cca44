/*
 * Loads plugin assemblies, optionally inside a separate application domain. BuildChildDomain
 * creates a shadow-copying domain rooted at a base path. Get creates an AssemblyLoader inside a
 * given domain and asks it for an instance of T from a DLL path.
 */
using System;
using System.Reflection;
using System.Security;
using System.Security.Permissions;
using System.Security.Policy;

namespace Ralnedex.MAP.Common.Utility
{

    /*
     * Utility class for loading assemblies, it may have to be readjusted if library
     * requirements increase in scope
     */

    public class PluginUtilities
    {
        public static T Get<T>(string pluginName, string dllPath, AppDomain domain)
        {
            var factoryType = typeof(AssemblyLoader);
            // The loader is created from its own assembly file inside the target domain and then
            // unwrapped, so the following Get<T> call runs in that domain.
            var assemblyLoader = (AssemblyLoader)domain.CreateInstanceFromAndUnwrap(factoryType.Assembly.Location, factoryType.FullName);
            return assemblyLoader.Get<T>(dllPath);
        }

        public static Assembly SafeLoadAssembly(string path)
        {
            try
            {
                // Only BadImageFormatException is caught and turned into null; any other load
                // failure propagates to the caller.
                return Assembly.LoadFrom(path);
            }
            catch (BadImageFormatException)
            {
                //Any unusual exceptions can be swallowed here with no repercussions
                return null;
            }
        }

        public static AppDomain BuildChildDomain(AppDomain parentDomain, string basePath)
        {
            Evidence evidence = new Evidence(parentDomain.Evidence);
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = basePath;
            setup.ShadowCopyFiles = "true";
            setup.ShadowCopyDirectories = basePath;
            PermissionSet permissionSet = new PermissionSet(PermissionState.Unrestricted);
            // The domain name includes the current local time as text.
            AppDomain childDomain = AppDomain.CreateDomain("PluginDomain_" + DateTime.Now.ToString(), evidence, setup, permissionSet);
            return childDomain;
        }
    }
}
