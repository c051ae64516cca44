/*
 * Section kinds are combinable bit flags; each section parser reports its kind, parses section
 * text and hands back the parsed data.
 */
namespace ModuleCommon.SampleSheetHelper
{
    using System;

    [Flags]
    public enum Sections
    {
        None = 0,
        Header = 1,
        Reads = 2,
        Settings = 4,
        Data = 8,
        Manifests = 16,
        /// <summary>
        /// Equals 31; None adds nothing because it is zero.
        /// </summary>
        AllSections = None | Header | Reads | Settings | Data | Manifests,
    }

    public interface ISampleSheetSection
    {
        Sections SectionType { get; }

        SampleSheetHelperResponse Parse(string section);

        T GetData<T>() where T : class;
    }
}
