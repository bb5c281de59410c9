/*
 * Nested wrapper classes that hold one typed value each, kept in memory at an unmanaged address,
 * in a byte, an enum, a short, a pointer, a char or a ulong, behind one shared set of overrides.
 * Callers read the value through typed readers such as AsInt32 or AsDouble, get it boxed through
 * GetRaw, replace it through SetValue, and duplicate it through Copy. Narrow integer wrappers
 * promote to an IntValue, and the ulong wrapper to a LongValue, through ToNumericValue, while the
 * pointer wrapper promotes to an ArithmeticOps built from its address. EnumValue keeps the enum
 * together with an integer wrapper derived from it, and its numeric readers all delegate to that
 * wrapper.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class DynamicInvoker
{
    private sealed class MemoryValue : MemberAccessor
    {
        /// <summary>
        /// Decides how GetRaw and SetValue treat the memory, and is what GetValueType reports; the
        /// fixed-width readers below ignore it and read their own width.
        /// </summary>
        private Type valueType;
        /// <summary>
        /// Unmanaged address that every read and write goes to; Copy passes the same address on, so
        /// a copy aliases the same memory rather than a snapshot.
        /// </summary>
        private IntPtr memoryAddress;

        public override long AsInt64() => Marshal.ReadInt64(this.memoryAddress);

        /// <summary>
        /// Reinterprets the stored byte as signed, so 0xFF comes back as -1.
        /// </summary>
        public override sbyte AsSByte() => (sbyte) Marshal.ReadByte(this.memoryAddress);

        public override byte AsByte() => Marshal.ReadByte(this.memoryAddress);

        public override Type GetValueType() => this.valueType;

        /// <summary>
        /// The read width follows the process pointer size; on a 32-bit process the four bytes are
        /// sign-extended, so 0xFFFFFFFF becomes -1 and then IntPtr(-1).
        /// </summary>
        public override IntPtr ToIntPtr()
        {
            long num;

            if (IntPtr.Size != 4)
            {
                num = Marshal.ReadInt64(this.memoryAddress);
            }
            else
            {
                num = Marshal.ReadInt32(this.memoryAddress);
            }

            return new IntPtr(num);
        }

        public override short AsInt16()
        {
            return Marshal.ReadInt16(this.memoryAddress);
        }

        public override ushort AsUInt16()
        {
            return (ushort) Marshal.ReadInt16(this.memoryAddress);
        }

        /// <summary>
        /// On a 32-bit process the four bytes are cast to uint before widening, so 0xFFFFFFFF gives
        /// 4294967295 rather than a sign-extended value that would fill all 64 bits.
        /// </summary>
        public override UIntPtr ToUIntPtr()
        {
            long num;

            if (IntPtr.Size != 4)
            {
                num = Marshal.ReadInt64(this.memoryAddress);
            }
            else
            {
                num = (uint) Marshal.ReadInt32(this.memoryAddress);
            }

            return new UIntPtr((ulong) num);
        }

        /// <summary>
        /// Reinterprets the four bytes as an IEEE single by a byte round trip instead of converting
        /// numerically; bits 0x3F800000 read as 1.0f, not 1065353216.
        /// </summary>
        public override float AsSingle()
        {
            var num = Marshal.ReadInt32(this.memoryAddress);

            return BitConverter.ToSingle(BitConverter.GetBytes(num), 0);
        }

        /// <summary>
        /// Same bit reinterpretation over eight bytes, so 0x3FF0000000000000 reads as 1.0.
        /// </summary>
        public override double AsDouble()
        {
            var bytes = BitConverter.GetBytes(Marshal.ReadInt64(this.memoryAddress));

            return BitConverter.ToDouble(bytes, 0);
        }

        public override uint AsUInt32()
        {
            return (uint) Marshal.ReadInt32(this.memoryAddress);
        }

        public override int AsInt32()
        {
            return Marshal.ReadInt32(this.memoryAddress);
        }

        public override ulong AsUInt64() => (ulong) Marshal.ReadInt64(this.memoryAddress);

        /// <summary>
        /// The new wrapper shares this address, so a SetValue through either one is seen by both.
        /// </summary>
        public override StackValue Copy() => new MemoryValue(this.memoryAddress, this.valueType);

        /// <summary>
        /// Reads two bytes as one UTF-16 code unit, matching how SetValue writes a char.
        /// </summary>
        public override char AsChar()
        {
            return (char) Marshal.ReadInt16(this.memoryAddress);
        }

        /// <summary>
        /// Value types other than char are marshalled as a whole structure and returned boxed, as
        /// marshalling would read a char as one ANSI byte; char and non-value types fall through to
        /// the per-width primitive reads below, and anything else throws ArgumentException.
        /// </summary>
        public override object GetRaw()
        {
            if (this.valueType.IsValueType && this.valueType != typeof(char))
                return Marshal.PtrToStructure(this.memoryAddress, this.valueType);

            var tc = Type.GetTypeCode(this.valueType);

            switch (tc)
            {
                // A char is read as a two-byte UTF-16 code unit, the width SetValue uses for it.
                case TypeCode.Char:
                    return (char) Marshal.ReadInt16(this.memoryAddress);
                case TypeCode.SByte:
                    return (sbyte) Marshal.ReadByte(this.memoryAddress);
                case TypeCode.Byte:
                    return Marshal.ReadByte(this.memoryAddress);
                case TypeCode.Int16:
                    return Marshal.ReadInt16(this.memoryAddress);
                case TypeCode.UInt16:
                    return (ushort) Marshal.ReadInt16(this.memoryAddress);
                case TypeCode.Int32:
                    return Marshal.ReadInt32(this.memoryAddress);
                case TypeCode.UInt32:
                    return (uint) Marshal.ReadInt32(this.memoryAddress);
                case TypeCode.Int64:
                    return Marshal.ReadInt64(this.memoryAddress);
                case TypeCode.UInt64:
                    return (ulong) Marshal.ReadInt64(this.memoryAddress);
                case TypeCode.Single:
                    return BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(this.memoryAddress)), 0);
                case TypeCode.Double:
                    return BitConverter.ToDouble(BitConverter.GetBytes(Marshal.ReadInt64(this.memoryAddress)), 0);
            }

            throw new ArgumentException();
        }

        /// <summary>
        /// Null is rejected before the type check. Value types other than char, which marshalling
        /// would write as one ANSI byte, are written whole with StructureToPtr, passing false so no
        /// existing contents at the address are freed first.
        /// </summary>
        public override void SetValue(object value)
        {
            if (value == null)
                throw new ArgumentException();

            if (valueType.IsValueType && valueType != typeof(char))
            {
                Marshal.StructureToPtr(value, this.memoryAddress, false);
                return;
            }

            // Reached only when valueType is char or not a value type; the type code comes from
            // the argument's runtime type, so the width written follows the argument, for example
            // four bytes for a boxed int.
            var tc = Type.GetTypeCode(value.GetType());

            switch (tc)
            {
                case TypeCode.SByte:
                    // Writes the same bits, so sbyte -1 is stored as byte 0xFF.
                    Marshal.WriteByte(this.memoryAddress, (byte) Convert.ToSByte(value));
                    return;
                case TypeCode.Byte:
                    Marshal.WriteByte(this.memoryAddress, Convert.ToByte(value));
                    return;
                case TypeCode.Char:
                    Marshal.WriteInt16(this.memoryAddress, Convert.ToChar(value));
                    return;
                case TypeCode.Int16:
                    Marshal.WriteInt16(this.memoryAddress, Convert.ToInt16(value));
                    return;
                case TypeCode.UInt16:
                    // ushort 65535 is written through a short cast as -1, which has the same
                    // sixteen bits.
                    Marshal.WriteInt16(this.memoryAddress, (short) Convert.ToUInt16(value));
                    return;
                case TypeCode.Int32:
                    Marshal.WriteInt32(this.memoryAddress, Convert.ToInt32(value));
                    return;
                case TypeCode.UInt32:
                    Marshal.WriteInt32(this.memoryAddress, (int) Convert.ToUInt32(value));
                    return;
                case TypeCode.Int64:
                    Marshal.WriteInt64(this.memoryAddress, Convert.ToInt64(value));
                    return;
                case TypeCode.UInt64:
                    Marshal.WriteInt64(this.memoryAddress, (long) Convert.ToUInt64(value));
                    return;
                case TypeCode.Single:
                    // Writes the float's bit pattern rather than its numeric value; 1.0f is stored
                    // as 0x3F800000, which AsSingle reads back as 1.0f.
                    Marshal.WriteInt32(this.memoryAddress, BitConverter.ToInt32(BitConverter.GetBytes(Convert.ToSingle(value)), 0));
                    return;
                case TypeCode.Double:
                    Marshal.WriteInt64(this.memoryAddress, BitConverter.ToInt64(BitConverter.GetBytes(Convert.ToDouble(value)), 0));
                    return;
            }

            // Type codes with no case, such as Boolean, Decimal or String, end here.
            throw new ArgumentException();
        }

        public MemoryValue(IntPtr address, Type type)
        {
            memoryAddress = address;
            valueType = type;
        }
    }

    /// <summary>
    /// Holds an unsigned byte; AsInt16, AsUInt16, AsInt32 and AsUInt32 zero-extend it, and
    /// ToNumericValue promotes it to an IntValue for arithmetic.
    /// </summary>
    private sealed class ByteValue : StackValue
    {
        private byte rawByte;

        public override ConvertibleValue ToNumericValue()
        {
            return new IntValue(this.AsInt32());
        }

        public override StackValue Copy()
        {
            return new ByteValue(rawByte);
        }

        public override void SetValue(object value)
        {
            // Convert.ToByte converts instead of casting, so an out-of-range number such as 256
            // throws OverflowException rather than wrapping.
            this.rawByte = Convert.ToByte(value);
        }

        public override Type GetValueType()
        {
            return typeof(byte);
        }

        public override int AsInt32()
        {
            return this.rawByte;
        }

        public override short AsInt16()
        {
            return rawByte;
        }

        public override byte AsByte()
        {
            return rawByte;
        }

        public override sbyte AsSByte()
        {
            // Reinterprets the byte as signed, so 200 becomes -56.
            return (sbyte) this.rawByte;
        }

        public override ushort AsUInt16()
        {
            return rawByte;
        }

        public override uint AsUInt32()
        {
            return this.rawByte;
        }

        public override object GetRaw()
        {
            return this.rawByte;
        }

        public ByteValue(byte value)
        {
            this.rawByte = value;
        }
    }

    private sealed partial class EnumValue : ConvertibleValue
    {
        /// <summary>
        /// Integer wrapper derived from enumObject by CreateUnderlyingValue; every numeric reader
        /// delegates to it, so the two fields must change together, as SetValue does.
        /// </summary>
        private StackValue baseValue;
        private Enum enumObject;

        public override long AsInt64()
        {
            return this.baseValue.AsInt64();
        }

        public override double AsDouble()
        {
            return this.baseValue.AsDouble();
        }

        public override float AsSingle()
        {
            return this.baseValue.AsSingle();
        }

        public override Type GetValueType()
        {
            return this.enumObject.GetType();
        }

        /// <summary>
        /// A 64-bit process reads the delegated value through AsInt64 and a 32-bit process through
        /// AsInt32, matching the pointer width.
        /// </summary>
        public override IntPtr ToIntPtr()
        {
            long lng;

            if (IntPtr.Size != 4)
                lng = this.AsInt64();
            else
                lng = this.AsInt32();

            return new IntPtr(lng);
        }

        public override short AsInt16()
        {
            return this.baseValue.AsInt16();
        }

        public override ulong AsUInt64()
        {
            return this.baseValue.AsUInt64();
        }

        public override sbyte AsSByte()
        {
            return this.baseValue.AsSByte();
        }

        public override ushort AsUInt16()
        {
            return this.baseValue.AsUInt16();
        }

        public override byte AsByte()
        {
            return this.baseValue.AsByte();
        }

        public override StackValue Copy()
        {
            return new EnumValue(this.enumObject);
        }

        /// <summary>
        /// Uses the unsigned readers, so on a 32-bit process an underlying value of -1 becomes
        /// 4294967295.
        /// </summary>
        public override UIntPtr ToUIntPtr()
        {
            ulong num;
            if (IntPtr.Size != 4)
                num = this.AsUInt64();
            else
                num = this.AsUInt32();

            return new UIntPtr(num);
        }

        public override void SetValue(object value)
        {
            if (value == null)
                throw new ArgumentException();

            // The cast throws InvalidCastException for a non-enum argument, before baseValue is
            // rebuilt, so the two fields stay consistent.
            this.enumObject = (Enum) value;
            this.baseValue = CreateUnderlyingValue(this.enumObject);
        }

        public override uint AsUInt32()
        {
            return this.baseValue.AsUInt32();
        }

        public override int AsInt32()
        {
            return this.baseValue.AsInt32();
        }

        public override object GetRaw()
        {
            return this.enumObject;
        }

        /// <summary>
        /// Picks the wrapper width from the enum's underlying type code. Signed types up to 32 bits
        /// keep their value in an IntValue. Unsigned ones go through uint and an int cast, so
        /// 0xFFFFFFFF is kept as -1. Int64 and UInt64 go into a LongValue, the latter by bit
        /// pattern. Any other code throws InvalidOperationException.
        /// </summary>
        private static StackValue CreateUnderlyingValue(Enum value)
        {
            var tc = value.GetTypeCode();

            switch (tc)
            {
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                    return new IntValue(Convert.ToInt32(value));
                case TypeCode.Byte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                    return new IntValue((int) Convert.ToUInt32(value));
                case TypeCode.Int64:
                    return new LongValue(Convert.ToInt64(value));
                case TypeCode.UInt64:
                    return new LongValue((long) Convert.ToUInt64(value));
            }

            throw new InvalidOperationException();
        }
    }

    private sealed partial class Int16Value : StackValue
    {
        /// <summary>
        /// Promotes the short to an IntValue so arithmetic runs at 32-bit width.
        /// </summary>
        public override ConvertibleValue ToNumericValue()
        {
            return new IntValue(this.AsInt32());
        }

        /// <summary>
        /// The cast sign-extends, so a short of -1 reads as 4294967295.
        /// </summary>
        public override uint AsUInt32() => (uint) this.rawShort;
    }

    private sealed partial class PointerValue : StackValue
    {
        /// <summary>
        /// Type reported by GetValueType; rawPointer holds the boxed pointer object, or null,
        /// exactly as SetValue received it.
        /// </summary>
        private Type pointerType;
        private object rawPointer;

        /// <summary>
        /// Unboxes the reflection Pointer to its raw address and treats null as address zero, then
        /// wraps that address in an ArithmeticOps so the pointer can take part in arithmetic.
        /// </summary>
        public override unsafe ConvertibleValue ToNumericValue()
        {
            IntPtr address;

            if (this.rawPointer != null)
            {
                address = new IntPtr(Pointer.Unbox(this.rawPointer));
            }
            else
            {
                address = IntPtr.Zero;
            }

            return new ArithmeticOps(address);
        }

        public override void SetValue(object value)
        {
            this.rawPointer = value;
        }

        public override object GetRaw()
        {
            return this.rawPointer;
        }

        public override StackValue Copy()
        {
            return new PointerValue(this.rawPointer, this.pointerType);
        }

        public override Type GetValueType()
        {
            return this.pointerType;
        }
    }

    /// <summary>
    /// Holds one UTF-16 code unit; the unsigned widening readers zero-extend it, and ToNumericValue
    /// promotes it to an IntValue.
    /// </summary>
    private sealed class CharValue : StackValue
    {
        private char rawChar;

        public override object GetRaw()
        {
            return this.rawChar;
        }

        public override int AsInt32()
        {
            return rawChar;
        }

        public override ushort AsUInt16()
        {
            return rawChar;
        }

        public override sbyte AsSByte()
        {
            return (sbyte) this.rawChar;
        }

        public override void SetValue(object value)
        {
            this.rawChar = Convert.ToChar(value);
        }

        public override short AsInt16()
        {
            return (short)this.rawChar;
        }

        public override ConvertibleValue ToNumericValue()
        {
            return new IntValue(this.AsInt32());
        }

        public override byte AsByte()
        {
            return (byte) this.rawChar;
        }

        public override StackValue Copy()
        {
            return new CharValue(this.rawChar);
        }

        public override uint AsUInt32()
        {
            return rawChar;
        }

        public CharValue(char value)
        {
            this.rawChar = value;
        }
    }

    /// <summary>
    /// Holds a ulong; the narrowing readers keep only its low bits, and AsInt64 reinterprets it, so
    /// ulong.MaxValue reads as -1.
    /// </summary>
    private sealed class BoxingHelper : StackValue
    {
        private ulong rawUInt64;

        public override ulong AsUInt64()
        {
            return this.rawUInt64;
        }

        public override void SetValue(object value)
        {
            this.rawUInt64 = Convert.ToUInt64(value);
        }

        public override byte AsByte()
        {
            return (byte) this.rawUInt64;
        }

        public override uint AsUInt32()
        {
            return (uint) this.rawUInt64;
        }

        public override long AsInt64()
        {
            return (long) this.rawUInt64;
        }

        public override sbyte AsSByte()
        {
            return (sbyte) this.rawUInt64;
        }

        /// <summary>
        /// Reads any wrapper through AsUInt64 and stores that bit pattern in a LongValue, so values
        /// above long.MaxValue become negative.
        /// </summary>
        public static StackValue WidenToInt64(StackValue value)
        {
            return new LongValue((long) value.AsUInt64());
        }

        public override short AsInt16()
        {
            return (short) this.rawUInt64;
        }

        public override int AsInt32()
        {
            return (int) this.rawUInt64;
        }

        /// <summary>
        /// Promotes by bit pattern through AsInt64, so arithmetic sees 18446744073709551615 as -1.
        /// </summary>
        public override ConvertibleValue ToNumericValue()
        {
            return new LongValue(this.AsInt64());
        }

        public override ushort AsUInt16()
        {
            return (ushort) this.rawUInt64;
        }

        /// <summary>
        /// The ulong is held in the field itself, so the copy is independent of this instance.
        /// </summary>
        public override StackValue Copy()
        {
            return new BoxingHelper(this.rawUInt64);
        }

        public override Type GetValueType()
        {
            return typeof(ulong);
        }

        public override object GetRaw()
        {
            return this.rawUInt64;
        }

        public BoxingHelper(ulong value)
        {
            this.rawUInt64 = value;
        }
    }

    private sealed partial class ClauseList
    {
        private int capacity;
        private List<ExceptionFrame> entries;
        private int key;

        /// <summary>
        /// Appends a new ExceptionFrame in call order, with no check of the range or for duplicate
        /// or overlapping entries.
        /// </summary>
        public void Add(byte kind, int start, int end)
        {
            this.entries.Add(new ExceptionFrame(kind, start, end));
        }
    }
}
