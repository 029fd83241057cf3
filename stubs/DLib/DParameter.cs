// Stand-in for DLib.DParameter: a named D-Level parameter (A0, F0, GX, ...) made of numbered elements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DLib
{
    public class DParameter : IEnumerable<byte>
    {
        private enum ValueKind : byte { None, Bytes, Text, Byte, UShort, UInt, Int, UShorts, Bool }

        public DParameter(string name, byte[] data)
        {
            Name = name;
            Elements = new ElementCollection();
            if (data != null)
                FromBytes(data);
        }

        public string Name { get; private set; }

        public ElementCollection Elements { get; private set; }

        /// <summary>
        /// The elements as bytes: for each element its number, the kind of its value, the length and the value bytes
        /// </summary>
        public byte[] ToBytes()
        {
            List<byte> bytes = new List<byte>();
            foreach (Element element in Elements.Values.OrderBy(e => e.Number))
            {
                byte[] value = element.ToBytes();
                bytes.AddRange(BitConverter.GetBytes(element.Number));
                bytes.Add((byte)KindOf(element.Value));
                bytes.AddRange(BitConverter.GetBytes((ushort)value.Length));
                bytes.AddRange(value);
            }
            return bytes.ToArray();
        }

        /// <summary>Reads the elements back from bytes made by ToBytes</summary>
        public void FromBytes(byte[] data)
        {
            Elements.Clear();
            int i = 0;
            while (data != null && i + 7 <= data.Length)
            {
                uint number = BitConverter.ToUInt32(data, i);
                ValueKind kind = (ValueKind)data[i + 4];
                int length = Math.Min(BitConverter.ToUInt16(data, i + 5), data.Length - i - 7);
                byte[] value = new byte[length];
                Buffer.BlockCopy(data, i + 7, value, 0, length);
                i += 7 + length;
                Elements[number] = new Element(number, string.Empty, DataType.Opaque, length, null, ValueOf(kind, value));
            }
        }

        public IEnumerator<byte> GetEnumerator()
        {
            return ((IEnumerable<byte>)ToBytes()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static ValueKind KindOf(object value)
        {
            if (value == null) return ValueKind.None;
            if (value is string) return ValueKind.Text;
            if (value is byte) return ValueKind.Byte;
            if (value is ushort) return ValueKind.UShort;
            if (value is uint) return ValueKind.UInt;
            if (value is int) return ValueKind.Int;
            if (value is ushort[]) return ValueKind.UShorts;
            if (value is bool) return ValueKind.Bool;
            return ValueKind.Bytes;
        }

        private static object ValueOf(ValueKind kind, byte[] value)
        {
            switch (kind)
            {
                case ValueKind.None: return null;
                case ValueKind.Text: return Encoding.ASCII.GetString(value);
                case ValueKind.Byte: return value.Length > 0 ? value[0] : (byte)0;
                case ValueKind.UShort: return value.Length >= 2 ? BitConverter.ToUInt16(value, 0) : (ushort)0;
                case ValueKind.UInt: return value.Length >= 4 ? BitConverter.ToUInt32(value, 0) : 0u;
                case ValueKind.Int: return value.Length >= 4 ? BitConverter.ToInt32(value, 0) : 0;
                case ValueKind.UShorts:
                    return Enumerable.Range(0, value.Length / 2).Select(n => BitConverter.ToUInt16(value, n * 2)).ToArray();
                case ValueKind.Bool: return value.Length > 0 && value[0] != 0;
                default: return value;
            }
        }
    }

    /// <summary>Parameters of a command by name. Reading a name not yet there adds an empty parameter.</summary>
    public class ParameterCollection : Dictionary<string, DParameter>
    {
        public new DParameter this[string name]
        {
            get
            {
                DParameter parameter;
                if (!TryGetValue(name, out parameter))
                {
                    parameter = new DParameter(name, null);
                    base[name] = parameter;
                }
                return parameter;
            }
            set { base[name] = value; }
        }
    }
}
