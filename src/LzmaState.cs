/// <summary>
/// The 12 states of the LZMA decoder: 0 to 6 follow a literal, 7 to 11 follow a match or a rep.
/// </summary>
public static class LzmaState
{
    /// <summary>
    /// There is one distance-slot decoder for each match length 2, 3 and 4, and one for longer
    /// ones.
    /// </summary>
    public static uint GetLenToPosState(uint len)
    {
        len -= 2;
        return len < 4 ? len : 3;
    }

    public struct CoderState
    {
        public uint Value;

        public void Reset()
        {
            Value = 0;
        }

        public void AfterLiteral()
        {
            if (Value < 4)
                Value = 0;
            else if (Value < 10)
                Value -= 3;
            else
                Value -= 6;
        }

        /// <summary>
        /// The step after a match at one of the four repeated distances.
        /// </summary>
        public void AfterRep()
        {
            Value = Value < 7 ? 8u : 11u;
        }

        /// <summary>
        /// The step after a match at a new distance.
        /// </summary>
        public void AfterMatch()
        {
            Value = Value < 7 ? 7u : 10u;
        }

        public void AfterShortRep()
        {
            Value = Value < 7 ? 9u : 11u;
        }

        public bool IsLiteral()
        {
            return Value < 7;
        }
    }
}
