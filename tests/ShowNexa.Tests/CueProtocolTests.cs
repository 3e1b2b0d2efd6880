/*
 * Checks the text CueProtocol builds for the console's Lua bridge and how it reads the bridge's
 * replies. Replies are colon-separated fields of UTF-8 bytes in hex, wrapped in OK or ERR and
 * closed by END. Identifiers that could break out of the quoted command are refused before any
 * text is built.
 */
using System.Text;
using MA2Workbench.Services;

namespace ShowNexa.Tests;

public class CueProtocolTests
{
    /// <summary>
    /// Encodes a string as upper-case hex of its UTF-8 bytes, the form the reply fields are given
    /// in.
    /// </summary>
    private static string Hex(string s) => Convert.ToHexString(Encoding.UTF8.GetBytes(s));

    [Fact]
    public void BuildsBridgeCommandsAndDecodesReplies()
    {
        // "3.50" is written as 3.5 in the cue reference, and Part 0 is added.
        var body = CueProtocol.ReadInfoBody("12", "3.50");
        Assert.Contains("'Sequence 12 Cue 3.5 Part 0'", body);
        var command = CueProtocol.BridgeCommand("WBCM_0123456789AB", "ABCDEF012345", body);
        Assert.StartsWith("Lua \"", command);
        Assert.Contains("gma.show.setvar('WBCM_0123456789AB','ABCDEF012345:'", command);
        // Each hex field between OK and END decodes on its own, so colons and Chinese text inside
        // a field survive.
        Assert.Equal(["77", "WBID:X1 说明"], CueProtocol.DecodeReply($"OK:{Hex("77")}:{Hex("WBID:X1 说明")}:END"));
        // An ERR reply becomes an exception whose message is the decoded code behind "MA2: ".
        var error = Assert.Throws<InvalidOperationException>(() => CueProtocol.DecodeReply($"ERR:{Hex("CUE_NOT_FOUND")}:END"));
        Assert.Equal("MA2: CUE_NOT_FOUND", error.Message);
        // A reply without END is treated as cut off.
        Assert.Throws<IOException>(() => CueProtocol.DecodeReply($"OK:{Hex("cut")}"));
        // "ZZ" is not hex, so the field cannot be decoded.
        Assert.Throws<IOException>(() => CueProtocol.DecodeReply("OK:ZZ:END"));
    }

    [Fact]
    public void RefusesIdentifiersThatCouldChangeACommand()
    {
        // A ")" inside the cue number could end the quoted reference early and add its own Part,
        // so it is refused.
        Assert.Throws<ArgumentException>(() => CueProtocol.Cue("1) Part 0"));
        Assert.Throws<ArgumentException>(() => CueProtocol.Executor("201"));
        Assert.Throws<ArgumentException>(() => CueProtocol.CueLabel("a\"b"));
        Assert.Throws<ArgumentException>(() => CueProtocol.BridgeCommand("WBCM_x", "ABCDEF012345", "return {}"));
        // A body too long for the command fails with InvalidOperationException, unlike the
        // malformed names above, which fail with ArgumentException.
        Assert.Throws<InvalidOperationException>(() => CueProtocol.BridgeCommand("WBCM_0123456789AB", "ABCDEF012345", new string('x', 1000)));
        // The leading zero of the executor page is dropped.
        Assert.Equal("5.194", CueProtocol.SelectedExecutor("05.194"));
    }
}
