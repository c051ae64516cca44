namespace Ralnedex.MAP.Api.Model.Constants
{
    /// <summary>
    /// Names of the system settings that IMapConnection.GetSystemSetting reads.
    /// </summary>
    public static class SystemSettingName
    {
        public const string Security = "security";
        public const string GlobalAdmin = "GlobalAdmin";
    }
}
