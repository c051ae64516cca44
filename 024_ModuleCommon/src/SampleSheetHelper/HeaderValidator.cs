/*
 * Validates a parsed header dictionary and works out which kit the run uses. Validate checks the
 * experiment name and the optional description against length limits and an allowed-character
 * pattern. It then looks up the library prep kit or assay value among the kits passed to the
 * constructor. A match there leads to a second lookup through the MAP connection to get the kit
 * ID; otherwise the kit is treated as custom with ID 0. KitID, KitName and AnalysisParameters are
 * filled in only by Validate, so callers read them after it runs. Validation problems go into the
 * returned response; input that is not a dictionary throws ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModuleCommon.SampleSheetHelper;
using Ralnedex.MAP.Api.Client.Interfaces;
using Ralnedex.MAP.Api.Model.Model;
using System.Text.RegularExpressions;
using Ralnedex.MAP.Interfaces.Infrastructure;
using System.Web.Script.Serialization;

namespace ModuleCommon.SampleSheetHelper
{
    public class HeaderValidator : IValidate
    {
        private readonly IMapConnection _connection;
        private readonly IEnumerable<KitCompact> _Kits;

        public long KitID { get; private set; }
        public string KitName { get; private set; }

        public AnalysisParameterDto AnalysisParameters { get; private set; }

        public bool IsCustomKit { get; private set; }
        public bool IsValidKit { get; private set; }

        public HeaderValidator(IMapConnection connection, IEnumerable<KitCompact> kitInfo)
        {
            this._Kits = kitInfo;
            this._connection = connection;
            // Starts as custom and not valid; Validate sets IsCustomKit to false only when the
            // assay names a kit in the supplied list.
            this.IsCustomKit = true;
            this.IsValidKit = false;
        }

        public SampleSheetHelperResponse Validate<T>(object obj)
        {
            string assayType;
            // Anchored pattern ending in *, so an empty string matches; length limits are checked
            // separately (40 for the name, 150 for the description).
            Regex rgx = new Regex(@"^[a-zA-Z0-9 `~!@#$%_{}.-]*$");
            Regex descrRgx = new Regex(@"^[a-zA-Z0-9 `~!@#$%_{}.-]*$");
            if (!(obj is Dictionary<string, string>))
            {
                throw new ArgumentException("header data type is not valid type");
            }
            SampleSheetHelperResponse retResponse = new SampleSheetHelperResponse
            {
                Section = Sections.Header,
                HasError = false
            };
            Dictionary<string, string> tSettings = (Dictionary<string, string>)obj;
            string temp;
            if (!tSettings.TryGetValue("experiment name", out temp))
            {
                retResponse.HasError = true;
                retResponse.ErrorList.Add("Header missing Experiment Name");
            }
            else
            {
                if (string.IsNullOrWhiteSpace(temp))
                {
                    retResponse.HasError = true;
                    retResponse.ErrorList.Add("Experiment Name is missing");
                }
                // Each failed check adds its own message, so a 45-character name with an illegal
                // character gets two errors.
                if (temp.Length > 40)
                {
                    retResponse.HasError = true;
                    retResponse.ErrorList.Add("Experiment Name is too long");
                }
                if (!rgx.IsMatch(temp))
                {
                    retResponse.HasError = true;
                    retResponse.ErrorList.Add("Experiment Name can only contain alphanumeric characters, spaces, and the following special characters: `~!@#$%-_{}.");
                }
            }
            // Description is optional: a missing key skips these checks, and an empty value passes
            // both.
            if (tSettings.TryGetValue("description", out temp))
            {
               
                if (temp.Length > 150)
                {
                    retResponse.HasError = true;
                    retResponse.ErrorList.Add("Description is too long");
                }
                if (!descrRgx.IsMatch(temp))
                {
                    retResponse.HasError = true;
                    retResponse.ErrorList.Add("Description can only contain alphanumeric characters, spaces, and the following special characters: `~!@#$%-_{}.");
                }
            }
            //assay validation

            Dictionary<string, string> headerSettings = new Dictionary<string, string>();
            // create a useful dictionary for the runInParams
            if ((!tSettings.TryGetValue("library prep kit", out assayType)) && (!tSettings.TryGetValue("assay", out assayType)) || assayType == null)
            {
                // Reached when neither a library prep kit nor an assay key is present, or when the
                // chosen value is null; library prep kit takes precedence when both keys exist. A
                // custom run counts as a valid kit.
                assayType = "Custom";
                this.IsValidKit = true;
            }
            else // iterate through the list of kits and find one matching the assay name , if found
            {
                // Name comparison is exact and case-sensitive. A name that matches no kit leaves
                // IsCustomKit true and IsValidKit false, so the try block below records it as
                // Custom without adding an error.
                foreach (KitCompact kit in this._Kits.Where(kt => kt.Name == (assayType)))
                {
                    this.IsCustomKit = false; /* Found a matching kit - indicating it's not a custom assay */
                    this.IsValidKit = true;
                    assayType = kit.Name;
                }
            }
            foreach (KeyValuePair<string, string> kvp in tSettings)
            {
                string key = kvp.Key;
                if (key != "experiment Name")
                {
                    headerSettings.Add(kvp.Key, kvp.Value);
                }
            }
            if (headerSettings.Count > 0)
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                // The copied header entries are serialized into a JSON object string and exposed
                // as AnalysisParameters; with no entries the property is left unchanged.
                string serString = ser.Serialize(headerSettings);
                AnalysisParameterDto resultParms = new AnalysisParameterDto()
                {
                    Format = "json",
                    Type = "Header Section Info",
                    Name = "HeaderSection",
                    Value = serString
                };
                this.AnalysisParameters = resultParms;
            }
            
            // Any failure in the kit lookup, including an empty result making ElementAt throw, is
            // reported as a missing kit, which is then not a usable kit.
            try
            {
                // For an unmatched assay name, KitName becomes Custom while assayType still holds
                // the name that was given.
                if (this.IsCustomKit)
                { /* Original assayType did not match a kit - so set data for Custom */
                    KitName = "Custom";
                    KitID = 0;
                } 
                else if(!this.IsCustomKit) 
                { /* assayType was found to be a valid kit - call MAP to get the details on that kit */
                    // A second lookup through the MAP connection supplies the kit ID; only the
                    // first returned item is used.
                    IEnumerable<KitCompact> list = _connection.GetKitByName(assayType).Items;
                    this.KitID = list.ElementAt(0).Id;
                    KitName = assayType;
                }
            } catch (Exception)
            { /* The kit name found in the samplesheet was not the name of an existing kit - fail the run */
                // Clears IsValidKit even after a match in the supplied kit list, so a kit that the
                // connection cannot return fails the header.
                this.IsValidKit = false;
                retResponse.HasError = true;
                retResponse.ErrorList.Add(string.Format("Kit type \"{0}\" not found", assayType));
            }
            return retResponse;
        }
    }
}
