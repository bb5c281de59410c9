/*
 * Decodes a raw LZMA stream with a range decoder driving adaptive bit models. SetDecoderProperties
 * must run before Decode, because it sizes the window, allocates the literal coders and sets the
 * position-state count that Init and the decoding loop depend on. Decode resets every model, then
 * emits literals, repeated distances and new matches into OutWindow, which buffers the output and
 * writes it to the output stream. The four most recent match distances are kept as locals in
 * Decode and rotated as reps are used.
 */
using System;
using System.IO;

public class LzmaDecoder
{
    private readonly LengthDecoder repLenDecoder;
    private readonly BitModel[] isMatchDecoders;
    private BitTreeDecoder posAlignDecoder;
    private readonly BitModel[] posDecoders;
    private uint dictionarySize;
    private readonly RangeDecoder rangeDecoder;
    private readonly BitModel[] isRepG1Decoders;
    private readonly BitTreeDecoder[] posSlotDecoders;
    /// <summary>
    /// Never zero; it serves as the upper bound on accepted match distances.
    /// </summary>
    private uint dictionarySizeCheck;
    private readonly OutWindow outWindow;
    private readonly BitModel[] isRepG2Decoders;
    private readonly BitModel[] isRepG0Decoders;
    private readonly LiteralDecoder literalDecoder;
    private readonly BitModel[] isRep0LongDecoders;
    private readonly BitModel[] isRepDecoders;
    private readonly LengthDecoder lenDecoder;
    private uint posStateMask;

    /// <summary>
    /// Reallocates the window only when the size changes. The window is at least 4096 bytes, while
    /// distance checks use the raw size (at least 1).
    /// </summary>
    private void SetDictionarySize(uint size)
    {
        if (dictionarySize != size)
        {
            dictionarySize = size;
            dictionarySizeCheck = Math.Max(dictionarySize, 1u);
            uint blockSize = Math.Max(dictionarySizeCheck, 4096u);
            outWindow.Create(blockSize);
        }
    }

    public void SetDecoderProperties(byte[] properties)
    {
        if (properties.Length < 5)
            throw new ArgumentException();
        // The first byte packs (pb * 5 + lp) * 9 + lc. For example, 0x5D (93) gives lc = 3 and
        // remainder 10, so lp = 0 and pb = 2.
        int lc = properties[0] % 9;
        int remainder = properties[0] / 9;
        int lp = remainder % 5;
        int pb = remainder / 5;
        if (pb > 4)
            throw new ArgumentException();
        uint size = 0;
        // The dictionary size is read little-endian from bytes 1 to 4.
        for (int i = 0; i < 4; i++)
            size += (uint)properties[1 + i] << (i * 8);
        SetDictionarySize(size);
        SetLiteralProperties(lp, lc);
        SetPosBitsProperties(pb);
    }

    private void SetPosBitsProperties(int posBits)
    {
        if (posBits > 4)
            throw new ArgumentException();
        // With pb = 2 there are 4 position states and the mask is 3, so posState is the low two
        // bits of the output position.
        uint numPosStates = 1u << posBits;
        lenDecoder.SetPosStates(numPosStates);
        repLenDecoder.SetPosStates(numPosStates);
        posStateMask = numPosStates - 1;
    }

    private void SetLiteralProperties(int lp, int lc)
    {
        if (lp > 8)
            throw new ArgumentException();
        if (lc > 8)
            throw new ArgumentException();
        literalDecoder.SetLcLp(lp, lc);
    }

