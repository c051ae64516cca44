
/*
 * Handler for the header section: requires the experiment name and workflow keys, and returns
 * false from ValidateKeyValuePairs.
 */
namespace ModuleCommon.SampleSheetHelper
{
    public class HeaderSection : SectionBase, ISampleSheetSection
    {
        public override string[] GetRequiredKeys() => new[] { "experiment name", "workflow" };

        public override bool ValidateKeyValuePairs() => false;

        public HeaderSection() : base(Sections.Header)
        {            
        }
    }
}
