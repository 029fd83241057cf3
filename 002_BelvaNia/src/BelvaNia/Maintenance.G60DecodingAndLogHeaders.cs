/*
 * Turns runs of G60 parameter elements into tab-indented text lines and declares byte-packed
 * structs shaped like binary log record headers. Each decode method reads a fixed count of
 * consecutive elements starting at the index the caller passes. It converts each value and appends
 * one formatted line per element to the caller's list, so calls made in turn on one list build a
 * report in call order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DLib;
using BelvaNia.ModelEnums.G60;
using Microsoft.SqlServer.Server;

namespace BelvaNia
{
public partial class Maintenance : IMaintenance
{
    /// <summary>
    /// Covers six elements, uiStartingIndex to uiStartingIndex + 5. Each value prints as its
    /// FeedingPosition name, or as the plain number when no member matches.
    /// </summary>
    private void DecodeFeedingPrioritiesG60(DParameter par, UInt32 uiStartingIndex, ref List<string> decoded)
    {
        for (UInt32 uiIndex = 0; uiIndex < 6;++uiIndex)
        {
            decoded.Add(string.Format("\tPriority of Feeding{0}:\t{1}", uiIndex,
                (FeedingPosition)Convert.ToInt32(par.Elements[uiStartingIndex  + uiIndex].Value)));
        }
    }

    /// <summary>
    /// Same pattern as the feeding list, over four elements printed as StoringPosition values.
    /// </summary>
    private void DecodeStoringPrioritiesG60(DParameter par, UInt32 uiStartingIndex, ref List<string> decoded)
    {
        for (UInt32 uiIndex = 0; uiIndex < 4; ++uiIndex)
        {
            decoded.Add(string.Format("\tPriority of Storing{0}:\t{1}", uiIndex,
                (StoringPosition)Convert.ToInt32(par.Elements[uiStartingIndex + uiIndex].Value )));
        }
    }

    private void DecodeDamageLevelsG60(DParameter par, UInt32 uiStartingIndex, ref List<string> decoded)
    {
        for (UInt32 uiIndex = 0; uiIndex < 16; ++uiIndex)
        {
            // The element at offset 14 holds the serial number comparison mode, so no damage label
            // 0F is printed. Labels are the offset plus one in two hex digits, so offset 9 gives
            // DamagedLevel0A.
            if (uiIndex != 14)
            {
                decoded.Add(string.Format("\tDamagedLevel{0:X2}Detection:\t0x{1:X2}", uiIndex + 1,
                    Convert.ToByte(par.Elements[uiStartingIndex + uiIndex].Value)));
            }
            else
            {
                decoded.Add(string.Format("\tSerail Number Comparsion Mode:\t{0}",
                    (SerailNumberComparsionModes) Convert.ToInt16(par.Elements[uiStartingIndex + uiIndex].Value)));
            }
            
        }
    }

    /// <summary>
    /// Pack = 1 removes padding, giving a marshaled size of 8+1+1+4+2+4 = 20 bytes. The two lengths
    /// stay as raw 4-byte arrays.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct CCTLogHeader
    {
        public long Timestamp;
        public byte PacketType;
        public byte DataType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] TotalDataLength;
        public UInt16 Command;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] DataLength;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct CLCommandLogHeader
    {
        public Int32 CommandType;
        public byte Async;
        public Double Amount;
        public byte Finish;
        public Int32 CashUnitCount;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct CLNDAHeader
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.U1)]
        public byte[] Currency;
        public Double Denomination;
        public UInt32 Amount;
        public Int32 DeviceType;
    }

    /// <summary>
    /// Packed marshaled size is 5×4 + 3 + 8 + 7×4 = 59 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct CLCUHeader
    {
        public Int32 DeviceType;
        public Int32 Position;
        public Int32 Status;
        public Int32 Capacity;
        public Int32 Mode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.U1)]
        public byte[] CurrencyCode;
        public Double Denomination;
        public Int32 Count;
        public Int32 MaximumCount;
        public Int32 DispensedCount;
        public Int32 CashInCount;
        public Int32 PresentedCount;
        public Int32 RejectCount;
        public Int32 RetractedCount;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct CLLogHeader
    {
        public byte PacketType;
        public long Timestamp;
    }

    private enum DrawElementType
    {
        Circle, Line, Triangle, Box, CircleHollow, TriangleHollow, BoxHollow
    }
}
}
