/*
 * Checks a manifests dictionary whose keys are setting names and whose values are manifest file
 * names. Each entry is tested for emptiness, an allowed-character pattern and a 100-character
 * limit. Values are also tested against the platform's invalid file-name characters. Every failed
 * test adds its own message, and a final pass rejects any file name that more than one key uses.
 */
using Ralnedex.MAP.Interfaces.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ModuleCommon.SampleSheetHelper
{
    public class ManifestsValidator : IValidate
    {
        public AnalysisParameterDto AnalysisParameters { get; private set;}
        public SampleSheetHelperResponse Validate<T>(object obj)
        {
            if (!(obj is Dictionary<string, string>))
            {
                throw new ArgumentException("Manifests data type is not valid type");
            }

            var retResponse = new SampleSheetHelperResponse
            {
                Section = Sections.Manifests,
                HasError = false
            };

            var tSettings = (Dictionary<string, string>)obj;
            foreach (KeyValuePair<string, string> setting in tSettings)
            {
                // The key pattern has no space and the value pattern allows one; both need at
                // least one character, and the empty case is handled first.
                var _rgx = new Regex(@"^([a-zA-Z0-9`~!@#$%{}._-]+)$");
                var fnameRgx = new Regex(@"^([a-zA-Z0-9`~!@#$%{}._ -]+)$");
                // An empty key or value gets one error that does not name the entry, and the
                // remaining checks for that entry are skipped.
                if (String.IsNullOrEmpty(setting.Value) || String.IsNullOrEmpty(setting.Key))
                {
                    retResponse.HasError = true;
                    retResponse.ErrorList.Add(String.Format("Manifest Setting has missing value"));
                }
                else
                {
                    if (!_rgx.IsMatch(setting.Key))
                    {
                        retResponse.HasError = true;
                        retResponse.ErrorList.Add(String.Format("Manifest Setting  \"{0}\" contains illegal characters", setting.Key));
                    }
                    if (setting.Key.Length > 100)
                    {
                        retResponse.HasError = true;
                        retResponse.ErrorList.Add(String.Format("Manifest Setting \"{0}\" length over max characters", setting.Key));
                    }
                    // A value can fail both this pattern and the invalid file-name check below,
                    // giving two messages for one character such as '/'.
                    if (!fnameRgx.IsMatch(setting.Value))
                    {
                        retResponse.HasError = true;
                        retResponse.ErrorList.Add(String.Format("Manifest File Name  \"{0}\" contains illegal characters", setting.Value));
                    }
                    if (setting.Value.Length > 100)
                    {
                        retResponse.HasError = true;
                        retResponse.ErrorList.Add(String.Format("Manifest File Name \"{0}\" length over max characters", setting.Value));
                    }
                    if (String.IsNullOrEmpty(setting.Value) || setting.Value.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                    {
                        retResponse.HasError = true;
                        retResponse.ErrorList.Add(String.Format("Manifest file \"{0}\" contains invalid characters", setting.Value));
                    }
                }
                
            }
            // Throw an error if the sample sheet has duplicated Manifest File Names
            if (tSettings.GroupBy(x => x.Value).Where(g => g.Count() > 1).Select(g => g.Key).ToList().Any())
            {
                // Grouping uses the default ordinal, case-sensitive string comparison, so "A.txt"
                // and "a.txt" both pass; any number of duplicates yields only this one message.
                retResponse.HasError = true;
                retResponse.ErrorList.Add(String.Format("Manifest Files Names cannot be duplicated"));
            }


            return retResponse;
        }
    }
}