    /// <summary>
    /// A negative outSize becomes a huge ulong, so in that case decoding ends only at the end
    /// marker.
    /// </summary>
    public void Decode(Stream inStream, Stream outStream, long outSize)
    {
        Init(inStream, outStream);
        LzmaState.CoderState state = default(LzmaState.CoderState);
        state.Reset();
        uint rep0 = 0;
        uint rep1 = 0;
        uint rep2 = 0;
        uint rep3 = 0;
        ulong nowPos = 0;
        ulong outSize64 = (ulong)outSize;

        // The first symbol must be a literal, decoded with previous byte 0, because there is no
        // output yet to copy from.
        if (nowPos < outSize64)
        {
            if (isMatchDecoders[state.Value << 4].DecodeBit(rangeDecoder) != 0)
                throw new InvalidDataException();
            state.AfterLiteral();
            byte b = literalDecoder.DecodeNormal(rangeDecoder, 0, 0);
            outWindow.PutByte(b);
            nowPos++;
        }

        while (nowPos < outSize64)
        {
            uint posState = (uint)nowPos & posStateMask;
            if (isMatchDecoders[(state.Value << 4) + posState].DecodeBit(rangeDecoder) == 0)
            {
                byte b;
                byte prevByte = outWindow.GetByte(0);
                // After a match or rep, the literal is decoded against the byte at distance rep0
                // with the match-aware models.
                if (!state.IsLiteral())
                    b = literalDecoder.DecodeWithMatchByte(rangeDecoder, (uint)nowPos, prevByte, outWindow.GetByte(rep0));
                else
                    b = literalDecoder.DecodeNormal(rangeDecoder, (uint)nowPos, prevByte);
                outWindow.PutByte(b);
                state.AfterLiteral();
                nowPos++;
                continue;
            }

            uint len;
            if (isRepDecoders[state.Value].DecodeBit(rangeDecoder) == 1)
            {
                // A G0 bit of 0 selects rep0 itself. A rep0-long bit of 0 then means a one-byte
                // short rep, which copies a single byte and skips the length decoder.
                if (isRepG0Decoders[state.Value].DecodeBit(rangeDecoder) == 0)
                {
                    if (isRep0LongDecoders[(state.Value << 4) + posState].DecodeBit(rangeDecoder) == 0)
                    {
                        state.AfterShortRep();
                        outWindow.PutByte(outWindow.GetByte(rep0));
                        nowPos++;
                        continue;
                    }
                }
                else
                {
                    // The chosen older distance moves to the front and those ahead of it shift
                    // back one place. Choosing rep2, for example, gives rep0 = old rep2, rep1 =
                    // old rep0 and rep2 = old rep1, while rep3 stays the same.
                    uint distance;
                    if (isRepG1Decoders[state.Value].DecodeBit(rangeDecoder) == 0)
                    {
                        distance = rep1;
                    }
                    else
                    {
                        if (isRepG2Decoders[state.Value].DecodeBit(rangeDecoder) == 0)
                        {
                            distance = rep2;
                        }
                        else
                        {
                            distance = rep3;
                            rep3 = rep2;
                        }
                        rep2 = rep1;
                    }
                    rep1 = rep0;
                    rep0 = distance;
                }
                len = repLenDecoder.Decode(rangeDecoder, posState) + 2;
                state.AfterRep();
            }
            else
            {
                // A new match pushes rep0 to rep2 back one place; rep0 itself is overwritten below
                // with the decoded distance.
                rep3 = rep2;
                rep2 = rep1;
                rep1 = rep0;
                len = 2 + lenDecoder.Decode(rangeDecoder, posState);
                state.AfterMatch();
                // The length selects one of four slot trees, and the slot gives the distance's
                // high bits.
                uint posSlot = posSlotDecoders[LzmaState.GetLenToPosState(len)].DecodeTree(rangeDecoder);
                if (posSlot >= 4)
                {
                    // Slot 9, for example, has 3 direct bits and base (2|1) << 3 = 24, so its
                    // distance lies from 24 to 31. Slots below 14 decode the low bits with context
                    // models; higher slots read raw bits and then the lowest 4 bits through the
                    // align tree.
                    int numDirectBits = (int)(posSlot >> 1) - 1;
                    rep0 = (2 | (posSlot & 1)) << numDirectBits;
                    if (posSlot < 14)
                    {
                        rep0 += BitTreeDecoder.ReverseDecode(posDecoders, rep0 - posSlot - 1, rangeDecoder, numDirectBits);
                    }
                    else
                    {
                        rep0 += rangeDecoder.DecodeDirectBits(numDirectBits - 4) << 4;
                        rep0 += posAlignDecoder.ReverseDecode(rangeDecoder);
                    }
                }
                else
                {
                    rep0 = posSlot;
                }
            }

            // The distance must fall within the bytes already produced and within the dictionary.
            // The value uint.MaxValue is the end marker and stops decoding; any other out-of-range
            // distance is corrupt data.
            if (rep0 >= outWindow.distanceLimit + nowPos || rep0 >= dictionarySizeCheck)
            {
                if (rep0 == uint.MaxValue)
                    break;
                throw new InvalidDataException();
            }
            // The whole match is copied even when it runs past outSize, after which the loop ends.
            outWindow.CopyMatch(rep0, len);
            nowPos += len;
        }

        // Writes the bytes still buffered and detaches both streams.
        outWindow.FlushWindow();
        outWindow.ReleaseStream();
        rangeDecoder.ReleaseStream();
    }

