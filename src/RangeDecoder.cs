using System.IO;

/// <summary>
/// Reads the range-coded bits of an LZMA stream. Range and Code are shared with BitModel, which
/// narrows the range for each bit it decodes.
/// </summary>
public class RangeDecoder
{
    /// <summary>
    /// The range is topped up with a new byte whenever it falls below 2^24.
    /// </summary>
    private const uint TopValue = 1u << 24;

    public uint Range;
    public uint Code;
    private Stream stream;

    /// <summary>
    /// Starts decoding from the stream: the first five bytes fill the code, and the first of them
    /// is shifted out.
    /// </summary>
    public void Init(Stream inStream)
    {
        stream = inStream;
        Code = 0;
        Range = uint.MaxValue;
        for (int i = 0; i < 5; i++)
            Code = (Code << 8) | ReadByte();
    }

    /// <summary>
    /// Lets go of the stream.
    /// </summary>
    public void ReleaseStream()
    {
        stream = null;
    }

    public void Normalize()
    {
        if (Range < TopValue)
        {
            Code = (Code << 8) | ReadByte();
            Range <<= 8;
        }
    }

    /// <summary>
    /// Reads count bits of equal probability, highest bit first.
    /// </summary>
    public uint DecodeDirectBits(int count)
    {
        uint result = 0;
        for (; count > 0; count--)
        {
            Range >>= 1;
            uint bit = 0;
            if (Code >= Range)
            {
                Code -= Range;
                bit = 1;
            }
            result = (result << 1) | bit;
            Normalize();
        }
        return result;
    }

    /// <summary>
    /// Past the end of the stream, ReadByte gives -1, which the cast turns into 0xFF.
    /// </summary>
    private uint ReadByte()
    {
        return (byte)stream.ReadByte();
    }
}
