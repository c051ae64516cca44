/*
 * Tests flags: true only when every bit of target is also in container.
 */
namespace ModuleCommon.SampleSheetHelper
{
    public static class SectionsExtensions
    {
        public static bool Contains(this Sections container, Sections target)
        {
            return (container & target) == target;
        }
    }
}
