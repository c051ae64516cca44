/*
 * Contract for getting IModule instances from a module name, directory and DLL file, optionally
 * inside a supplied AppDomain.
 */
using System;

namespace Ralnedex.MAP.Interfaces
{
    public interface IModuleFactory : IDisposable
    {
        IModule Get(string moduleName, string directoryName, string dllFile, AppDomain appDomain = null);

        string[] GetUIFiles(string moduleName, string directoryName);

        void Reset();

        AppDomain GetModuleAppDomain();
    }
}
