using MA2Workbench.Models;

namespace MA2Workbench.Services;

/// <summary>
/// 固定表头的 Excel 快照。Sheet 1 的表头和列宽不是配置项。
/// </summary>
public sealed record CueExcelSnapshot(
    string[] Headers,
    string[][] Rows,
    double[] Widths);
