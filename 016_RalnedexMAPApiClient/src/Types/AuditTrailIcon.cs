/*
 * Icon categories for audit entries; CreateAuditTrail defaults to System.
 */
namespace Ralnedex.MAP.Api.Client.Types
{
    public enum AuditTrailIcon
    {
        User,
        Run,
        Analysis,
        System
    }
}
