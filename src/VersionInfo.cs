/*
 * Holds fixed version text as compile-time constants: a bare version number, a display label and a
 * revision notice.
 */
namespace AddressFiltering { internal static class VersionInfo {
    public const string VersionNumber = "1.00.00";
    public const string VersionLabel = "Official v1.00.00";
    public const string RevisionNotice = "Online-only reader; page refresh revision 2026-11-15";
} }
