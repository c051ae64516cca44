using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace ModuleCommon.SampleSheetHelper
{
    /// <summary>
    /// Container object for sample sheet data. Use ParseSampleSheet to retrieve indiviudal section data objects by calling by calling the GetReads(), GetSetting(), etc. methods.
    /// </summary>
    public class SampleSheet
    {
        private readonly Dictionary<Sections, ISampleSheetSection> _sections;
        /// <summary>
        /// One handler per section kind; the constructor keeps only those whose type is requested.
        /// </summary>
        private ISampleSheetSection[] _availableSections = {  new HeaderSection(), 
                                        new ReadsSection(), 
                                        new SettingsSection(), 
                                        new DataSection(), 
                                        new ManifestSection()
                                     };

        /// <summary>
        /// SampleSheet constructor.
        /// </summary>
        /// <param name="supportedSections">Configures what sections to discover/parse</param>
        public SampleSheet(Sections supportedSections = Sections.AllSections)
        {
            // Flag values that combine several sections, such as AllSections, find no handler and
            // are dropped by the null filter.
            _sections = Enum.GetValues(typeof(Sections))
                .Cast<Sections>()
                .Where(section => supportedSections.Contains(section))
                .Select(GetSectionHandler)
                .Where(sectionHandler => sectionHandler != null)
                .ToDictionary(sectionHandler => sectionHandler.SectionType);
        }
        
        /// <summary>
        /// Parses a sample sheet string using the standard V1 and V2 sample sheet formatting.
        /// </summary>
        /// <param name="sampleSheetString">Sample sheet string to be parsed</param>
        /// <returns>List of success/fails of section parsing</returns>
        public List<SampleSheetHelperResponse> ParseSampleSheet(string sampleSheetString)
        {
            // Every enabled section parses the whole sheet string and returns its own response.
            return _sections.Values.Select(section => section.Parse(sampleSheetString)).ToList();
        }

        /// <summary>
        /// Gets the data as the specificied type from the specified section.
        /// </summary>
        /// <typeparam name="T">Type of the section</typeparam>
        /// <param name="section">Enum value of the section to be retrieved</param>
        /// <returns>Data as the requested type</returns>
        public T GetData<T>(Sections section) where T : class
        {
            // Throws KeyNotFoundException when the section was not enabled in the constructor.
            return _sections[section].GetData<T>();
        }

        /// <summary>
        /// Gets the header section of the sample sheet as a dictionary.
        /// </summary>
        /// <returns>Header dictionary data</returns>
        public Dictionary<string, string> GetHeader()
        {
            return _sections[Sections.Header].GetData<Dictionary<string, string>>();
        }

        /// <summary>
        /// Gets the reads as list of ints.
        /// </summary>
        /// <returns>Reads list of ints</returns>
        public List<int> GetReads()
        {
            return _sections[Sections.Reads].GetData<List<int>>();
        }

        /// <summary>
        /// Gets the settings section of the sample sheet as a dictionary.
        /// </summary>
        /// <returns>Settings dictionary data</returns>
        public Dictionary<string, string> GetSettings()
        {
            return _sections[Sections.Settings].GetData<Dictionary<string, string>>();
        }

        /// <summary>
        /// Gets the samples section of the sample sheet as a datatable.
        /// </summary>
        /// <returns>Samples Section datatable</returns>
        public DataTable GetSamplesData()
        {
            return _sections[Sections.Data].GetData<DataTable>();
        }

        /// <summary>
        /// Gets the manifests section of the sample sheet as a dictionary.
        /// </summary>
        /// <returns>Manifests dictionary data</returns>
        public Dictionary<string, string> GetManifests()
        {
            // Manifests are optional, so a missing handler gives an empty dictionary instead of
            // throwing.
            if (!_sections.ContainsKey(Sections.Manifests))
            {
                return new Dictionary<string, string>();
            }
            return _sections[Sections.Manifests].GetData<Dictionary<string, string>>();
        }
        /// <summary>
        /// Returns null when no handler matches the section.
        /// </summary>
        private ISampleSheetSection GetSectionHandler(Sections section) {
            return _availableSections.Where(sectionHandler => sectionHandler.SectionType == section)
                .FirstOrDefault();
        }

    }
}
