/// <summary>
/// One adaptive probability: the chance, out of 2048, that the next bit is 0. Each decoded bit
/// moves it 1/32 of the way toward that bit.
/// </summary>
public struct BitModel
{
    private const int NumBitModelTotalBits = 11;
    private const uint BitModelTotal = 1u << NumBitModelTotalBits;
    private const int NumMoveBits = 5;

    private uint prob;

    public void Init()
    {
        prob = BitModelTotal >> 1;
    }

    public uint DecodeBit(RangeDecoder rangeDecoder)
    {
        uint bound = (rangeDecoder.Range >> NumBitModelTotalBits) * prob;
        uint bit;
        if (rangeDecoder.Code < bound)
        {
            rangeDecoder.Range = bound;
            prob += (BitModelTotal - prob) >> NumMoveBits;
            bit = 0;
        }
        else
        {
            rangeDecoder.Range -= bound;
            rangeDecoder.Code -= bound;
            prob -= prob >> NumMoveBits;
            bit = 1;
        }
        rangeDecoder.Normalize();
        return bit;
    }
}
