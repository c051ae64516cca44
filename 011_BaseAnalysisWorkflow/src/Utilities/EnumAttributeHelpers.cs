using System;
using System.Collections;



namespace BaseAnalysisWorkflow.Utilities
{
    /// <summary>
    /// This attribute is used to represent a string value
    /// for a value in an enum.
    /// </summary>
    public class StringValueAttribute : Attribute
    {
        private readonly string _value;

        public StringValueAttribute(string value)
        {
            _value = value;
        }

        /// <summary>
        /// Holds the stirng value for a value in an enum.
        /// </summary>
        public string Value
        {
            get { return _value; }
        }
    }

    public class DataValueAttribute : Attribute
    {
        private readonly string _value;
        public DataValueAttribute(string value)
        {
            _value = value;
        }

        public string Value
        {
            get { return _value; }
        }
    }

    /// <summary>
    /// Helper methods for enums
    /// </summary>
    public static class EnumHelper
    {
        /// <summary>
        /// Cache of attributes per enum value; Hashtable allows one writer with many readers, so
        /// concurrent first lookups of the same value may both reach Add and one throws.
        /// </summary>
        private static readonly Hashtable _stringValues = new Hashtable();
        private static readonly Hashtable _dataValues = new Hashtable();

        /// <summary>
        /// Returns null when the member has no StringValueAttribute; such values are not cached, so
        /// reflection runs again on each call.
        /// </summary>
        public static string GetStringValue(this Enum value)
        {
            string output = null;
            if (_stringValues.ContainsKey(value))
            {
                output = (_stringValues[value] as StringValueAttribute).Value;
            }
            else
            {
                // GetField returns null for a value that is not a named member, e.g. combined
                // flags, so this line would throw NullReferenceException.
                StringValueAttribute[] attrs = value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(StringValueAttribute), false) as StringValueAttribute[];// change it to be non-inherit because of incompatibility with Mono 2.10.0 (remove "true" parameter)                
                if (attrs.Length > 0)
                {
                    _stringValues.Add(value, attrs[0]);
                    output = attrs[0].Value;
                }
            }
            return output;
        }

        /// <summary>
        /// Same caching and null rules as GetStringValue, for DataValueAttribute.
        /// </summary>
        public static string GetDataValue(this Enum value)
        {
            string output = null;
            if (_dataValues.ContainsKey(value))
            {
                output = (_dataValues[value] as DataValueAttribute).Value;
            }
            else
            {
                DataValueAttribute[] attrs = value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(DataValueAttribute), false) as DataValueAttribute[];// change it to be non-inherit because of incompatibility with Mono 2.10.0 (remove "true" parameter)                
                if (attrs.Length > 0)
                {
                    _dataValues.Add(value, attrs[0]);
                    output = attrs[0].Value;
                }
            }
            return output;
        }
    }
}
