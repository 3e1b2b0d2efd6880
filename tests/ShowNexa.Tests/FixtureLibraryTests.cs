/*
 * Loads a grandMA2 fixture type into FixtureLibraryService, first as plain XML and then as the
 * gzip-packed .xmlp form, and compares the info read from each. Files that are not fixture types
 * return null, add nothing to Files and leave one log entry naming the file.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using MA2Workbench.Services;

namespace ShowNexa.Tests;

public class FixtureLibraryTests
{
    /// <summary>
    /// One Dimmer module with three channels and one Color module with three, used by four
    /// instances patched at 1, 4, 7 and 10.
    /// </summary>
    private const string FixtureType = """
        <?xml version="1.0" encoding="utf-8"?>
        <MA xmlns="http://schemas.malighting.de/grandma2/xml/MA" major_vers="3" minor_vers="9" stream_vers="60">
          <FixtureType name="LED Bar 3x RGB" mode="Mode 2">
            <short_name>Bar3</short_name>
            <manufacturer>Generic</manufacturer>
            <short_manufacturer>GEN</short_manufacturer>
            <Modules>
              <Module index="0" class="Dimmer"><ChannelType attribute="DIM" coarse="1" fine="2" /><ChannelType attribute="SHUTTER" coarse="3" /></Module>
              <Module index="1" class="Color"><ChannelType attribute="COLORRGB1" coarse="1" /><ChannelType attribute="COLORRGB2" coarse="2" /><ChannelType attribute="COLORRGB3" coarse="3" /></Module>
            </Modules>
            <Instances>
              <Instance index="0" module_index="0" patch="1" />
              <Instance index="1" module_index="1" patch="4" />
              <Instance index="2" module_index="1" patch="7" />
              <Instance index="3" module_index="1" patch="10" />
            </Instances>
          </FixtureType>
        </MA>
        """;

    [Fact]
    public void DroppedFixtureTypeIsReadIntoItsInfo()
    {
        using var temp = new TempFolder();
        var path = temp.PathOf("generic@led_bar@mode_2.xml");
        File.WriteAllText(path, FixtureType);
        var library = new FixtureLibraryService();

        var info = library.LoadFile(path)!;

        Assert.Equal(("LED Bar 3x RGB", "Bar3", "Generic", "GEN", "Mode 2"), (info.LongName, info.ShortName, info.Manufacturer, info.ShortManufacturer, info.Mode));
        // The footprint of 12 matches the patches: the last instance starts at 10, and its Color
        // module covers three channels, 10 to 12.
        Assert.Equal((12, 4), (info.DmxFootprint, info.Instances));
        // The XML version is major, minor and stream version joined with dots.
        Assert.Equal(("XML", "3.9.60"), (info.FileType, info.XmlVersion));
        var bytes = File.ReadAllBytes(path);
        // The size and the lower-case hex SHA-256 are taken from the bytes on disk.
        Assert.Equal((bytes.LongLength, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()), (info.FileSize, info.Sha256));
        // The very object returned is the one kept in Files.
        Assert.Same(info, Assert.Single(library.Files));
        Assert.Null(library.LoadFile(temp.PathOf("missing.xml")));
        // A missing file returns null and leaves Files as it was.
        Assert.Single(library.Files);

        // grandMA2 自带库的 .xmlp：gzip（"MA DATA" 二进制头 + BOM + 同样的 XML）
        var packedPath = temp.PathOf("generic@led_bar@mode_2.xmlp");
        using (var gzip = new GZipStream(File.Create(packedPath), CompressionLevel.Optimal))
            gzip.Write([.. "MA DATA"u8, 0, 2, 0, 0, 0x1C, 0, 0, 0, .. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(FixtureType.Trim())]);
        var packed = library.LoadFile(packedPath)!;
        var stored = File.ReadAllBytes(packedPath);
        // Apart from the fields that describe the file itself, the packed file must give the same
        // info as the plain XML, so the header and BOM are passed over before parsing; size and
        // hash are those of the compressed file.
        Assert.Equal(info with { FilePath = packed.FilePath, FileName = packed.FileName, FileType = "XMLP", FileSize = stored.LongLength, Sha256 = Convert.ToHexString(SHA256.HashData(stored)).ToLowerInvariant() }, packed);
    }

    /// <summary>
    /// An MA root without a FixtureType, a FixtureType without the MA root, and text that is not
    /// XML.
    /// </summary>
    [Theory]
    [InlineData("""<MA major_vers="3" minor_vers="9"><Macro name="Reset" /></MA>""")]
    [InlineData("""<FixtureType name="Spot" mode="Standard" />""")]
    [InlineData("not xml at all")]
    public void FileThatIsNotAFixtureTypeIsRefusedWithTheReason(string content)
    {
        using var temp = new TempFolder();
        var path = temp.PathOf("other.xml");
        File.WriteAllText(path, content);
        var library = new FixtureLibraryService();

        Assert.Null(library.LoadFile(path));

        Assert.Empty(library.Files);
        // The one log message starts with the file name, so the reason can be shown beside it.
        Assert.StartsWith("无法读取 other.xml：", Assert.Single(library.Log).Message);
    }
}
