/*
 * Turns user input into grandMA2 Lua snippets and parses their replies. Validators such as
 * Sequence, Cue, Executor and CueLabel reduce input to canonical text before it is spliced into
 * Lua, and free text travels as hex that each snippet's u() decodes. Query bodies return a table
 * of tokens, while write bodies first recheck the cue handle and state captured by an earlier read
 * and only then call gma.cmd. BridgeCommand or BridgeWriteCommand wraps a body so that its reply
 * lands in a console variable, and DecodeReply turns that reply back into strings or an exception.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace MA2Workbench.Services;

/// <summary>Pure, delimiter-based protocol.</summary>
public static class CueProtocol
{
    /// <summary>
    /// Finds an id after WBID: anywhere in the text, without the brackets that MarkerPattern
    /// requires.
    /// </summary>
    public static readonly Regex WbidPattern = new(@"WBID:([A-Za-z0-9]+)", RegexOptions.Compiled);
    public static readonly Regex MarkerPattern = new(@"\[WBID:([A-Za-z0-9]+)\]", RegexOptions.Compiled);
    /// <summary>
    /// Matches ANSI CSI escapes (ESC [ followed by parameter, intermediate and final bytes); Clean
    /// also drops every carriage return.
    /// </summary>
    private static readonly Regex Ansi = new(@"\x1B\[[0-?]*[ -/]*[@-~]", RegexOptions.Compiled);
    public static string Clean(string text) => Ansi.Replace(text, "").Replace("\r", "");

    // Identifiers cross Windows -> Lua/MA2 command boundaries. Only plain confirmed integers
    // may be accepted; no fragments like "10 Cue 1) Part 0" can alter command semantics.
    public static string Sequence(string value) => PositiveInteger(value, "Sequence");
    /// <summary>
    /// Up to six integer digits and three decimals are accepted, and decimal formatting then
    /// normalizes the value. For example, "03.900" becomes "3.9", while "0" and "3." are rejected.
    /// </summary>
    public static string Cue(string value)
    {
        value = value.Trim();
        if (!Regex.IsMatch(value, @"^[0-9]{1,6}(\.[0-9]{1,3})?$") ||
            !decimal.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var parsed) ||
            parsed <= 0) throw new ArgumentException("Cue 请填写正数，最多三位小数，例如 3.9。");
        return parsed.ToString("0.###", CultureInfo.InvariantCulture);
    }
    /// <summary>Executor always includes its page in UI/storage/echo: 10.207. Never coerce to page 1.</summary>
    public static string Executor(string value)
    {
        // Exactly one dot is required and each side goes through PositiveInteger. So "010.207"
        // becomes "10.207", while "207" and "1.2.3" throw.
        var parts = value.Trim().Split('.');
        if (parts.Length != 2) throw new ArgumentException("Executor 请填写 页.执行器，例如 10.207；不能留空。");
        return PositiveInteger(parts[0], "Page") + "." + PositiveInteger(parts[1], "Executor");
    }
    /// <summary>Control console may report non-padded SELECTEDEXEC (for example 5.194 for page 05).</summary>
    public static string SelectedExecutor(string value)
    {
        // Two or three parts are allowed. The last part is checked as Executor, the rest as Page,
        // and leading zeros are dropped, so "05.194" becomes "5.194".
        var parts = value.Trim().Split('.');
        if (parts.Length is < 2 or > 3) throw new ArgumentException("控台当前没有可用的执行器选择。");
        return string.Join('.', parts.Select((part, index) =>
            PositiveInteger(part, index == parts.Length - 1 ? "Executor" : "Page")));
    }
    public static string CueLabel(string value)
    {
        value = value.Trim();
        // Quotes and control characters, CR and LF among them, are refused, and the label is
        // capped at 64 UTF-8 bytes. Twenty-one three-byte CJK characters (63 bytes) pass, while 22
        // (66 bytes) fail. An empty label passes.
        if (value.Any(c => c is '"' or '\r' or '\n' || char.IsControl(c)) ||
            Encoding.UTF8.GetByteCount(value) > 64)
            throw new ArgumentException("Cue 名称不能包含双引号、换行或控制字符，UTF-8 长度不能超过 64 字节。");
        return value;
    }
    private static string PositiveInteger(string text, string label)
    {
        // The regex allows 1 to 6 digits after trimming, so the parse cannot overflow and signs or
        // inner spaces are refused. "000" parses to 0 and is rejected.
        if (!Regex.IsMatch(text.Trim(), @"^[0-9]{1,6}$") ||
            !int.TryParse(text, out var value) || value <= 0)
            throw new ArgumentException(label + " 请填写正整数。");
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <returns>tokens: handle,info,name,sequenceName.</returns>
    public static string ReadInfoBody(string sequence, string cue) =>
        $"local h=gma.show.getobj.handle('Sequence {Sequence(sequence)} Cue {Cue(cue)} Part 0'); " +
        "if not h then error('CUE_NOT_FOUND') end; local v=gma.show.property.get(h,'info'); " +
        "if v==nil then error('INFO_PROPERTY_UNAVAILABLE') end;" +
        "local n=gma.show.property.get(h,'name');local s=gma.show.getobj.handle('Sequence " +
        Sequence(sequence) + "');local z=gma.show.property.get(s,'name');" +
        "return {tostring(h),tostring(v),n and tostring(n) or '',z and tostring(z)or''}";

    /// <returns>tokens: selectedExecutor,sequence,cue,sequenceHandle</returns>
    public static string CurrentBody(string sequence, string executor)
    {
        sequence = Sequence(sequence);
        executor = Executor(executor);
        // Fails unless SELECTEDEXEC resolves to the same object as the given executor and that
        // executor's sequence is the requested one. When the executor's Cue lookup yields a cue,
        // its parent is taken as the sequence. Mismatch errors append the console's value.
        return "local o=gma.show.getobj;local h=o.handle;local v=gma.show.getvar;" +
            $"local s=tostring(v('SELECTEDEXEC'));local e=h('Executor {executor}');" +
            "if not e then error('EXECUTOR_NOT_FOUND')end;" +
            "if h('Executor '..s)~=e then error('SELECTED_EXECUTOR_MISMATCH:'..s)end;" +
            $"local q=h('Executor {executor} Cue');if q and o.class(q)=='CMD_CUE' then q=o.parent(q)end;" +
            "if not q or o.class(q)~='CMD_SEQUENCE' then error('SEQUENCE_UNRESOLVED')end;" +
            $"if q~=h('Sequence {sequence}')then error('SEQUENCE_MISMATCH:'..tostring(o.number(q)))end;" +
            "local c=v('SELECTEDEXECCUE');if c==nil then error('CURRENT_CUE_UNAVAILABLE')end;" +
            "return{s,tostring(o.number(q)),tostring(c),tostring(q)}";
    }
    /// <returns>tokens: selectedExecutor,sequence,cue,sequenceHandle. NONE if executor has no sequence.</returns>
    public static string SelectedBody() =>
        "local o=gma.show.getobj;local v=gma.show.getvar;local s=tostring(v('SELECTEDEXEC'));" +
        "local e=o.handle('Executor '..s);if not e then return{s,'NONE','NONE',''}end;" +
        "local q=o.handle('Executor '..s..' Cue');if q and o.class(q)=='CMD_CUE' then q=o.parent(q)end;" +
        "if not q then return{s,'NONE','NONE',''}end;" +
        "if not q or o.class(q)~='CMD_SEQUENCE' then error('SEQUENCE_UNRESOLVED')end;" +
        "local c=v('SELECTEDEXECCUE');if c==nil then error('CURRENT_CUE_UNAVAILABLE')end;" +
        "return{s,tostring(o.number(q)),tostring(c),tostring(q)}";

    /// <returns>EMPTY, or one occupied executor's unique Sequence number.</returns>
    public static string ExecutorSequenceBody(string executor) =>
        $"local o=gma.show.getobj;local e=o.handle('Executor {Executor(executor)}');" +
        "if not e then return{'EMPTY'}end;" +
        $"local q=o.handle('Executor {Executor(executor)} Cue');if q and o.class(q)=='CMD_CUE'then q=o.parent(q)end;" +
        "if not q or o.class(q)~='CMD_SEQUENCE'then error('EXECUTOR_OCCUPIED')end;" +
        "return{tostring(o.number(q))}";

    public static string CreateExecutorCueBody(string executor, string cue, string label)
    {
        executor = Executor(executor);
        cue = Cue(cue);
        // The label reaches Lua only as hex digits, and u() turns each pair back into a byte. The
        // quote around the name is written as string.char(34) because the bridge wraps the whole
        // snippet in Lua "...".
        var labelHex = Convert.ToHexString(Encoding.UTF8.GetBytes(CueLabel(label)));
        return "local function u(s)return(s:gsub('..',function(c)return string.char(tonumber(c,16))end))end;" +
            $"if gma.show.getobj.handle('Executor {executor}')then error('EXECUTOR_OCCUPIED')end;" +
            $"local n=u('{labelHex}');" +
            $"gma.cmd('Store Cue {cue} Executor {executor} '..string.char(34)..n..string.char(34)..' /merge /noconfirm')";
    }

    /// <returns>tokens: selectedExecutor,sequence,cue,sequenceHandle.</returns>
    public static string PublishSelectedBody(string executor) =>
        "local o=gma.show.getobj;local v=gma.show.getvar;local s=tostring(v('SELECTEDEXEC'));" +
        $"local e=o.handle('Executor '..s);if not e or e~=o.handle('Executor {Executor(executor)}')then error('SELECTED_EXECUTOR_MISMATCH')end;" +
        "local q=o.handle('Executor '..s..' Cue');if q and o.class(q)=='CMD_CUE'then q=o.parent(q)end;" +
        "if not q or o.class(q)~='CMD_SEQUENCE'then error('SEQUENCE_UNRESOLVED')end;" +
        "return{s,tostring(o.number(q)),tostring(v('SELECTEDEXECCUE')or'NONE'),tostring(q)}";
    /// <returns>tokens: max,cue,cue... An empty cue sequence returns only max=0.</returns>
    public static string SequenceOrderBody(string sequence, int offset, int limit)
    {
        sequence = Sequence(sequence);
        // Offset is zero-based and limit runs from 1 to 50. With offset 50 and limit 50, children
        // 50 to min(n-1, 99) are visited. An offset past the end returns only the count.
        if (offset < 0 || limit is < 1 or > 50) throw new ArgumentOutOfRangeException(nameof(offset));
        // The first token is o.amount of the sequence, which is used for paging. Non-CMD_CUE
        // children are skipped, so a page can hold fewer cues than limit.
        return $"local o=gma.show.getobj;local h=o.handle('Sequence {sequence}');" +
            "if not h then error('SEQUENCE_NOT_FOUND')end;local n=o.amount(h);" +
            $"local r={{tostring(n)}};" +
            $"for i={offset},math.min(n-1,{offset + limit - 1})do local c=o.child(h,i);" +
            "if c and o.class(c)=='CMD_CUE'then r[#r+1]=tostring(o.number(c))end end;return r";
    }

    /// <returns>tokens: max,cue,markerId. markerId is empty unless Cue Part 0 has exactly one marker.</returns>
    public static string SequenceIndexBody(string sequence, int offset, int limit)
    {
        sequence = Sequence(sequence);
        if (offset < 0 || limit is < 1 or > 50) throw new ArgumentOutOfRangeException(nameof(offset));
        // Each cue adds two tokens: its number, then the id from its Part 0 info. The id is filled
        // only when exactly one [WBID:...] marker is found, so zero or several markers give an
        // empty token.
        return $"local o=gma.show.getobj;local h=o.handle('Sequence {sequence}');" +
            "if not h then error('SEQUENCE_NOT_FOUND')end;local n=o.amount(h);" +
            $"local r={{tostring(n)}};" +
            $"for i={offset},math.min(n-1,{offset + limit - 1})do local c=o.child(h,i);" +
            "if c and o.class(c)=='CMD_CUE'then local q=tostring(o.number(c));" +
            $"local p=o.handle('Sequence {sequence} Cue '..q..' Part 0');" +
            "local v=p and gma.show.property.get(p,'info')or'';local id=nil;local k=0;" +
            "for x in string.gmatch(v,'%[WBID:([%w]+)%]')do id=x;k=k+1 end;" +
            "r[#r+1]=q;r[#r+1]=k==1 and id or'' end end;return r";
    }

    /// <returns>tokens: END, or next,handle,info,name. END means this is the last Cue.</returns>
    public static string NextInfoBody(string sequence, string currentCue)
    {
        sequence = Sequence(sequence);
        currentCue = Cue(currentCue);
        // Walks all children in order and sets f at the cue numerically equal to currentCue, then
        // returns the next cue. With cues 1, 2 and 3.5 and current 2, it returns 3.5. With current
        // 3.5 it returns END, and a current that is missing raises an error.
        return "local o=gma.show.getobj;local h=o.handle('Sequence " + sequence + "');if not h then error('SEQUENCE_NOT_FOUND')end;" +
            "local n=o.amount(h);local f=false;for i=0,n-1 do local c=o.child(h,i);" +
            "if c and o.class(c)=='CMD_CUE'then local q=tostring(o.number(c));" +
            "if f then local p=o.handle('Sequence " + sequence + " Cue '..q..' Part 0');" +
            "if not p then error('NEXT_CUE_NOT_FOUND')end;" +
            "local v=gma.show.property.get(p,'info');local a=gma.show.property.get(p,'name');" +
            "return{q,tostring(p),v and tostring(v)or'',a and tostring(a)or''}" +
            "elseif tonumber(q)==" + currentCue + " then f=true end end end;" +
            "if not f then error('CURRENT_CUE_NOT_FOUND')end;return{'END'}";
    }

    /// <summary>Refuses if the user changed selection between Current cue read and the write.</summary>
    public static string SelectionGuard(CurrentCue current)
    {
        // The value is spliced verbatim into a Lua string literal, so only digits and one or two
        // dots are allowed. The cue is compared with tonumber, so 3.90 matches 3.9. The method
        // returns a fragment ending in ';'.
        if (!Regex.IsMatch(current.SelectedExecutor, @"\A[0-9]{1,6}(\.[0-9]{1,6}){1,2}\z"))
            throw new InvalidOperationException("控台选中执行器格式无法核验，未写入。");
        return "local v=gma.show.getvar;if tostring(v('SELECTEDEXEC'))~='" +
            current.SelectedExecutor + "' or tonumber(v('SELECTEDEXECCUE'))~=" +
            Cue(current.Cue) + " then error('SELECTION_CHANGED')end;";
    }

    public static string CreateCueBody(string sequence, string cue, string label)
    {
        sequence = Sequence(sequence);
        cue = Cue(cue);
        label = CueLabel(label);
        var labelHex = Convert.ToHexString(Encoding.UTF8.GetBytes(label));
        var target = $"Sequence {sequence} Cue {cue}";
        // Refuses with TARGET_EXISTS if the cue is taken. An empty label decodes to '' and Store
        // is then sent without a name token.
        return "local function u(s)return(s:gsub('..',function(c)return string.char(tonumber(c,16))end))end;" +
            $"local a='{target}';if gma.show.getobj.handle(a)then error('TARGET_EXISTS')end;" +
            $"local n=u('{labelHex}');" +
            "gma.cmd('Store '..a..(n~=''and(' '..string.char(34)..n..string.char(34))or'')..' /merge /noconfirm')";
    }

    public static string MoveCueBody(CueInfo before, string targetCue)
    {
        targetCue = Cue(targetCue);
        // The recorded handle is spliced into the Lua as text, so it must be digits with an
        // optional decimal part. If the cue's live Part 0 handle differs, the move fails with
        // CUE_CHANGED.
        if (!Regex.IsMatch(before.Handle, @"\A[0-9]+(?:\.[0-9]+)?\z"))
            throw new InvalidOperationException("无法核验 Cue 对象身份，未移动。");
        var source = $"Sequence {Sequence(before.Sequence)} Cue {Cue(before.Cue)}";
        var target = $"Sequence {Sequence(before.Sequence)} Cue {targetCue}";
        return $"local o=gma.show.getobj;local s=o.handle('{source} Part 0');" +
            $"if not s or tostring(s)~='{before.Handle}'then error('CUE_CHANGED')end;" +
            $"if o.handle('{target}')then error('TARGET_EXISTS')end;" +
            $"gma.cmd('Move {source} At {target} /noconfirm')";
    }

    public static string RenameCueBody(CueInfo before, string label)
    {
        label = CueLabel(label);
        // Same identity check as MoveCueBody: Label runs only if Part 0 still has the recorded
        // handle.
        if (!Regex.IsMatch(before.Handle, @"\A[0-9]+(?:\.[0-9]+)?\z"))
            throw new InvalidOperationException("无法核验 Cue 对象身份，未改名。");
        var cue = $"Sequence {Sequence(before.Sequence)} Cue {Cue(before.Cue)}";
        var labelHex = Convert.ToHexString(Encoding.UTF8.GetBytes(label));
        return "local function u(s)return(s:gsub('..',function(c)return string.char(tonumber(c,16))end))end;" +
            $"local o=gma.show.getobj;local h=o.handle('{cue} Part 0');" +
            $"if not h or tostring(h)~='{before.Handle}'then error('CUE_CHANGED')end;" +
            $"local n=u('{labelHex}');gma.cmd('Label {cue} '..string.char(34)..n..string.char(34))";
    }

    public static string DeleteCueBody(CueInfo before)
    {
        // Delete runs only if Part 0 still has the handle seen at read time.
        if (!Regex.IsMatch(before.Handle, @"\A[0-9]+(?:\.[0-9]+)?\z"))
            throw new InvalidOperationException("无法核验 Cue 对象身份，未删除。");
        var cue = $"Sequence {Sequence(before.Sequence)} Cue {Cue(before.Cue)}";
        return $"local o=gma.show.getobj;local h=o.handle('{cue} Part 0');" +
            $"if not h or tostring(h)~='{before.Handle}'then error('CUE_CHANGED')end;" +
            $"gma.cmd('Delete {cue} /noconfirm')";
    }

    /// <summary>Appends the test marker to existing info with a leading space.</summary>
    public static string MergeTestInfo(string original)
    {
        // Only ASCII letters, digits, space and the listed punctuation are allowed, so brackets
        // from an existing marker also cause a refusal.
        if (!Regex.IsMatch(original, @"\A[A-Za-z0-9 .,!?_():-]*\z"))
            throw new InvalidOperationException("原备注包含尚未验证的字符（如中文、引号或换行）。为保护原文，本次不写入；读取和监听不受影响。");
        return original.Length == 0 ? "[WBID:TEST001]" : original + " [WBID:TEST001]";
    }

    public static string VisibleInfo(string info)
    {
        // Removes every marker, trims, then strips one outer pair of quotes. So a quoted Fog
        // followed by [WBID:A1] gives Fog. A lone quote character is kept.
        var value = MarkerPattern.Replace(info, "").Trim();
        return value.Length >= 2 && value[0] == '"' && value[^1] == '"'
            ? value[1..^1].Trim() : value;
    }

    public static string MergeVisibleInfo(string visibleInfo, string id)
    {
        if (!Regex.IsMatch(id, @"\A[A-Za-z0-9]{1,64}\z"))
            throw new InvalidOperationException("WBID 格式无效，未写入。");
        if (visibleInfo.Any(c => c is '"' or '\r' or '\n' || char.IsControl(c)))
            throw new InvalidOperationException("INFO 暂不支持内部双引号或换行；请删除这些字符后重试，草稿仍保留。");
        // Whitespace-only text gives just the marker. Otherwise the text is trimmed and joined
        // with one space, so " Fog " with id A1 gives "Fog [WBID:A1]".
        return string.IsNullOrWhiteSpace(visibleInfo)
            ? "[WBID:" + id + "]" : visibleInfo.Trim() + " [WBID:" + id + "]";
    }

    public static string AppendWbid(string originalInfo, string id)
    {
        if (!Regex.IsMatch(id, @"\A[A-Za-z0-9]{1,64}\z"))
            throw new InvalidOperationException("WBID 格式无效，未写入。");
        var marker = "[WBID:" + id + "]";
        // MA2 CLI exposes info as a quoted command token. Normalize that display wrapper.
        var display = originalInfo.Length >= 2 && originalInfo[0] == '"' &&
            originalInfo[^1] == '"' && !originalInfo[1..^1].Contains('"') ? originalInfo[1..^1] : originalInfo;
        // A space is added unless the text already ends in whitespace, so "Fog " with A1 gives
        // "Fog [WBID:A1]". A wrapped value with an inner quote keeps its quotes.
        return display.Length == 0 ? marker : display + (char.IsWhiteSpace(display[^1]) ? "" : " ") + marker;
    }

    public static string WriteInfoBody(CueInfo before)
    {
        var merged = MergeTestInfo(before.Info);
        return GuardedInfoWriteBody(before, merged);
    }

    public static string GuardedInfoWriteBody(CueInfo before, string target)
    {
        // The target sits between char(34) quotes in the Info command, so an inner quote or line
        // break would end that token.
        if (target.Any(c => c is '"' or '\r' or '\n' || char.IsControl(c)))
            throw new InvalidOperationException("INFO 暂不支持内部双引号或换行；未发送命令。");
        if (!Regex.IsMatch(before.Handle, @"\A[0-9]+(?:\.[0-9]+)?\z"))
            throw new InvalidOperationException("无法核验 Cue 对象身份，未写入备注。");
        var cue = $"Sequence {Sequence(before.Sequence)} Cue {Cue(before.Cue)} Part 0";
        // Old and new info both travel as hex. The Lua confirms the handle, then compares the live
        // info byte for byte with the old text, so a console edit since the read raises
        // INFO_CHANGED.
        var oldHex = Convert.ToHexString(Encoding.UTF8.GetBytes(before.Info));
        var targetHex = Convert.ToHexString(Encoding.UTF8.GetBytes(target));
        return "local function u(s)return(s:gsub('..',function(c)return string.char(tonumber(c,16))end))end;" +
            $"local b=u('{oldHex}');local t=u('{targetHex}');local a='{cue}';local h=gma.show.getobj.handle(a);" +
            $"if not h or tostring(h)~='{before.Handle}' then error('CUE_CHANGED')end;" +
            "if gma.show.property.get(h,'info')~=b then error('INFO_CHANGED')end;" +
            "gma.cmd('Info '..a..' '..string.char(34)..t..string.char(34))";
    }

    /// <summary>Completion handshake: the variable distinguishes channels, the nonce
    /// rejects stale output, and the terminal token prevents consuming a truncated reply.</summary>
    public static string BridgeCommand(string variable, string nonce, string body, int maxBytes = 1000)
    {
        // Both values are spliced into Lua string literals, so only the fixed shapes with
        // uppercase hex are accepted.
        if (!Regex.IsMatch(variable, @"^WBCM_[A-F0-9]{12}$") || !Regex.IsMatch(nonce, @"^[A-F0-9]{12}$"))
            throw new ArgumentException("Invalid bridge token.");
        // x() turns every byte into two uppercase hex digits, so the reply holds only hex and
        // colons. On success, pcall makes each returned table element one field; on failure, the
        // error text becomes the single field.
        var command = "Lua \"local function x(s)return(tostring(s):gsub('.',function(c)return string.format('%02X',c:byte())end))end;" +
            $"local ok,r=pcall(function() {body} end);" +
            "local a={};if ok then for i,v in ipairs(r)do a[i]=x(v)end else a[1]=x(r)end;" +
            $"gma.show.setvar('{variable}','{nonce}:'..(ok and 'OK' or 'ERR')..':'..table.concat(a,':')..':END')\"";
        // The 1000-byte default applies to the whole assembled command, and hex-encoded text
        // counts at twice its byte length.
        if (Encoding.UTF8.GetByteCount(command) > maxBytes)
            throw new InvalidOperationException("查询命令过长，未发送到 MA2。请保留日志联系开发者。");
        return command;
    }

    public static string BridgeWriteCommand(string variable, string nonce, string body, int maxBytes = 1000)
    {
        if (!Regex.IsMatch(variable, @"^WBCM_[A-F0-9]{12}$") || !Regex.IsMatch(nonce, @"^[A-F0-9]{12}$"))
            throw new ArgumentException("Invalid bridge token.");
        // Success is reported as a fixed hex token after OK. A failure carries the hex-encoded
        // error text.
        var command = "Lua \"local function x(s)return(tostring(s):gsub('.',function(c)return string.format('%02X',c:byte())end))end;" +
            $"local o,e=pcall(function() {body} end);" +
            $"gma.show.setvar('{variable}','{nonce}:'..(o and 'OK:57524954455F53454E54' or 'ERR:'..x(e))..':END')\"";
        if (Encoding.UTF8.GetByteCount(command) > maxBytes)
            throw new InvalidOperationException("INFO 内容过长，超过 MA2 单条安全写入长度；草稿已保留。");
        return command;
    }

    public static string[] DecodeReply(string reply)
    {
        var parts = reply.Split(':');
        // The status must come first, as in OK:41:END, so a nonce still at the front fails the
        // status check. Fewer than three fields or a missing final END counts as incomplete.
        if (parts.Length < 3 || parts[^1] != "END") throw new IOException("MA2 返回不完整，未采用这次数据。");
        string[] payload;
        try
        {
            var strictUtf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);
            // Every middle field is decoded before the status is checked, so a corrupt ERR reply
            // also ends as an IOException. OK:41:END yields ["A"].
            payload = parts[1..^1].Select(s => strictUtf8.GetString(Convert.FromHexString(s))).ToArray();
        }
        catch (Exception ex) when (ex is FormatException or DecoderFallbackException)
        {
            throw new IOException("MA2 返回内容损坏，未采用这次数据。", ex);
        }
        // For bridge replies, this is the single Lua error text, such as CUE_CHANGED.
        if (parts[0] == "ERR") throw new InvalidOperationException("MA2: " + string.Join(" ", payload));
        if (parts[0] != "OK") throw new IOException("无法识别 MA2 返回状态。");
        return payload;
    }
}
