/*
 * Keeps decoded output in a circular buffer and writes it to a stream in chunks. The field pos
 * marks the next write slot and streamPos the first byte not yet written. FlushWindow writes the
 * span between them and wraps both to 0 when the buffer is full.
 */
using System.IO;

public class OutWindow
{
    private uint windowSize;
    private Stream stream;
    private uint streamPos;
    public uint distanceLimit;
    private uint pos;
    private byte[] buffer;

    public void PutByte(byte b)
    {
        buffer[pos++] = b;
        if (pos >= windowSize)
            FlushWindow();
    }

    public void ReleaseStream()
    {
        FlushWindow();
        stream = null;
    }

    public void FlushWindow()
    {
        uint size = pos - streamPos;
        if (size == 0)
            return;
        stream.Write(buffer, (int)streamPos, (int)size);
        if (pos >= windowSize)
            pos = 0;
        streamPos = pos;
    }

    public void CopyMatch(uint distance, uint length)
    {
        // Wrap-around relies on unsigned underflow: with pos 2, distance 5 and a 4096-byte window,
        // 2 - 6 wraps past windowSize, and adding 4096 gives 4092. Copying one byte at a time lets
        // overlapping runs repeat, so distance 0 repeats the last byte.
        uint source = pos - distance - 1;
        if (source >= windowSize)
            source += windowSize;
        for (; length > 0; length--)
        {
            if (source >= windowSize)
                source = 0;
            buffer[pos++] = buffer[source++];
            if (pos >= windowSize)
                FlushWindow();
        }
    }

    public byte GetByte(uint distance)
    {
        uint index = pos - distance - 1;
        if (index >= windowSize)
            index += windowSize;
        return buffer[index];
    }

    public void SetStream(Stream newStream, bool solid)
    {
        ReleaseStream();
        stream = newStream;
        if (!solid)
        {
            streamPos = 0;
            pos = 0;
            distanceLimit = 0;
        }
    }

    public void Create(uint size)
    {
        if (windowSize != size)
            buffer = new byte[size];
        windowSize = size;
        pos = 0;
        streamPos = 0;
    }
}
