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
        public DParameter(string name, byte[] data)
        {
            Name = name;
            Elements = new ElementCollection();
            if (data != null)
                FromBytes(data);
        }

        public string Name { get; private set; }

        public ElementCollection Elements { get; private set; }

        /// <summary>The device's own parameter of this name (set by the driver): FromBytes splits bytes as its elements are</summary>
        internal DParameter Template { get; set; }

        /// <summary>
        /// The parameter as it goes on the wire: the bytes of its elements, in the order of their numbers, each of the size that
        /// the layout gives where the stand-in knows it (an element not filled: zeros)
        /// </summary>
        public byte[] ToBytes()
        {
            int[] layout;
            Layouts.TryGetValue(Name, out layout);
            return Elements.Values.OrderBy(e => e.Number).SelectMany(e => layout == null || e.Number > layout.Length ? e.ToBytes()
                : e.ToBytes().Concat(new byte[layout[e.Number - 1]]).Take(layout[e.Number - 1])).ToArray();
        }

        /// <summary>
        /// Takes the parameter's bytes as they came on the wire. A parameter whose layout the stand-in knows (A6: 16 unit
        /// flags, then 17 counts of two bytes, each kept as the driver reads it, and what follows in elements of four bytes;
        /// one the device makes itself: as its elements, text, a byte, a count of two bytes or bytes) is split into its
        /// elements; the bytes of any other become element 1.
        /// </summary>
        public void FromBytes(byte[] data)
        {
            Elements.Clear();
            if (data != null && Template != null && Template.ToBytes().Length == data.Length)
            {
                int start = 0;
                foreach (Element element in Template.Elements.Values.OrderBy(e => e.Number))
                {
                    byte[] bytes = data.Skip(start).Take(element.ToBytes().Length).ToArray();
                    start += bytes.Length;
                    object value = element.Value is string ? Encoding.ASCII.GetString(bytes) : element.Value is byte ? (object)bytes[0]
                        : element.Value is ushort ? BitConverter.ToUInt16(bytes, 0) : (object)bytes;
                    Elements[element.Number] = new Element(element.Number, element.Name, element.Type, bytes.Length, element.Format, value);
                }
                return;
            }
            int[] layout;
            if (data != null && Layouts.TryGetValue(Name, out layout) && layout.Sum() <= data.Length)
            {
                int offset = 0;
                for (int i = 0; i < layout.Length; offset += layout[i], i++)
                {
                    object value = layout[i] == 1 ? (object)data[offset] : BitConverter.ToUInt16(data, offset);
                    Elements[(uint)(i + 1)] = new Element((uint)(i + 1), string.Empty, DataType.Opaque, layout[i], null, value);
                }
                for (uint number = (uint)layout.Length + 1; offset + 4 <= data.Length; offset += 4, number++)
                    Elements[number] = new Element(number, string.Empty, DataType.Opaque, 4, null, data.Skip(offset).Take(4).ToArray());
                return;
            }
            Elements[1] = new Element(1, Name, DataType.Opaque, data == null ? 0 : data.Length, null, data);
        }

        /// <summary>
        /// Sizes of the elements of the parameters whose layout the stand-in knows (A1: 35 one-byte settings; A5: the G60's 75
        /// settings as its controller fills them, two bytes at 1, 7, 14, 39 and 43, then the denomination codes of four bytes)
        /// </summary>
        private static readonly Dictionary<string, int[]> Layouts = new Dictionary<string, int[]>
        {
            { "A5", Enumerable.Range(1, 75).Select(n => new[] { 1, 7, 14, 39, 43 }.Contains(n) ? 2 : 1).ToArray() },
            { "A6", Enumerable.Repeat(1, 16).Concat(Enumerable.Repeat(2, 17)).ToArray() },
            { "A1", Enumerable.Repeat(1, 35).ToArray() }
        };

        /// <summary>The parameter as DLib hands it on (its name, the length of its bytes and its bytes), as the D-Level logs keep it</summary>
        public IEnumerator<byte> GetEnumerator()
        {
            byte[] bytes = ToBytes();
            return Encoding.ASCII.GetBytes(Name).Concat(BitConverter.GetBytes(bytes.Length)).Concat(bytes).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Parameters of a command by name. Reading a name not yet there adds an empty parameter, with its elements already
    /// defined where the driver that made the command knows how many the request parameter has (ElementCounts)
    /// </summary>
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
                    int count;
                    ElementCounts.TryGetValue(name, out count);
                    for (uint number = 1; number <= count; number++)
                        parameter.Elements[number] = new Element(number, string.Empty, DataType.Opaque, 0);
                    base[name] = parameter;
                }
                return parameter;
            }
            set { base[name] = value; }
        }

        /// <summary>How many elements each request parameter has (the G60's A5: 75)</summary>
        internal Dictionary<string, int> ElementCounts = new Dictionary<string, int> { { "A5", 75 } };
    }
}
