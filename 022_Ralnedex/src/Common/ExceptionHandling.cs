/*
 * Adds a context message to an exception while keeping its runtime type where that type allows it.
 * Otherwise the exception is wrapped in a private-constructor ApplicationException subtype. The
 * file also holds a marker attribute that records a Shallow or Deep inheritance setting, which
 * defaults to Deep.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace Ralnedex.Common
{
    /// <summary>
    /// Exception class enabling inclusion of addtional context in an inner exception.
    /// </summary>
    [Serializable]
    public class AdditionalContextException : ApplicationException
    {
        /// <summary>
        /// Serialization constructor, used by the runtime when the exception is deserialized.
        /// </summary>
        private AdditionalContextException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        // Don't want this to be publicly accessible
        private AdditionalContextException(string additionalContextMessage, Exception innerException)
            : base(additionalContextMessage, innerException)
        {
        }

        public static Exception Wrap(string additionalContextMessage, Exception innerException)
        {
            // Reflection looks for a public (string, Exception) constructor on the inner
            // exception's runtime type. For example, an IOException yields a new IOException whose
            // message is the context text and whose InnerException is the original.
            ConstructorInfo ctor =
                (innerException == null)
                    ? null
                    : innerException.GetType().GetConstructor(new[] {typeof (string), typeof (Exception)});
            Exception wrapper = (ctor == null)
                                    ? null
                                    : (Exception)
                                      ctor.Invoke(new object[] {additionalContextMessage, innerException});
            // Falls back to AdditionalContextException when the inner exception is null or its
            // type has no such constructor, so the result is never null.
            return wrapper ?? new AdditionalContextException(additionalContextMessage, innerException);
        }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class ExcludeFromObfuscationAttribute : Attribute
    {
        public enum InheritanceSemantics
        {
            Shallow,
            Deep
        }

        private readonly InheritanceSemantics _inheritance;

        public ExcludeFromObfuscationAttribute()
        {
            _inheritance = InheritanceSemantics.Deep;
        }

        public ExcludeFromObfuscationAttribute(InheritanceSemantics inheritance)
        {
            _inheritance = inheritance;
        }

        public InheritanceSemantics Inheritance
        {
            get { return _inheritance; }
        }

        public override string ToString()
        {
            // Gives the attribute's type name followed by the enum member name, for example "...
            // Deep".
            return string.Format("{0} {1}", GetType(), Enum.GetName(typeof (InheritanceSemantics), _inheritance));
        }
    }
}
