namespace MA2Workbench.Services;

/// <summary>
/// MA2 Cue 响应一行的解析结果。
/// </summary>
public sealed record CueInfo(
    string Sequence,
    string Cue,
    string Handle,
    string Info,
    string Name = "",
    string SequenceName = "")
{
    /// <summary>
    /// One Info string can hold several Wbids. This is recomputed on every access from capture
    /// group 1 of WbidPattern.
    /// </summary>
    public string[] Wbids => CueProtocol.WbidPattern.Matches(Info)
        .Select(m => m.Groups[1].Value).ToArray();
}

/// <summary>
/// MA2 Current Cue 查询的结果。
/// </summary>
public sealed record CurrentCue(
    string SelectedExecutor,
    string Sequence,
    string Cue,
    string SequenceHandle)
{
    // Current Cue 未运行时，MA2 会返回 "NONE"。
    public bool IsOff => Cue.Equals("NONE", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Sequence Cue List 查询结果中的一项。
/// </summary>
/// <param name="Cue">MA2 的 Cue 编号。</param>
/// <param name="Handle">MA2 的 Cue 句柄。</param>
/// <param name="Name">MA2 的 Cue 名称。</param>
/// <param name="Wbid">Info 字段中的 Wbid 标识。</param>
public sealed record SequenceCueIndexItem(string Cue, string Handle, string Name, string Wbid);
