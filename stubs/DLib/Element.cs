// Stand-in for DLib.Element: one numbered element of a D-Level parameter, holding a typed value.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DLib
{
    public class Element
    {
        public Element(uint number, string name, DataType type, int length)
            : this(number, name, type, length, null, null)
        {
        }

        public Element(uint number, string name, DataType type, int length, string format, object value)
        {
            Number = number;
            Name = name;
            Type = type;
            Length = length;
            Format = format;
            Value = value;
        }

        public uint Number { get; private set; }

        public string Name { get; private set; }

        public DataType Type { get; private set; }

        public int Length { get; private set; }

        public string Format { get; private set; }

        public object Value { get; set; }

        public byte[] Bytes
        {
            get { return ToBytes(); }
        }

        /// <summary>The value as the bytes it takes on the wire</summary>
        public byte[] ToBytes()
        {
            object value = Value;
            if (value == null) return new byte[0];
            if (value is byte[]) return (byte[])value;
            if (value is string) return Encoding.ASCII.GetBytes((string)value);
            if (value is byte) return new byte[] { (byte)value };
            if (value is bool) return new byte[] { (byte)((bool)value ? 1 : 0) };
            if (value is ushort) return BitConverter.GetBytes((ushort)value);
            if (value is short) return BitConverter.GetBytes((short)value);
            if (value is uint) return BitConverter.GetBytes((uint)value);
            if (value is int) return BitConverter.GetBytes((int)value);
            if (value is ulong) return BitConverter.GetBytes((ulong)value);
            if (value is long) return BitConverter.GetBytes((long)value);
            if (value is ushort[]) return ((ushort[])value).SelectMany(v => BitConverter.GetBytes(v)).ToArray();
            if (value is uint[]) return ((uint[])value).SelectMany(v => BitConverter.GetBytes(v)).ToArray();
            if (value is Enum) return BitConverter.GetBytes(Convert.ToInt64(value)).Take(Math.Max(1, Math.Min(Length, 8))).ToArray();
            return Encoding.ASCII.GetBytes(value.ToString());
        }
    }

    /// <summary>
    /// Elements of a parameter by number. Reading a number not yet there adds an empty element,
    /// so that a request parameter can be filled element by element.
    /// </summary>
    public class ElementCollection : Dictionary<uint, Element>
    {
        public new Element this[uint number]
        {
            get
            {
                Element element;
                if (!TryGetValue(number, out element))
                {
                    element = new Element(number, string.Empty, DataType.Opaque, 0);
                    base[number] = element;
                }
                return element;
            }
            set { base[number] = value; }
        }
    }
}
