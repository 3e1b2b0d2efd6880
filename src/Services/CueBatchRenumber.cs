/*
 * Builds and checks a batch renumbering plan for selected cues, then orders the plan so the
 * console can apply it one rename at a time. Preview validates the selection and the step, gives
 * the chosen cues consecutive numbers in their current numeric order, and rejects any number that
 * clashes with, or crosses over, an unselected cue. OrderForConsole takes those rows and sequences
 * the renames so that no rename targets a number still held by another pending row.
 */
using MA2Workbench.Models;

namespace MA2Workbench.Services;

/// <summary>批量 Cue 改号：只重命名，不改备注；先拒绝会覆盖未选中 Cue 的编号。</summary>
public static class CueBatchRenumber
{
    public static IReadOnlyList<CueRenumberRow> Preview(
        IReadOnlyList<CueCoreRecord> cues,
        IReadOnlyCollection<string> selectedIds,
        string startText,
        string stepText)
    {
        // Selection matching ignores case, so IDs that differ only in letter case count once.
        var selected = selectedIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // 批量改号面向 Cue 建立工作流，不能在只有一条 Cue 时假装完成一次连续编号。
        if (selected.Count < 2) throw new ArgumentException("请在 Cue 表中至少选中两条 Cue。");
        // Only digits and a decimal point are accepted, read with the invariant culture, so "0,1",
        // signs and exponents are rejected.
        if (!decimal.TryParse(
                stepText,
                System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture,
                out var step)
            || step <= 0m)
            throw new ArgumentException("步进必须是大于零的数字，例如 0.1。");
        // A step such as 0.0005 changes when rounded to three places and is refused.
        if (decimal.Round(step, 3) != step)
            throw new ArgumentException("步进最多支持三位小数。");

        var start = decimal.Parse(CueProtocol.Cue(startText), System.Globalization.CultureInfo.InvariantCulture);
        // Cues are sorted by numeric value, not text, so 10 comes after 9; chosen cues inherit
        // this order.
        var all = cues.OrderBy(x => decimal.Parse(CueProtocol.Cue(x.CueNumber), System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        if (all.Select(x => x.CueNumber).Distinct(StringComparer.OrdinalIgnoreCase).Count() != all.Length)
            throw new InvalidOperationException("当前 Cue 编号有重复，请先处理冲突。");
        var chosen = all.Where(x => selected.Contains(x.Wbid)).ToArray();
        // A count mismatch means at least one selected ID has no cue in this list.
        if (chosen.Length != selected.Count) throw new ArgumentException("选中的 Cue 不属于当前剧本或 Sequence。");
        // The nth chosen cue gets start + step × n; start 5 with step 0.5 over three cues gives 5,
        // 5.5, 6.
        var rows = chosen.Select((cue, index) => new CueRenumberRow(
            cue.Wbid,
            cue.CueNumber,
            CueProtocol.Cue((start + step * index).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)))).ToArray();
        // Duplicates are checked after the "0.###" formatting, because formatting can make
        // distinct values equal.
        if (rows.Select(x => x.NewNumber).Distinct(StringComparer.OrdinalIgnoreCase).Count() != rows.Length)
            throw new ArgumentException("新编号出现重复；请增大步进，最多支持三位小数。");

        var unselected = all.Where(x => !selected.Contains(x.Wbid)).ToArray();
        var used = unselected.Select(x => x.CueNumber).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            if (used.Contains(row.NewNumber))
                throw new ArgumentException($"Cue {row.NewNumber} 已被未选中的 Cue 使用。");
            var value = decimal.Parse(row.OldNumber, System.Globalization.CultureInfo.InvariantCulture);
            var destination = decimal.Parse(row.NewNumber, System.Globalization.CultureInfo.InvariantCulture);
            // 新编号只能挤进两个原始未选中 Cue 的中间。
            var lowerExclusive = unselected
                .Where(x => decimal.Parse(x.CueNumber, System.Globalization.CultureInfo.InvariantCulture) < value)
                .Select(x => decimal.Parse(x.CueNumber, System.Globalization.CultureInfo.InvariantCulture))
                .DefaultIfEmpty()
                .Max();
            var upperExclusive = unselected
                .Where(x => decimal.Parse(x.CueNumber, System.Globalization.CultureInfo.InvariantCulture) > value)
                .Select(x => decimal.Parse(x.CueNumber, System.Globalization.CultureInfo.InvariantCulture))
                .DefaultIfEmpty(decimal.MaxValue)
                .Min();
            // The new number must stay strictly between the unselected neighbours of the old
            // number; with unselected 3 and 7, old 4 may become 5 but not 7 or 8. With no lower
            // neighbour the bound is 0, so the number must be positive.
            if (destination <= lowerExclusive || destination >= upperExclusive)
            {
                var boundary = upperExclusive == decimal.MaxValue
                    ? "末尾"
                    : upperExclusive.ToString(System.Globalization.CultureInfo.InvariantCulture);
                throw new ArgumentException($"Cue {row.OldNumber} 的新编号 {row.NewNumber} 必须位于相邻未选中 Cue {lowerExclusive} 和 {boundary} 之间。");
            }
        }
        return rows;
    }

    public static IReadOnlyList<CueRenumberRow> OrderForConsole(IReadOnlyList<CueRenumberRow> rows)
    {
        // Rows whose number does not change need no console command and are dropped.
        var pending = rows.Where(x => x.OldNumber != x.NewNumber).ToList();
        var ordered = new List<CueRenumberRow>();
        while (pending.Count > 0)
        {
            // A row can go next only when no other pending row still holds its target number. For
            // 1→2 and 2→3, 2→3 goes first and then 1→2.
            var next = pending.FirstOrDefault(candidate => pending.All(other =>
                other.Wbid == candidate.Wbid || other.OldNumber != candidate.NewNumber));
            // A cycle such as 1→2 and 2→1 leaves no candidate, so it is refused instead of using a
            // temporary number.
            if (next is null)
                throw new InvalidOperationException("这些编号需要临时占位才能在控台改号；请分批调整。");
            ordered.Add(next);
            pending.Remove(next);
        }
        return ordered;
    }
}
