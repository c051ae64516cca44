using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ModuleCommon.SampleSheetHelper
{
    /// <summary>
    /// This is the default class used by all of our modules to stored additional information 
    /// contained in a Sample Sheet. 
    /// </summary>
    public class SettingsSection : SectionBase, ISampleSheetSection
    {
        /// <summary>
        /// Indicates if this section is a required section.
        /// This is not a required section.
        /// </summary>
        public override bool IsRequired { get { return false; } }

        /// <summary>
        /// Indicates if a sample sheet settings section value or key name is valid.
        /// </summary>
        private readonly Regex SettingValidationRegEx = new Regex(@"^([^,'\[\]]+)$", (RegexOptions.Compiled | RegexOptions.Singleline));

        /// <summary>
        /// An optional [SETTINGS] section. Each line must be a key/value pair.
        /// </summary>
        public SettingsSection() : base(Sections.Settings)
        {

        }

        /// <summary>
        /// Iterates through the values list.
        /// </summary>
        protected override bool GetDataCollection(string[][] data, ref SampleSheetHelperResponse resp)
        {
            // On success, keys and values are checked against the pattern and a 100-character
            // limit. Every bad one gets its own error, not just the first.
            if (base.GetDataCollection(data, ref resp))
            {
                var values = GetData<Dictionary<string, string>>();

                // The pattern rejects commas, single quotes and square brackets, and also rejects
                // empty strings, so a setting with an empty value fails here.
                var invalidKeys = values.Keys.Where(k => !SettingValidationRegEx.IsMatch(k) || k.Length > 100).ToList();

                if (invalidKeys.Any())
                {
                    foreach (var k in invalidKeys)
                    {
                        resp.AddError($"The following setting key is invalid: {k}");
                    }
                }

                var invalidValues = values.Values.Where(v => !SettingValidationRegEx.IsMatch(v) || v.Length > 100).ToList();

                if (invalidValues.Any())
                {
                    foreach (var v in invalidValues)
                    {
                        resp.AddError($"The following setting value is invalid: {v}");
                    }
                }
            }

            // Reflects every error in the response, including any added before this method was
            // called.
            return !resp.HasError;
        }
    }
}
