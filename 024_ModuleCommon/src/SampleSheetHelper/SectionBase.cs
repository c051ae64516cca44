using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ModuleCommon.SampleSheetHelper
{
    /// <summary>
    /// Base for one sample sheet section. It finds the section by its bracketed token, checks its
    /// lines and keeps the parsed result in _dataObject.
    /// </summary>
    public abstract class SectionBase : ISampleSheetSection
    {
        protected string SectionName
        {
            get
            {
                // Built from the enum name in upper case, so the token match in GetSection ignores
                // case only because heading lines are upper-cased there too.
                return SectionType.ToString().ToUpper();
            }
        }

        protected string SectionToken
        {
            get
            {
                return $"[{SectionName}]";
            }
        }

        /// <summary>
        /// Indicates the section being represented.
        /// </summary>
        public Sections SectionType { get; }

        /// <summary>
        /// When false, a missing or empty section returns false from GetSection without adding an
        /// error.
        /// </summary>
        public virtual bool IsRequired
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Indicates if a sample sheet section header [Header] is valid.
        /// </summary>
        protected readonly Regex SectionHeadingRegEx = new Regex(@"^\[.*?\]$", (RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled));

        /// <summary>
        /// Split a csv line by comma, but ignore commas inside quotes.
        /// </summary>
        protected readonly Regex CsvLineRegEx = new Regex(@",(?=(?:[^\""]*\""[^\""]*\"")*(?![^\""]*\""))", (RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled));

        /// <summary>
        /// Regular expression to split lines that come from a csv file.
        /// </summary>
        protected readonly Regex MultiLineRegEx = new Regex(@"\r\n|\r|\n", (RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled));

        protected object _dataObject;

        public SectionBase(Sections sectionType)
        {
            SectionType = sectionType;

            // Gives _dataObject an empty instance of the supported type, so GetData never returns
            // null before a parse has filled it.
            _dataObject = Activator.CreateInstance(GetSupportedDataType());
        }

        /// <summary>
        /// Attempts to extract the section details from the section string.
        /// </summary>
        /// <param name="sampleSheet">The entire sample sheet.</param>
        protected bool GetSection(string sampleSheet, ref SampleSheetHelperResponse res, out string[][] data)
        {
            // Stays null on every false return, so callers must check the result before they read
            // data.
            data = null;

            // Split Lines
            var lines = MultiLineRegEx.Split(sampleSheet);

            // Remove empty lines
            var nonEmptyLines = lines.Where(line => !string.IsNullOrWhiteSpace(line));

            // Split csv lines by commas (unless commas are inside quotes)
            var splitLines = nonEmptyLines.Select(line => CsvLineRegEx.Split(line))
                                         .Where(value => !string.IsNullOrWhiteSpace(string.Join(string.Empty, value)))
                                         .ToArray();

            // Find all sections
            var sectionStarts =
                splitLines.Where(
                            line =>
                            this.SectionHeadingRegEx.IsMatch(line[0])
                            && (line.Length == 1 || line.Skip(1).All(value => string.IsNullOrWhiteSpace(value))))
                            .Select(line => new
                            {
                                SectionStartString = line[0].ToUpper(),
                                Index = Array.IndexOf(splitLines, line)
                            })
                            .OrderBy(sectionStart => sectionStart.Index)
                            .ToArray();

            // Find all sections of this type
            var matchedSectionStarts = sectionStarts.Where(sectionStart => sectionStart.SectionStartString == SectionToken)
                                                    .ToArray();

            // A section missing from the sheet is an error only for required sections.
            if (matchedSectionStarts.Count() == 0)
            {
                if (IsRequired)
                {
                    res.AddError(SectionToken + " section was not found in the sample sheet. This section is required.");
                }
                return false;
            }

            // A duplicate heading is always an error, even for optional sections.
            if (matchedSectionStarts.Count() > 1)
            {
                res.AddError(SectionToken + " was found twice. This section can only be present once.");
                return false;
            }

            // Section found
            var sectionStart = matchedSectionStarts[0];
            // The position of this heading among all headings, so the next heading marks where the
            // section ends.
            var sectionStartIndex = Array.IndexOf(sectionStarts, sectionStart);
            // Index of the section's last line. It is the line before the next heading, or the
            // last line of the sheet if this section comes last.
            var nextSectionStartIndex = (sectionStartIndex == sectionStarts.Length - 1) ? splitLines.Length - 1 : sectionStarts[sectionStartIndex + 1].Index - 1;

            // Equal only when the heading is followed at once by another heading or by the end of
            // the sheet, so the section has no data lines.
            if (sectionStart.Index == nextSectionStartIndex)
            {
                if (IsRequired)
                {
                    res.AddError(SectionToken + " section was found, but it is empty. This section is required not to be empty.");
                }
                return false;
            }

            var takeStart = sectionStart.Index + 1;
            // Heading at 3 and next heading at 7 give end 6, start 4 and count 3, so lines 4 to 6
            // are taken.
            var takeCount = nextSectionStartIndex - (takeStart - 1);

            // Take the lines between the section's start token and the beginning of the next section
            data = splitLines.Skip(takeStart).Take(takeCount).ToArray();

            return true;
        }

        /// <summary>
        /// Extracts the section details from the section lines, including Key Value Pairs.
        /// </summary>
        /// <param name="data">The split lines contained in the section.</param>
        protected virtual bool GetDataCollection(string[][] data, ref SampleSheetHelperResponse resp)
        {
            // Each line must hold exactly two non-blank cells. A line like "a,,b" passes, because
            // blank cells are not counted.
            if (ValidateKeyValuePairs())
            {
                // Check to see if everything is a key value pair
                var invalidLines = data.Where(line => !(line.Where(value => !string.IsNullOrWhiteSpace(value)).Count() == 2))
                                       .ToList();

                if (invalidLines.Any())
                {
                    foreach (var invalidLine in invalidLines)
                    {
                        // The line number counts from 1 within this section's data, not within the
                        // whole sheet.
                        var lineNumber = Array.IndexOf(data, invalidLine) + 1;
                        resp.AddError($"Invalid entry found on line {lineNumber} of {SectionToken} Section: {string.Join(",", invalidLine)}");
                    }

                    return false;
                }
            }

            // Check for Required Keys
            var requiredKeys = GetRequiredKeys();

            foreach (var requiredKey in requiredKeys)
            {
                // Keys are lower-cased here but not trimmed, so a key with spaces around it fails
                // this check. Required keys must be given in lower case.
                if (!data.Where(line => line.Where(value => !string.IsNullOrWhiteSpace(value)).Count() == 2)
                        .Where(line => line[0].ToLower() == requiredKey)
                        .Any())
                {
                    resp.AddError($"A valid '{requiredKey}' is required.");
                    return false;
                }
            }

            // Populate _dataObject
            var data_dict = new Dictionary<string, string>();
            foreach (var d in data)
            {
                var key = d[0].Trim().ToLower();
                // An entry with only one cell gets an empty value, which is reachable only when
                // ValidateKeyValuePairs is overridden to return false.
                var value = d.Count() < 2 ? string.Empty : d[1].Trim();

                // Keys are compared after trimming and lower-casing, so "Foo" and " foo" count as
                // duplicates.
                if (data_dict.ContainsKey(key))
                {
                    resp.AddError($"Key {key} is already found in section {SectionToken}. Keys can only be added once.");
                    return false;
                }
                // Add Data into Collection
                data_dict[key] = value;
            }

            if (data_dict.Count < 1)
            {
                if (IsRequired)
                {
                    resp.AddError($"Section {SectionToken} seems to be empty and it is a required section.");
                }
                return false;
            }

            // Replaced only on success. Any earlier return leaves the empty instance from the
            // constructor.
            _dataObject = data_dict;

            return true;
        }

        /// <summary>
        /// Indicates if this section's data section is valid.
        /// </summary>
        public virtual bool ValidateKeyValuePairs()
        {
            return true;
        }

        public virtual string[] GetRequiredKeys()
        {
            return new string[] { };
        }

        /// <summary>
        /// Parses the section string.
        /// </summary>
        public virtual SampleSheetHelperResponse Parse(string section)
        {
            // Initialize a response and explicitly set the HasError to false;
            var res = new SampleSheetHelperResponse { Section = SectionType, HasError = false };

            // Section
            string[][] data;
            if (!GetSection(section, ref res, out data))
            {
                return res;
            }

            // Data
            GetDataCollection(data, ref res);

            return res;
        }

        /// <summary>
        /// Strongly typed object that depicts the information stored in this object.
        /// Make sure calling function knows the type of object it needs.
        /// See GetSupportedDataType function for all the supported types.
        /// </summary>
        public T GetData<T>() where T : class
        {
            // Needs an exact type match. A base type or interface of the supported type is
            // rejected.
            if (typeof(T) != GetSupportedDataType())
            {
                throw new Exception($"Type is not supported by this section. Section {SectionName} only supports data of type {GetSupportedDataType().Name}");
            }

            return _dataObject as T;
        }

        protected virtual Type GetSupportedDataType()
        {
            return typeof(Dictionary<string, string>);
        }
    }
}
