/*
 * Lists the four consumable kinds that part-number checks are made against.
 */
namespace Ralnedex.MAP.Interfaces
{
    public enum ConsumableType
    {
        Flowcell,
        PR2,
        ReagentCartridge,
        Buffer
    };
}