    private void Init(Stream inStream, Stream outStream)
    {
        rangeDecoder.Init(inStream);
        outWindow.SetStream(outStream, false);
        uint i = 0;
        // The model arrays hold 12 states by 16 position states and are indexed (state << 4) +
        // posState. Only the entries up to posStateMask are reset here.
        for (; i < 12; i++)
        {
            for (uint posState = 0; posState <= posStateMask; posState++)
            {
                uint index = (i << 4) + posState;
                isMatchDecoders[index].Init();
                isRep0LongDecoders[index].Init();
            }
            isRepDecoders[i].Init();
            isRepG0Decoders[i].Init();
            isRepG1Decoders[i].Init();
            isRepG2Decoders[i].Init();
        }
        literalDecoder.Init();
        i = 0;
        for (; i < 4; i++)
            posSlotDecoders[i].InitModels();
        i = 0;
        for (; i < 114; i++)
            posDecoders[i].Init();
        lenDecoder.Init();
        repLenDecoder.Init();
        posAlignDecoder.InitModels();
    }

    public LzmaDecoder()
    {
        outWindow = new OutWindow();
        rangeDecoder = new RangeDecoder();
        isMatchDecoders = new BitModel[192];
        isRepDecoders = new BitModel[12];
        isRepG0Decoders = new BitModel[12];
        isRepG1Decoders = new BitModel[12];
        isRepG2Decoders = new BitModel[12];
        isRep0LongDecoders = new BitModel[192];
        posSlotDecoders = new BitTreeDecoder[4];
        posDecoders = new BitModel[114];
        posAlignDecoder = new BitTreeDecoder(4);
        lenDecoder = new LengthDecoder();
        repLenDecoder = new LengthDecoder();
        literalDecoder = new LiteralDecoder();
        // Acts as a sentinel, so the first SetDictionarySize call allocates the window for any
        // size other than uint.MaxValue.
        dictionarySize = uint.MaxValue;
        for (int i = 0; i < 4; i++)
            posSlotDecoders[i] = new BitTreeDecoder(6);
    }

    private class LengthDecoder
    {
        private uint numPosStates;
        private BitModel choice2;
        private BitTreeDecoder highCoder;
        private readonly BitTreeDecoder[] lowCoder;
        private readonly BitTreeDecoder[] midCoder;
        private BitModel choice;

        public LengthDecoder()
        {
            lowCoder = new BitTreeDecoder[16];
            midCoder = new BitTreeDecoder[16];
            highCoder = new BitTreeDecoder(8);
        }

        /// <summary>
        /// Decodes one of three ranges. When choice is 0, the per-position low tree gives 0 to 7;
        /// when choice2 is 0, the mid tree gives 8 to 15; otherwise the shared 8-bit tree gives 16
        /// to 271. Callers add 2, so lengths run from 2 to 273.
        /// </summary>
        public uint Decode(RangeDecoder rangeDecoder, uint posState)
        {
            if (choice.DecodeBit(rangeDecoder) == 0)
                return lowCoder[posState].DecodeTree(rangeDecoder);
            uint symbol = 8;
            if (choice2.DecodeBit(rangeDecoder) == 0)
            {
                symbol += midCoder[posState].DecodeTree(rangeDecoder);
            }
            else
            {
                symbol += 8;
                symbol += highCoder.DecodeTree(rangeDecoder);
            }
            return symbol;
        }

