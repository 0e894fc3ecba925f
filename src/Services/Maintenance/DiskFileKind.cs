/*
 * Five categories a disk file can be sorted into, with System first.
 */
namespace SydaFen.Services.Maintenance
{
    public enum DiskFileKind
    {
        System,
        Applications,
        Personal,
        Temporary,
        Other
    }
}
