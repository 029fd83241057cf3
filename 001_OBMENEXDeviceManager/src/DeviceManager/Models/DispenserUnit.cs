/*
 * One storage slot of a device: its position Index, the denomination Value it holds, its currency
 * and its document type.
 */
using OBMENEX.Enums;
using System;

namespace OBMENEX.DeviceManager.Models
{
    public class DispenserUnit
    {
        public byte Index { get; set; }

        public decimal Value { get; set; }

        public Currency Currency { get; set; }

        public DocumentType DocType { get; set; }
    }
}
