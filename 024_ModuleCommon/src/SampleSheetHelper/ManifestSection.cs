/*
 * Section handler for manifests; adds nothing beyond the shared base behaviour.
 */
using System.Collections.Concurrent;

namespace ModuleCommon.SampleSheetHelper
{
    public class ManifestSection : SectionBase, ISampleSheetSection
    {       
	    public ManifestSection() : base(Sections.Manifests)
	    {		
	    }    
    }
}
