/*
 * Defines the choices a sequencing run can name: aligner, variant caller, amplicon workflow type
 * and sample sheet format. Only the sample sheet format carries protocol buffer attributes.
 */
using XmlAttribute = System.Xml.Serialization.XmlAttributeAttribute;
using XmlTypeAttribute = System.Xml.Serialization.XmlTypeAttribute;
using XmlRootAttribute = System.Xml.Serialization.XmlRootAttribute;
using XmlArrayAttribute = System.Xml.Serialization.XmlArrayAttribute;
using XmlArrayItemAttribute = System.Xml.Serialization.XmlArrayItemAttribute;


namespace SequencingFiles
{
	public enum SupportedAlignersEnum {
		Bwa,
		AmpliconSmithWaterman,
		Isaac,
		Bowtie
	}

	public enum SupportedVariantCallersEnum {
		None,
		GATK,
		Somatic,
		Starling,
		Starling2,
		FreeBayes
	}

	public enum   AmpliconWorkflowType {
		Cftrscreen,
		Cfdiagnostic,
		Cfcarrierscreening,
		CF139VARIANTASSAY,
		CFCLINICALSEQUENCINGASSAY
	}

	/// <summary>
	/// protobuf-net serializes this enum through the ProtoContract attribute, and each member is
	/// tagged with ProtoEnum.
	/// </summary>
	[ProtoBuf.ProtoContract]
	public enum   SampleSheetType {
		[ProtoBuf.ProtoEnum]
		CASAVA,
		[ProtoBuf.ProtoEnum]
		MiSeq
	}
}
