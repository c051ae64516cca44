/*
 * Holds a validity flag and a data string for a module file check, and marshals by reference.
 */
namespace Ralnedex.MAP.Interfaces.Infrastructure
{
    using System;

    public class ModuleFileResult : MarshalByRefObject
    {
        public string Data { get; set; }

        public bool Valid { get; set; }

        public ModuleFileResult()
        {
        }

        /// <summary>
        /// The arguments run valid first, then data.
        /// </summary>
        public ModuleFileResult(bool valid, string data)
        {
            Data = data;
            Valid = valid;
        }
    }
}
