using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

/// <summary>
/// The fixtures in data/ were made by xz --format=lzma from Content(): default.lzma with default
/// properties, lc1lp2pb1.lzma with --lzma1=lc=1,lp=2,pb=1.
/// </summary>
public class LzmaDecoderTests
{
    private static readonly string[] phrases =
    {
        "the launcher is up to date", "downloading the application package", "unpacking Launcher.zip into the folder",
        "current version", "latest version", "removing the download folder", "starting launcher.exe", "the server answered",
    };

    private static byte[] Content()
    {
        var text = new StringBuilder();
        for (int i = 0; i < 300; i++)
            text.Append(i + ": " + phrases[(i * i + i / 3) % 8] + " (" + i * 37 % 101 + ")\n");
        return Encoding.ASCII.GetBytes(text.ToString());
    }

    /// <summary>
    /// Decodes a .lzma file: 5 property bytes, the size as 8 little-endian bytes, then the stream.
    /// </summary>
    private static byte[] Decode(byte[] file, long? size = null)
    {
        var input = new MemoryStream(file);
        var header = new byte[13];
        input.Read(header, 0, 13);
        var decoder = new LzmaDecoder();
        decoder.SetDecoderProperties(header.Take(5).ToArray());
        var output = new MemoryStream();
        decoder.Decode(input, output, size ?? BitConverter.ToInt64(header, 5));
        return output.ToArray();
    }

    private static byte[] Fixture(string name)
    {
        return File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name));
    }

    [Theory]
    [InlineData("default.lzma", false)]
    [InlineData("lc1lp2pb1.lzma", true)]
    public void DecodesWhatXzMadeByteForByte(string name, bool knownSize)
    {
        byte[] content = Content();
        // xz writes a size of -1, so the end marker stops the decoding unless the size is given.
        Assert.Equal(content, Decode(Fixture(name), knownSize ? content.Length : (long?)null));
    }

    [Fact]
    public void RejectsPropertiesItCannotUse()
    {
        var decoder = new LzmaDecoder();
        Assert.Throws<ArgumentException>(() => decoder.SetDecoderProperties(new byte[] { 93, 0, 0, 128 }));
        // 225 = 45 * 5 gives pb 5.
        Assert.Throws<ArgumentException>(() => decoder.SetDecoderProperties(new byte[] { 225, 0, 0, 128, 0 }));
    }

    [Fact]
    public void DamagedStreamThrowsInvalidDataException()
    {
        byte[] file = Fixture("default.lzma");
        for (int i = 400; i < 420; i++)
            file[i] ^= 0x5A;
        Assert.Throws<InvalidDataException>(() => Decode(file));
    }
}
