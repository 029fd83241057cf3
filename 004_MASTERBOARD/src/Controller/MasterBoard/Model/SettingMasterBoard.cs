using System;

namespace MasterBoard.Model
{
    public class SettingMasterBoard
    {
        public DeviceAddress DeviceAddress { get; set; }
        public DeviceOptions DeviceOptions { get; set; }
        public OUTS Out { get; set; }
        public Color Color { get; set; }
        public UInt16 OnTime { get; set; }
        public UInt16 OffTime { get; set; }
    }
}
