// Stand-in for NDesk.Options (not served), the members that 005 and 007 call: it hands on to the
// Mono.Options package, the same option parser under its later name.
using System;
using System.Collections.Generic;

namespace NDesk.Options
{
    /// <summary>
    /// Options given as { "name=", "description", v => ... } (a trailing '=' takes a value; none
    /// makes a flag whose value is non-null when given). Parse returns the arguments it did not use.
    /// </summary>
    public class OptionSet : Mono.Options.OptionSet
    {
        /// <summary>
        /// Mono.Options' parse, with its OptionException (e.g. a missing value) handed back as
        /// NDesk.Options.OptionException, the one the callers catch.
        /// </summary>
        public new List<string> Parse(IEnumerable<string> arguments)
        {
            try
            {
                return base.Parse(arguments);
            }
            catch (Mono.Options.OptionException e)
            {
                throw new OptionException(e.Message, e.OptionName, e);
            }
        }
    }

    public class OptionException : Exception
    {
        public OptionException(string message, string optionName, Exception innerException)
            : base(message, innerException)
        {
            OptionName = optionName;
        }

        public string OptionName { get; }
    }
}
