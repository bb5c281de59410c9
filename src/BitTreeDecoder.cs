/// <summary>
/// A binary tree of bit models for numbers of numBitLevels bits. Model 1 is the root, and the
/// children of model m are 2m and 2m + 1.
/// </summary>
public struct BitTreeDecoder
{
    private readonly BitModel[] models;
    private readonly int numBitLevels;

    public BitTreeDecoder(int numBitLevels)
    {
        this.numBitLevels = numBitLevels;
        models = new BitModel[1 << numBitLevels];
    }

    public void InitModels()
    {
        for (int i = 1; i < models.Length; i++)
            models[i].Init();
    }

    /// <summary>
    /// Reads the number highest bit first.
    /// </summary>
    public uint DecodeTree(RangeDecoder rangeDecoder)
    {
        uint m = 1;
        for (int i = 0; i < numBitLevels; i++)
            m = (m << 1) | models[m].DecodeBit(rangeDecoder);
        return m - (1u << numBitLevels);
    }

    /// <summary>
    /// Reads the number lowest bit first, as the align bits of a distance are stored.
    /// </summary>
    public uint ReverseDecode(RangeDecoder rangeDecoder)
    {
        return ReverseDecode(models, 0, rangeDecoder, numBitLevels);
    }

    /// <summary>
    /// Reads numBitLevels bits lowest bit first, from the tree whose root is models[startIndex + 1].
    /// </summary>
    public static uint ReverseDecode(BitModel[] models, uint startIndex, RangeDecoder rangeDecoder, int numBitLevels)
    {
        uint m = 1;
        uint symbol = 0;
        for (int i = 0; i < numBitLevels; i++)
        {
            uint bit = models[startIndex + m].DecodeBit(rangeDecoder);
            m = (m << 1) | bit;
            symbol |= bit << i;
        }
        return symbol;
    }
}
