/*
 * Immutable records for moving a user package: what an export produced and missed, which show data
 * categories an import should bring in and whether to log in afterwards, and what the import
 * restored, backed up and ran.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MA2Workbench.Models;

public sealed record UserPackageExportResult(
    string PackagePath,
    IReadOnlyList<string> DownloadedFiles,
    IReadOnlyList<string> MissingFiles);

/// <summary>
/// Positional record: callers pass all fourteen values in this order, so adding a flag changes
/// every constructor call.
/// </summary>
public sealed record UserPackageImportOptions(
    bool Presets,
    bool Groups,
    bool Sequences,
    bool Pages,
    bool ViewsAndLayouts,
    bool Effects,
    bool Macros,
    bool Patch,
    bool Users,
    bool OtherPools,
    bool FullShowBackup,
    bool LoginAfterImport,
    string LoginUsername,
    string LoginPassword);

public sealed record UserPackageImportResult(
    string PackagePath,
    string TargetVersion,
    string BackupFolder,
    string RestoredShowPath,
    IReadOnlyList<string> ImportedFiles,
    IReadOnlyList<string> MissingFiles,
    IReadOnlyList<string> Commands);
