/*
 * Kinds of elevated operation, covering registry, service, storage, file and cleanup changes;
 * explicit values keep each number fixed if members are reordered.
 */
using SydaFen.Services;
using SydaFen.Services.Maintenance;

namespace SydaFen.Services.Elevated
{
    public enum ElevatedActionType
    {
        SetRegistryValue = 0,
        RenameRegistryKey = 1,
        DeleteRegistryKey = 2,
        SetServiceStartType = 3,
        SetReservedStorageState = 4,
        MoveFile = 5,
        SystemCleanup = 6
    }
}
