/*
 * Impact grade of a startup entry, and its source: a Run registry key or a startup folder.
 */
namespace SydaFen.Services.SystemTweak
{
    public enum StartupImpact
    {
        Low,
        Medium,
        High
    }

    public enum StartupSource
    {
        HKCU_Run,
        HKCU_RunOnce,
        HKLM_Run,
        HKLM_Run32,
        UserStartupFolder,
        CommonStartupFolder
    }
}
