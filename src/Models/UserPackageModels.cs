/*
 * Selects whether a user package export covers the full show or only user configuration.
 */
namespace MA2Workbench.Models;

public enum UserPackageExportMode
{
    FullShow,
    UserConfiguration
}
