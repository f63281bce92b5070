/*
 * Fixed drive letter, root and share path that the mapping code's native calls are limited to.
 */
namespace NetworkDriveMapper.Mapping
{
    internal static class MappingTarget
    {
        internal const string DriveLetter = "Y:";
        internal const string DriveRoot = @"Y:\";
        internal const string RemoteUnc = @"\\DravaviaSql\DravaviaSQL";
    }
}
