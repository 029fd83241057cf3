using OBMENEX.Enums;
using System;

namespace OBMENEX.Models
{
    public class Document : ICloneable
    {
        public decimal Value { get; set; }
        public int Count { get; set; }
        public DocumentType Type { get; set; }
        public Currency Currency { get; set; }
        public bool Inserted { get; set; }
        public string ContainerId { get; set; }

        public Document()
        { }

        public object Clone() => MemberwiseClone();

        public override string ToString() => $"{Type} {Value} {Currency} x{Count}, {(Inserted ? "inserted" : "withdrawn")}, container: {ContainerId}";
    }
}
