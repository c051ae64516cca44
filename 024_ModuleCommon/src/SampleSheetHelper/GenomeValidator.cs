using ModuleCommon.SampleSheetHelper;
using Ralnedex.MAP.Api.Client.Interfaces;
using Ralnedex.MAP.Api.Model.Model;

namespace ModuleCommon.SampleSheetHelper
{
    public partial class GenomeValidator : IValidate
    {
    }
}
