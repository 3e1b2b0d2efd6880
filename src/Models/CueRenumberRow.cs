namespace MA2Workbench.Models;

/// <summary>批量改号的一行：WBID、原编号、新编号。</summary>
public sealed record CueRenumberRow(string Wbid, string OldNumber, string NewNumber);
