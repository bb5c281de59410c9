using System;

public partial class DynamicInvoker
{
    /// <summary>
    /// The base of every typed value. Each As* reads GetRaw() through Convert; the typed values
    /// override what they hold themselves.
    /// </summary>
    private abstract class StackValue
    {
        /// <summary>
        /// A separate int slot, read and written only through GetStoredInt and SetStoredInt; no As*
        /// reader looks at it.
        /// </summary>
        private int storedInt;

        public int GetStoredInt() => storedInt;

        public void SetStoredInt(int value) => storedInt = value;

        /// <summary>
        /// When a subclass overrides neither GetValue nor GetRaw, GetRaw returns null, and Convert
        /// turns null into zero, so every As* reader gives 0 and IsNonZero gives false.
        /// </summary>
        public virtual object GetValue() => null;

        public virtual object GetRaw() => GetValue();

        /// <summary>
        /// The base ignores the value, so SetValue stores something only in subclasses that
        /// override SetRaw or SetValue.
        /// </summary>
        public virtual void SetRaw(object value)
        {
        }

        public virtual void SetValue(object value) => SetRaw(value);

        /// <summary>
        /// MemberwiseClone is shallow: fields holding references are shared between the copy and
        /// the original.
        /// </summary>
        public virtual StackValue Copy() => (StackValue) MemberwiseClone();

        public virtual StackValue CloneCell() => Copy();

        /// <summary>
        /// Returns null when GetRaw is null. For IntValue this is Int32; for ArithmeticOps it is
        /// Int64, because its GetRaw hands out the address as a long.
        /// </summary>
        public virtual Type GetValueType() => GetRaw()?.GetType();

        public virtual Type ElementType() => GetValueType();

        /// <summary>
        /// Tested through AsDouble, so a long such as 1 becomes 1.0 and counts as non-zero.
        /// </summary>
        public virtual bool IsNonZero() => AsDouble() != 0;

        public abstract ConvertibleValue ToNumericValue();

        /// <summary>
        /// Each Convert call throws OverflowException when the raw value is out of range; for
        /// example, new IntValue(300).AsByte() throws.
        /// </summary>
        public virtual sbyte AsSByte() => Convert.ToSByte(GetRaw());

        public virtual byte AsByte() => Convert.ToByte(GetRaw());

        public virtual char AsChar() => Convert.ToChar(GetRaw());

        public virtual short AsInt16() => Convert.ToInt16(GetRaw());

        public virtual ushort AsUInt16() => Convert.ToUInt16(GetRaw());

        public virtual int AsInt32() => Convert.ToInt32(GetRaw());

        public virtual uint AsUInt32() => Convert.ToUInt32(GetRaw());

        public virtual long AsInt64() => Convert.ToInt64(GetRaw());

        public virtual ulong AsUInt64() => Convert.ToUInt64(GetRaw());

        public virtual float AsSingle() => Convert.ToSingle(GetRaw());

        public virtual double AsDouble() => Convert.ToDouble(GetRaw());

        public virtual short ToInt16() => AsInt16();

        public virtual ushort ToUInt16() => AsUInt16();

        /// <summary>
        /// new IntPtr(long) throws OverflowException in a 32-bit process when the value does not
        /// fit.
        /// </summary>
        public virtual IntPtr ToIntPtr() => new IntPtr(AsInt64());

        /// <summary>
        /// Goes through Convert.ToUInt64, so a negative raw value, such as IntValue(-1), throws
        /// OverflowException instead of wrapping.
        /// </summary>
        public virtual UIntPtr ToUIntPtr() => new UIntPtr(AsUInt64());
    }

    /// <summary>
    /// A value that arithmetic works on directly.
    /// </summary>
    private abstract class ConvertibleValue : StackValue
    {
        /// <summary>
        /// Already numeric, so no conversion or copy is made.
        /// </summary>
        public override ConvertibleValue ToNumericValue() => this;
    }

    private sealed class IntValue : ConvertibleValue
    {
        private int rawInt;

        /// <summary>
        /// Boxing the int lets every inherited As* reader convert it.
        /// </summary>
        public override object GetRaw() => rawInt;

        public IntValue(int value)
        {
            rawInt = value;
        }
    }

    private sealed class LongValue : ConvertibleValue
    {
        private long rawLong;

        public override object GetRaw() => rawLong;

        public LongValue(long value)
        {
            rawLong = value;
        }
    }

    /// <summary>
    /// A native address as a number.
    /// </summary>
    private sealed class ArithmeticOps : ConvertibleValue
    {
        private IntPtr rawAddress;

        /// <summary>
        /// The address is boxed as a long, so AsInt32 on an address above int.MaxValue throws
        /// OverflowException.
        /// </summary>
        public override object GetRaw() => rawAddress.ToInt64();

        public ArithmeticOps(IntPtr address)
        {
            rawAddress = address;
        }
    }

    private sealed partial class BinaryOps
    {
        private double rawDouble;

        public BinaryOps(double value)
        {
            rawDouble = value;
        }
    }

    private sealed partial class Int16Value
    {
        private short rawShort;
    }

    private sealed partial class PointerValue
    {
        public PointerValue(object pointer, Type type)
        {
            rawPointer = pointer;
            pointerType = type;
        }
    }

    private sealed partial class EnumValue
    {
        public EnumValue(Enum value)
        {
            SetValue(value);
        }
    }

    /// <summary>
    /// One exception clause: its kind and the offsets where it starts and ends.
    /// </summary>
    private struct ExceptionFrame
    {
        /// <summary>
        /// The kind is stored as it is given; no value is checked here.
        /// </summary>
        private byte kind;
        private int start;
        private int end;

        public ExceptionFrame(byte kind, int start, int end)
        {
            this.kind = kind;
            this.start = start;
            this.end = end;
        }
    }
}
