using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class DynamicInvoker
{
    /// <summary>
    /// Views a typed value that lives at an unmanaged address; every read and write goes straight
    /// to that memory, so the address must stay valid and large enough for the widest access made
    /// through it.
    /// </summary>
    private sealed class MemoryValue : MemberAccessor
    {
        private Type valueType;
        private IntPtr memoryAddress;

        public override long AsInt64() => Marshal.ReadInt64(this.memoryAddress);

        public override sbyte AsSByte() => (sbyte) Marshal.ReadByte(this.memoryAddress);

        public override byte AsByte() => Marshal.ReadByte(this.memoryAddress);

        public override Type GetValueType() => this.valueType;

        /// <summary>
        /// Reads a pointer-sized value: 4 bytes in a 32-bit process, 8 otherwise, then widens to
        /// long for the IntPtr constructor.
        /// </summary>
        public override IntPtr ToIntPtr()
        {
            long num;

            if (IntPtr.Size != 4)
            {
                var intPtr = this.memoryAddress;

                num = Marshal.ReadInt64(intPtr);
            }
            else
            {
                var intPtr = this.memoryAddress;

                num = Marshal.ReadInt32(intPtr);
            }

            return new IntPtr(num);
        }

        public override short AsInt16()
        {
            var intPtr = this.memoryAddress;

            return Marshal.ReadInt16(intPtr);
        }

        public override ushort AsUInt16()
        {
            var num = Marshal.ReadInt16(this.memoryAddress);

            return (ushort) num;
        }

        public override UIntPtr ToUIntPtr()
        {
            long num;

            if (IntPtr.Size != 4)
            {
                var intPtr = this.memoryAddress;

                num = Marshal.ReadInt64(intPtr);
            }
            else
            {
                var intPtr = this.memoryAddress;

                // The cast to uint zero-extends, so a stored 0xFFFFFFFF becomes 4294967295 rather
                // than a sign-extended negative number that UIntPtr would reject.
                num = (uint) Marshal.ReadInt32(intPtr);
            }

            return new UIntPtr((ulong) num);
        }

        public override float AsSingle()
        {
            var intPtr = this.memoryAddress;
            var num = Marshal.ReadInt32(intPtr);

            // Reinterprets the 32 raw bits as a float instead of converting numerically; the bits
            // of 1.0f read back as 1.0, not as 1065353216.
            return BitConverter.ToSingle(BitConverter.GetBytes(num), 0);
        }

        public override double AsDouble()
        {
            var intPtr = this.memoryAddress;
            var bytes = BitConverter.GetBytes(Marshal.ReadInt64(intPtr));

            return BitConverter.ToDouble(bytes, 0);
        }

        public override uint AsUInt32()
        {
            var num = Marshal.ReadInt32(this.memoryAddress);

            return (uint) num;
        }

        public override int AsInt32()
        {
            var ptr = this.memoryAddress;

            return Marshal.ReadInt32(ptr);
        }

        public override ulong AsUInt64() => (ulong) Marshal.ReadInt64(this.memoryAddress);

        /// <summary>
        /// The copy shares the same address, so writes through either instance affect the same
        /// memory.
        /// </summary>
        public override StackValue Copy() => new MemoryValue(this.memoryAddress, this.valueType);

        public override char AsChar()
        {
            var ptr = this.memoryAddress;
            var num = Marshal.ReadInt16(ptr);

            return (char) num;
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
            var r0 = value;

            if (r0 == null)
                throw new ArgumentException();

            if (valueType.IsValueType && valueType != typeof(char))
            {
                var stru = value;
                var intPtr = this.memoryAddress;

                Marshal.StructureToPtr(stru, intPtr, false);
                return;
            }

            Type type;

            var obj = value;

            type = obj.GetType();

            var tc = Type.GetTypeCode(type);

            // The width written follows the runtime type of the incoming object, not valueType, so
            // storing a long into a slot declared as int writes eight bytes.
            switch (tc)
            {
                case TypeCode.SByte:
                    var ptr = this.memoryAddress;
                    var no = Convert.ToSByte(value);

                    Marshal.WriteByte(ptr, (byte) no);
                    return;
                case TypeCode.Byte:
                    Marshal.WriteByte(this.memoryAddress, Convert.ToByte(value));
                    return;
                case TypeCode.Char:
                    Marshal.WriteInt16(this.memoryAddress, Convert.ToChar(value));
                    return;
                case TypeCode.Int16:
                    var ptr2 = this.memoryAddress;
                    var dq = Convert.ToInt16(value);

                    Marshal.WriteInt16(ptr2, dq);
                    return;
                case TypeCode.UInt16:
                    var ptr3 = this.memoryAddress;
                    // UInt16 is cast to short only to fit WriteInt16; the bit pattern is
                    // unchanged, so 65535 is stored as -1 and read back as 65535.
                    var short0 = (short) Convert.ToUInt16(value);

                    Marshal.WriteInt16(ptr3, short0);
                    return;
                case TypeCode.Int32:
                    Marshal.WriteInt32(this.memoryAddress, Convert.ToInt32(value));
                    return;
                case TypeCode.UInt32:
                    Marshal.WriteInt32(this.memoryAddress, (int) Convert.ToUInt32(value));
                    return;
                case TypeCode.Int64:
                    var ptr4 = this.memoryAddress;
                    var eg = value;
                    var int64 = Convert.ToInt64(eg);

                    Marshal.WriteInt64(ptr4, int64);
                    return;
                case TypeCode.UInt64:
                    var ptr5 = this.memoryAddress;
                    var eq = value;
                    var uint64 = Convert.ToUInt64(eq);

                    Marshal.WriteInt64(ptr5, (long) uint64);
                    return;
                // Stores the IEEE bit pattern of the float through an int write, so GetRaw and
                // AsSingle can reinterpret it back without loss.
                case TypeCode.Single:
                    var ptr6 = this.memoryAddress;
                    var f = Convert.ToSingle(value);
                    var singleByte = BitConverter.GetBytes(f);
                    var singleInt32 = BitConverter.ToInt32(singleByte, 0);

                    Marshal.WriteInt32(ptr6, singleInt32);
                    return;
                case TypeCode.Double:
                    var dblPtr = this.memoryAddress;
                    var eh = value;
                    var dbl = Convert.ToDouble(eh);
                    var dblByte = BitConverter.GetBytes(dbl);
                    var dblInt64 = BitConverter.ToInt64(dblByte, 0);

                    Marshal.WriteInt64(dblPtr, dblInt64);
                    return;
            }

            throw new ArgumentException();
        }

        public MemoryValue(IntPtr address, Type type)
        {
            memoryAddress = address;
            valueType = type;
        }
    }

    /// <summary>
    /// Holds one unsigned byte; every wider read zero-extends, while AsSByte reinterprets, so 200
    /// reads as -56.
    /// </summary>
    private sealed class ByteValue : StackValue
    {
        private byte rawByte;

        /// <summary>
        /// Arithmetic on a byte is done on a 32-bit integer value.
        /// </summary>
        public override ConvertibleValue ToNumericValue()
        {
            var int32 = this.AsInt32();

            return new IntValue(int32);
        }

        public override StackValue Copy()
        {
            var num = rawByte;

            return new ByteValue(num);
        }

        public override void SetValue(object e)
        {
            // Convert.ToByte throws OverflowException for values outside 0..255 rather than
            // truncating.
            var eight = Convert.ToByte(e);

            this.rawByte = eight;
        }

        public override Type GetValueType()
        {
            return typeof(byte);
        }

        public override int AsInt32()
        {
            var int32Byte = this.rawByte;

            return int32Byte;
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
            var sbyteByte = this.rawByte;

            return (sbyte) sbyteByte;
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
            var result = this.rawByte;

            return result;
        }

        public ByteValue(byte int32Byte2)
        {
            this.rawByte = int32Byte2;
        }
    }

    private sealed partial class EnumValue : ConvertibleValue
    {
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
        /// Uses AsInt32 in a 32-bit process so the pointer is built from the 32-bit value.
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
            var ss = this.baseValue;

            return ss.AsInt16();
        }

        public override ulong AsUInt64()
        {
            return this.baseValue.AsUInt64();
        }

        public override sbyte AsSByte()
        {
            var dd = this.baseValue;

            return dd.AsSByte();
        }

        public override ushort AsUInt16()
        {
            return this.baseValue.AsUInt16();
        }

        public override byte AsByte()
        {
            var xx = this.baseValue;

            return xx.AsByte();
        }

        /// <summary>
        /// Rebuilt from the enum object alone, so the new instance's underlying value is re-derived
        /// from it.
        /// </summary>
        public override StackValue Copy()
        {
            return new EnumValue(this.enumObject);
        }

        public override UIntPtr ToUIntPtr()
        {
            ulong xx;
            if (IntPtr.Size != 4)
                xx = this.AsUInt64();
            else
                xx = this.AsUInt32();

            return new UIntPtr(xx);
        }

        /// <summary>
        /// Both fields are replaced together so the cached underlying value always matches
        /// enumObject; a non-enum argument fails the cast.
        /// </summary>
        public override void SetValue(object e)
        {
            var wx = e;

            if (wx == null)
                throw new ArgumentException();

            this.enumObject = (Enum) e;

            var bb = this.enumObject;
            var dz = CreateUnderlyingValue(bb);

            this.baseValue = dz;
        }

        public override uint AsUInt32()
        {
            var pub = this.baseValue;

            return pub.AsUInt32();
        }

        public override int AsInt32()
        {
            var pub = this.baseValue;

            return pub.AsInt32();
        }

        public override object GetRaw()
        {
            return this.enumObject;
        }

        /// <summary>
        /// Enums of 32 bits or less become an int value and 64-bit ones a long value. Unsigned
        /// kinds keep their bit pattern: a uint enum of 4294967295 is stored as -1.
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
                    var num = Convert.ToUInt32(value);
                    return new IntValue((int) num);
                case TypeCode.Int64:
                    return new LongValue(Convert.ToInt64(value));
                case TypeCode.UInt64:
                    return new LongValue((long) Convert.ToUInt64(value));
            }

            // Reached only for type codes outside the integral kinds handled above.
            throw new InvalidOperationException();
        }
    }

    private sealed partial class Int16Value : StackValue
    {
        public override ConvertibleValue ToNumericValue()
        {
            var int32 = this.AsInt32();

            return new IntValue(int32);
        }

        public override uint AsUInt32() => (uint) this.rawShort;
    }

    private sealed partial class PointerValue : StackValue
    {
        private Type pointerType;
        private object rawPointer;

        /// <summary>
        /// A null pointer becomes a zero address so arithmetic still works on it; otherwise the
        /// boxed pointer is unboxed to its raw address.
        /// </summary>
        public override unsafe ConvertibleValue ToNumericValue()
        {
            var iPtr = this.rawPointer;
            IntPtr cb;

            if (iPtr != null)
            {
                var intPtr = this.rawPointer;
                var pointer = Pointer.Unbox(intPtr);

                cb = new IntPtr(pointer);
            }
            else
            {
                cb = IntPtr.Zero;
            }

            return new ArithmeticOps(cb);
        }

        public override void SetValue(object e)
        {
            this.rawPointer = e;
        }

        public override object GetRaw()
        {
            return this.rawPointer;
        }

        public override StackValue Copy()
        {
            var apple = this.rawPointer;

            return new PointerValue(apple, this.pointerType);
        }

        public override Type GetValueType()
        {
            return this.pointerType;
        }
    }

    /// <summary>
    /// Holds a UTF-16 code unit; AsByte and AsSByte keep only the low 8 bits, so 0x0141 gives 0x41.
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
            var sbyteChar = this.rawChar;

            return (sbyte) sbyteChar;
        }

        public override void SetValue(object value)
        {
            var xf = Convert.ToChar(value);

            this.rawChar = xf;
        }

        public override short AsInt16()
        {
            return (short)this.rawChar;
        }

        public override ConvertibleValue ToNumericValue()
        {
            var int32Char = this.AsInt32();

            return new IntValue(int32Char);
        }

        public override byte AsByte()
        {
            return (byte) this.rawChar;
        }

        public override StackValue Copy()
        {
            var jkl = this.rawChar;

            return new CharValue(jkl);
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
    /// Holds an unsigned 64-bit value; the narrower reads truncate to the low bits and the signed
    /// ones reinterpret, so ulong.MaxValue reads as -1 from AsInt64 and AsInt32.
    /// </summary>
    private sealed class BoxingHelper : StackValue
    {
        private ulong rawUInt64;

        public override ulong AsUInt64()
        {
            return this.rawUInt64;
        }

        public override void SetValue(object e)
        {
            var eul = Convert.ToUInt64(e);

            this.rawUInt64 = eul;
        }

        public override byte AsByte()
        {
            var asd = rawUInt64;

            return (byte) asd;
        }

        public override uint AsUInt32()
        {
            var cc = this.rawUInt64;

            return (uint) cc;
        }

        public override long AsInt64()
        {
            var owlsf = this.rawUInt64;

            return (long) owlsf;
        }

        public override sbyte AsSByte()
        {
            return (sbyte) this.rawUInt64;
        }

        /// <summary>
        /// Reinterprets the unsigned value as a long with no range check, so values above
        /// long.MaxValue become negative.
        /// </summary>
        public static StackValue WidenToInt64(StackValue e)
        {
            return new LongValue((long) e.AsUInt64());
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
        /// Arithmetic runs on the signed 64-bit bit pattern, which gives the same low 64 bits for
        /// addition, subtraction and multiplication.
        /// </summary>
        public override ConvertibleValue ToNumericValue()
        {
            var long0 = this.AsInt64();

            return new LongValue(long0);
        }

        public override ushort AsUInt16()
        {
            var clw = this.rawUInt64;

            return (ushort) clw;
        }

        public override StackValue Copy()
        {
            var ulongValue = this.rawUInt64;

            return new BoxingHelper(ulongValue);
        }

        public override Type GetValueType()
        {
            return typeof(ulong);
        }

        public override object GetRaw()
        {
            var result = this.rawUInt64;

            return result;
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
        /// Entries are appended in call order; nothing here sorts them or checks for duplicates.
        /// </summary>
        public void Add(byte kind, int e, int end)
        {
            this.entries.Add(new ExceptionFrame(kind, e, end));
        }
    }
}
