/*
 * Holds a snapshot of nine input flags, three channel flags and a printer sensor pair, serialized
 * to JSON by ToString. Every setter except Printer's is internal, so only this assembly fills the
 * flags.
 */
using OBMENEX.Utils;
using MasterBoard.Model;
using System.Collections.Generic;

namespace MasterBoard
{
    public class SensorStatus
    {
        /// <summary>
        /// Defaults to UpdStatusOffline paired with true, so a snapshot never filled from the
        /// device reports that pair.
        /// </summary>
        public KeyValuePair<SensorPrinter, bool> Printer { get; set; } = new KeyValuePair<SensorPrinter, bool>(SensorPrinter.UpdStatusOffline, true);
        public bool InPut01 { get; internal set; }
        public bool InPut02 { get; internal set; }
        public bool InPut03 { get; internal set; }
        public bool InPut04 { get; internal set; }
        public bool InPut05 { get; internal set; }
        public bool InPut06 { get; internal set; }
        public bool InPut07 { get; internal set; }
        public bool InPut08 { get; internal set; }
        public bool InPut09 { get; internal set; }
        public bool Ch03 { get; internal set; }
        public bool Ch02 { get; internal set; }
        public bool Ch01 { get; internal set; }
        public override string ToString()
        {
            return Extensions.Serialize(this, OBMENEX.Enums.Serializer.Newtonsoft);
        }
    }
}