        public void Init()
        {
            choice.Init();
            for (uint posState = 0; posState < numPosStates; posState++)
            {
                lowCoder[posState].InitModels();
                midCoder[posState].InitModels();
            }
            choice2.Init();
            highCoder.InitModels();
        }

        public void SetPosStates(uint count)
        {
            // Creates trees only for positions not yet allocated, so a later smaller count keeps
            // the existing trees while Init resets only the first count.
            for (uint posState = numPosStates; posState < count; posState++)
            {
                lowCoder[posState] = new BitTreeDecoder(3);
                midCoder[posState] = new BitTreeDecoder(3);
            }
            numPosStates = count;
        }
    }

    private class LiteralDecoder
    {
        private int numPosBits;
        private uint posMask;
        private LiteralCoder[] coders;
        private int numPrevBits;

        private uint GetState(uint pos, byte prevByte)
        {
            // The lp low bits of the position form the upper part of the state, and the top lc
            // bits of the previous byte form the lower part. With lc = 3, lp = 0 and previous byte
            // 200, the state is 200 >> 5 = 6.
            return ((pos & posMask) << numPrevBits) + (uint)(prevByte >> (8 - numPrevBits));
        }

        public byte DecodeNormal(RangeDecoder rangeDecoder, uint pos, byte prevByte)
        {
            return coders[GetState(pos, prevByte)].DecodeNormal(rangeDecoder);
        }

        public void Init()
        {
            for (uint count = 1u << (numPrevBits + numPosBits), i = 0; i < count; i++)
                coders[i].Init();
        }

        public byte DecodeWithMatchByte(RangeDecoder rangeDecoder, uint pos, byte prevByte, byte matchByte)
        {
            return coders[GetState(pos, prevByte)].DecodeMatched(rangeDecoder, matchByte);
        }

        public void SetLcLp(int posBits, int prevBits)
        {
            // Keeps the existing coders when lc and lp are unchanged; Init still resets their
            // probabilities before each decode.
            if (coders != null && numPrevBits == prevBits && numPosBits == posBits)
                return;
            numPosBits = posBits;
            posMask = (1u << posBits) - 1;
            numPrevBits = prevBits;
            uint count = 1u << (numPrevBits + numPosBits);
            coders = new LiteralCoder[count];
            // LiteralCoder is a struct, so Create runs on the array element in place; running it
            // on a copy would leave the element's model array null.
            for (uint i = 0; i < count; i++)
                coders[i].Create();
        }

        internal struct LiteralCoder
        {
            /// <summary>
            /// Holds 768 models as three 256-entry trees: the plain tree, plus two trees at offsets
            /// 256 and 512 chosen by the current bit of the match byte.
            /// </summary>
            private BitModel[] decoders;

            public byte DecodeMatched(RangeDecoder rangeDecoder, byte matchByte)
            {
                uint symbol = 1;
                do
                {
                    // While the decoded bits agree with the match byte, each bit uses the tree
                    // chosen by the match bit. At the first disagreement, the rest of the byte is
                    // decoded with the plain tree.
                    uint matchBit = (uint)((matchByte >> 7) & 1);
                    matchByte <<= 1;
                    uint bit = decoders[((1 + matchBit) << 8) + symbol].DecodeBit(rangeDecoder);
                    symbol = (symbol << 1) | bit;
                    if (matchBit != bit)
                    {
                        while (symbol < 256)
                            symbol = (symbol << 1) | decoders[symbol].DecodeBit(rangeDecoder);
                        break;
                    }
                }
                while (symbol < 256);
                // Symbol starts at 1 and gains 8 bits, so it ends between 256 and 511; the cast
                // drops the leading 1.
                return (byte)symbol;
            }

            public byte DecodeNormal(RangeDecoder rangeDecoder)
            {
                uint symbol = 1;
                do
                {
                    symbol = (symbol << 1) | decoders[symbol].DecodeBit(rangeDecoder);
                }
                while (symbol < 256);
                return (byte)symbol;
            }

            public void Init()
            {
                for (int i = 0; i < 768; i++)
                    decoders[i].Init();
            }

            public void Create()
            {
                decoders = new BitModel[768];
            }
        }
    }
}
