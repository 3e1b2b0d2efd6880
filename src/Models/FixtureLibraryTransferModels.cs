/*
 * Immutable records that carry fixture library transfer data: an import outcome, a timestamped log
 * line, prepared file bytes with their XML version, and progress and totals for a batch conversion
 * of a USB library.
 */
using System;
using System.Collections.Generic;

namespace MA2Workbench.Models;

public sealed record FixtureLibraryImportResult(
    int FixtureTypeNumber,
    string RemoteFileName,
    string FixtureLongName,
    string Transport);

public sealed record FixtureLibraryLogEntry(DateTime Time, string Message)
{
    /// <summary>
    /// Formats the time on a 24-hour clock with no date, so 2:05:09 PM shows as 14:05:09.
    /// </summary>
    public string TimeText => Time.ToString("HH:mm:ss");
}

public sealed record PreparedFixtureFile(byte[] Content, string XmlVersion, bool VersionAdjusted);

public sealed record UsbLibraryConversionProgress(
    int Processed,
    int Total,
    int Converted,
    int Compatible,
    int Failed,
    string CurrentFile,
    string Message,
    bool IsEnumerating = false);

public sealed record UsbLibraryConversionResult(
    int Total,
    int Converted,
    int Compatible,
    int Failed,
    string BackupDirectory,
    IReadOnlyList<string> Failures);
