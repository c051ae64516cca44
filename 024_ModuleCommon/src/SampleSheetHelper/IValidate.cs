/*
 * Contract for checking an object and reporting the outcome as a response.
 */
namespace ModuleCommon.SampleSheetHelper
{
    public interface IValidate
    {
        SampleSheetHelperResponse Validate<T>(object o);
    }
}
