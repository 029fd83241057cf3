/*
 * Holds the result of one controller operation or event: a success flag, any exception, the raw
 * buffer, sensor data and the changed sensor. ToString serializes it with Newtonsoft.
 */
using OBMENEX.Utils;
using MasterBoard.Model;
using System;
using System.Collections.Generic;

namespace MasterBoard
{
    public class Response
    {
        public DeviceActions DeviceAction { get; internal set; }
        public KeyValuePair<Sensor, bool> SensorChange { get; internal set; }
        public SensorStatus SensorStatus { get; set; } = new SensorStatus();
        public bool Ok { get; internal set; }
        public byte OutLight { get; internal set; }
        public Exception Error { get; internal set; }
        public byte[] Buffer { get; internal set; }
        /// <summary>
        /// Under Json.NET's ShouldSerialize convention, Buffer is never written when the object is
        /// serialized.
        /// </summary>
        public bool ShouldSerializeBuffer() => false;
        public override string ToString() => Extensions.Serialize(this, OBMENEX.Enums.Serializer.Newtonsoft);
    }
}
