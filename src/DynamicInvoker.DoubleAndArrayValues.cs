/*
 * Holds stack values backed by a double or by one element of a live array. BinaryOps wraps a
 * double for arithmetic, integer narrowing and a flagged conversion to a 64-bit value.
 * ArrayWrapper reads and writes a single array slot and converts incoming values to the slot's
 * integral type before storing them. Values derived from MemberAccessor always test as non-zero.
 */
using System;

public partial class DynamicInvoker
{
    private sealed partial class BinaryOps : ConvertibleValue
    {
        /// <summary>
        /// Uses the C# floating remainder, whose sign follows the dividend: -7.5 % 2 gives -1.5,
        /// and a zero divisor gives NaN instead of throwing.
        /// </summary>
        public static StackValue Remainder(StackValue left, StackValue right)
        {
            return new BinaryOps(left.AsDouble() % right.AsDouble());
        }

        public override ushort ToUInt16()
        {
            return (ushort)rawDouble;
        }

        public override short ToInt16()
        {
            return (short)rawDouble;
        }

        public static StackValue Add(StackValue left, StackValue right)
        {
            return new BinaryOps(left.AsDouble() + right.AsDouble());
        }

        // Converts the value to a 64-bit integer; the stored int of the result gets bit 1 on overflow.
        // Bit 32 of the source's stored int selects the unsigned range.
        public static StackValue Normalize(StackValue value)
        {
            double number = value.AsDouble();
            // Goes through long first, so a negative number keeps its two's-complement bit
            // pattern; -1.0 ends up as ulong.MaxValue.
            ulong result = (ulong)(long)number;
            int flags = 0;

            if ((value.GetStoredInt() & 32) != 0)
            {
                // The unsigned range is the open interval (-1, 2^64), so -0.5 truncates to 0
                // without setting the overflow bit.
                if (!(number > -1d && number < 1.8446744073709552e+19))
                    flags |= 1;
                // Values at or above 2^63 overflow long, so 2^63 is subtracted first and
                // long.MinValue added back to set the top bit; 2^63 + 4096 comes out as the ulong
                // 2^63 + 4096.
                if (number >= 9.223372036854776e+18)
                    result = (ulong)((long)(ulong)(number - 9.223372036854776e+18) + long.MinValue);
            }
            else if (!(number > -9.223372036854778e+18 && number < 9.223372036854776e+18))
            {
                flags |= 1;
            }

            StackValue converted = new LongValue((long)result);
            converted.SetStoredInt(flags);
            return converted;
        }

        public override void SetRaw(object value)
        {
            rawDouble = (double)value;
        }

        public override UIntPtr ToUIntPtr()
        {
            // The ulong constructor of UIntPtr throws in a 32-bit process for values above the
            // uint range, so that path narrows through uint instead.
            if (IntPtr.Size == 4)
                return new UIntPtr((uint)rawDouble);
            return new UIntPtr((ulong)rawDouble);
        }
    }

    private abstract class MemberAccessor : ConvertibleValue
    {
        public override bool IsNonZero()
        {
            return true;
        }
    }

    private sealed class ArrayWrapper : MemberAccessor
    {
        private int index;
        private Array array;

        public override Type ElementType()
        {
            return array.GetType().GetElementType();
        }

        public override void SetRaw(object value)
        {
            // Array.SetValue applies only widening conversions, so a boxed int stored into a
            // byte[] would fail. Each integral element type is therefore converted first, and
            // Convert throws OverflowException when the value does not fit, such as 300 into a
            // byte. Other element types receive the value unchanged.
            switch (Type.GetTypeCode(ElementType()))
            {
                case TypeCode.Char:
                    value = Convert.ToChar(value);
                    break;
                case TypeCode.SByte:
                    value = Convert.ToSByte(value);
                    break;
                case TypeCode.Byte:
                    value = Convert.ToByte(value);
                    break;
                case TypeCode.Int16:
                    value = Convert.ToInt16(value);
                    break;
                case TypeCode.UInt16:
                    value = Convert.ToUInt16(value);
                    break;
                case TypeCode.Int32:
                    value = Convert.ToInt32(value);
                    break;
                case TypeCode.UInt32:
                    value = Convert.ToUInt32(value);
                    break;
                case TypeCode.Int64:
                    value = Convert.ToInt64(value);
                    break;
                case TypeCode.UInt64:
                    value = Convert.ToUInt64(value);
                    break;
            }
            array.SetValue(value, index);
        }

        public override object GetValue()
        {
            return array.GetValue(index);
        }

        public override StackValue CloneCell()
        {
            // The copy refers to the same array and index, so writing through either wrapper
            // changes the same element.
            return new ArrayWrapper(array, index);
        }

        public ArrayWrapper(Array array, int index)
        {
            this.array = array;
            this.index = index;
        }
    }

    internal delegate void ExceptionHandler();

    private abstract class Cell
    {
        public abstract void SetIndex(int index);
        public abstract int GetIndex();
    }

    private enum ElementType : int
    {
        Bits16 = 16,
        Bits9 = 9,
        Bits7 = 7,
        Bits4 = 4,
        Bits15 = 15,
        Bits5 = 5,
        Bits8 = 8,
        Bits32 = 32,
        Bits10 = 10,
        Bits3 = 3,
        Bits2 = 2,
        Bits0 = 0,
        Bits64 = 64,
        Bits6 = 6,
        Bits11 = 11,
        Bits1 = 1,
    }
}
