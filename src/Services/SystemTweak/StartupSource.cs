/*
 * Six startup entry sources: four registry Run keys and two startup folders.
 */
namespace SydaFen.Services.SystemTweak
{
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
