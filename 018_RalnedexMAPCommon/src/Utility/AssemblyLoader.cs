/*
 * Finds and creates a type that implements T inside an assembly file, within whatever AppDomain
 * this loader lives in. Deriving from MarshalByRefObject lets a caller in another domain use it
 * through a proxy.
 */
using System;
using System.Reflection;

namespace Ralnedex.MAP.Common.Utility
{
    internal class AssemblyLoader : MarshalByRefObject
    {
        internal string GetTypeFullName<T>(string assemblyPath)
        {
            var baseType = typeof (T);
            Type objectType = null;
            var asm = Assembly.LoadFrom(assemblyPath);
            var types = asm.GetTypes();
            // The first type assignable to T wins. A type whose check throws is logged and
            // skipped.
            foreach (var type in types)
            {
                try
                {
                    if (!baseType.IsAssignableFrom(type))
                        continue;
                    objectType = type;
                }
                catch (Exception e)
                {
                    Console.WriteLine(@"Error checking assignability for type {0} from {1}: {2}", type.Name, asm.FullName, e);
                    continue;
                }
                break;
            }
            if (objectType == null)
                throw new NullReferenceException(string.Format("Cannot find a type assignable from \"{0}\" in assembly \"{1}\"; ", baseType.Name, asm.Location));

            return objectType.FullName;
        }

        internal T Get<T>(string assemblyPath)
        {
            var typeofT = GetTypeFullName<T>(assemblyPath);
            // Creates the instance in this loader's domain by full type name and unwraps it for
            // the caller.
            var o = (T)AppDomain.CurrentDomain.CreateInstanceFromAndUnwrap(assemblyPath, typeofT);
            return o;
        }
    }
}
