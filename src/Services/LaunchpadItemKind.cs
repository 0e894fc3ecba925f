
/*
 * Classifies a launcher entry as a normal app or one of several auxiliary kinds.
 */
namespace SydaFen.Services
{
    public enum LaunchpadItemKind
    {
        NormalApp,
        SystemUtility,
        DeveloperTool,
        Uninstaller,
        Documentation,
        Folder,
        AuxiliaryFile
    }
}
