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

        /// <summary>The parameter as it goes on the wire: the bytes of its elements, in the order of their numbers</summary>
        public byte[] ToBytes()
        {
            return Elements.Values.OrderBy(e => e.Number).SelectMany(e => e.ToBytes()).ToArray();
        }

        /// <summary>
        /// Takes the parameter's bytes as they came on the wire. The stand-in knows no layouts of the device's
        /// parameters: the bytes become element 1.
        /// </summary>
        public void FromBytes(byte[] data)
        {
            Elements.Clear();
            Elements[1] = new Element(1, Name, DataType.Opaque, data == null ? 0 : data.Length, null, data);
        }

        public IEnumerator<byte> GetEnumerator()
        {
            return ((IEnumerable<byte>)ToBytes()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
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
