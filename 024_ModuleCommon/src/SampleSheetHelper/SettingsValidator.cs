/*
 * Checks sample-sheet settings given as a string-to-string dictionary. It records an error for
 * each key or value that is empty, contains a comma or a quote, or exceeds 100 characters. When
 * the dictionary has entries, it serializes all of them to JSON as a settings-override analysis
 * parameter. That parameter is stored through the obsolete property, which keeps
 * AnalysisParametersList in step, and GetModuleSpecificAnalysisParameters returns that list.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Ralnedex.MAP.Api.Client.Interfaces;
using Ralnedex.MAP.Interfaces.Infrastructure;

namespace ModuleCommon.SampleSheetHelper
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces")]
    public class SettingsValidator : IValidate
    {
        protected IMapConnection Connection { get; private set; }

        /// <summary>
        /// Backing field for the obsolete property; the list is updated in the property setter so
        /// each new value replaces the previous one instead of piling up.
        /// </summary>
        private AnalysisParameterDto _analysisParameter;
        public virtual IEnumerable<AnalysisParameterDto> GetModuleSpecificAnalysisParameters()
        {
            return AnalysisParametersList;
        }
        [System.Obsolete("This property is obsolete, use the method GetModuleSpecificAnalysisParameters() instead.")]
        public AnalysisParameterDto AnalysisParameters
        {
            get
            {
                return this._analysisParameter;
            }

            private set
            {
                // On the first set the old value is null, so Remove finds nothing; after that it
                // drops the earlier parameter before the new one is added.
                if (this._analysisParameter != value)
                {
                    this.AnalysisParametersList.Remove(this._analysisParameter);

                    this.AnalysisParametersList.Add(value);
                }

                this._analysisParameter = value;
            }
        }

        public List<AnalysisParameterDto> AnalysisParametersList { get; private set; } = new List<AnalysisParameterDto>();

        public SettingsValidator(IMapConnection connection = null)
        {
            Connection = connection;
        }

        /// <summary>
        /// Validate the section data based on section specified.
        /// </summary>
        public virtual SampleSheetHelperResponse Validate<T>(object obj)
        {
            // Any other type throws instead of adding to the response, so callers must pass the
            // dictionary produced by the settings section.
            if (!(obj is Dictionary<string, string>))
            {
                throw new System.ArgumentException("Settings data type is not valid type");
            }

            var resp = new SampleSheetHelperResponse
            {
                Section = Sections.Settings,
                HasError = false
            };

            var kvp = (Dictionary<string, string>)obj;

            // check the custom keys and values
            foreach (var k in kvp)
            {
                // The pattern needs at least one character with no single quote, comma or double
                // quote, so empty keys and values fail too. A single entry can add up to four
                // errors.
                var regelx = new Regex("^([^',\"]+)$");
                if (!regelx.IsMatch(k.Key))
                {
                    resp.HasError = true;
                    resp.ErrorList.Add($"Custom Setting  \"{k.Key}\" contains illegal characters");
                }

                if (k.Key.Length > 100)
                {
                    resp.HasError = true;
                    resp.ErrorList.Add($"Custom Setting \"{k.Key}\" length over max characters");
                }

                if (!regelx.IsMatch(k.Value))
                {
                    resp.HasError = true;
                    resp.ErrorList.Add($"Custom Value  \"{k.Value}\" contains illegal characters");
                }

                if (k.Value.Length > 100)
                {
                    resp.HasError = true;
                    resp.ErrorList.Add($"Custom Value \"{k.Value}\" length over max characters");
                }
            }

            // The override is built even when errors were recorded above, so HasError on the
            // returned response is what signals a bad input. For example, {"a":"b"} serializes to
            // the JSON object {"a":"b"}.
            if (kvp.Count > 0)
            {
                var value = new JavaScriptSerializer().Serialize(kvp);

                var param = new AnalysisParameterDto
                {
                    Format = "json",
                    Type = "isissettingsoverride",
                    Name = "isissettingsoverride",
                    Value = value
                };

                // Assigning through the property runs its setter, which swaps the list entry
                // rather than adding a duplicate.
                this.AnalysisParameters = param;
            }

            return resp;
        }
    }
}
