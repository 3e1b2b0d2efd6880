// PNG pictures of the AI service stand-in (see Program.cs): drawn from hashes of the prompt and the references.
using System.IO.Compression;

namespace AiServiceStandIn;

internal static class Png
{
    /// <summary>A width × height RGB PNG in the colour of <paramref name="colour"/>'s first three bytes, with one band per
    /// entry of <paramref name="bands"/> (in its colour likewise) across the bottom quarter.</summary>
    public static byte[] Draw(int width, int height, byte[] colour, IReadOnlyList<byte[]> bands)
    {
        var stride = width * 3 + 1;
        var band = bands.Count == 0 ? 0 : height / 4 / bands.Count;
        var top = height - band * bands.Count;
        var pixels = new byte[height * stride];
        for (var y = 0; y < height; y++)
        {
            var c = y < top || band == 0 ? colour : bands[(y - top) / band];
            for (var x = 0; x < width; x++) { pixels[y * stride + 1 + x * 3] = c[0]; pixels[y * stride + 2 + x * 3] = c[1]; pixels[y * stride + 3 + x * 3] = c[2]; }
        }
        using var output = new MemoryStream();
        output.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; header[9] = 2; // 8 bits, RGB
        Chunk(output, "IHDR", header);
        using (var data = new MemoryStream())
        {
            using (var zlib = new ZLibStream(data, CompressionLevel.Fastest, true)) zlib.Write(pixels);
            Chunk(output, "IDAT", data.ToArray());
        }
        Chunk(output, "IEND", []);
        return output.ToArray();
    }

    private static void Chunk(Stream output, string type, byte[] data)
    {
        var length = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var crc = 0xFFFFFFFFu;
        foreach (var b in body) { crc ^= b; for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1; }
        var check = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(check, ~crc);
        output.Write(length); output.Write(body); output.Write(check);
    }
}
