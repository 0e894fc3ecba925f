/*
 * Six action kinds touching registry values and keys, service start types, reserved storage and
 * file moves.
 */
namespace SydaFen.Services.Elevated
{
    public enum ElevatedActionType
    {
        SetRegistryValue,
        RenameRegistryKey,
        DeleteRegistryKey,
        SetServiceStartType,
        SetReservedStorageState,
        MoveFile
    }
}
