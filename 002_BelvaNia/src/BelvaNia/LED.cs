/*
 * Lights an LED by setting a serial port's control lines. Each LED picks a driver through
 * PortGroup and one of two static pin patterns through PinSetting: pattern 0 covers RTS and CTS
 * flow, and pattern 1 covers DTR and DSR flow. The first LED constructor fills the On and Off
 * patterns once, and all LEDs share them. Init turns the LED off, and GetStatus reads the pins
 * back and compares them with the On pattern.
 */
using System;
using System.Collections.Generic;
using DLib;

namespace BelvaNia
{
    internal abstract class LED : BoardFeature
    {
        /// <summary>
        /// Indexes the two-element pattern arrays, so only 0 and 1 are valid; any other value
        /// throws IndexOutOfRangeException.
        /// </summary>
        protected UInt32 PinSetting;
        protected static bool preInitialized = false;
        static SerialPinStates[] OnPinStates = { new SerialPinStates(), new SerialPinStates() };
        static SerialPinStates[] OffPinStates =  {new SerialPinStates(), new SerialPinStates()};
        /// <summary>
        /// Sets LED1 defaults, which subclass constructors overwrite after this runs.
        /// </summary>
        public LED()
        {
            this.Device = AlarmBoardDevice.LED1;
            this.PortGroup = 0;
            this.CanSet = true;
            if (!LED.preInitialized)
            {
                OnPinStates[0].CtsFlow = true;
                OnPinStates[0].RtsControl = SerialRtsControl.Enable;
                OnPinStates[1].DsrFlow = true;
                OnPinStates[1].DtrControl = SerialDtrControl.Enable;
                OffPinStates[0].CtsFlow = false;
                OffPinStates[0].RtsControl = SerialRtsControl.Disable;
                OffPinStates[1].DsrFlow = false;
                OffPinStates[1].DtrControl = SerialDtrControl.Disable;
                LED.preInitialized = true;
            }


        }

        /// <summary>
        /// Leaves the LED Off once Init finishes.
        /// </summary>
        public override void Init(Dictionary<UInt32, ISerialPinDriver> ports)
        {
            base.Init(null);
            this.SetStatus(AlarmBoardDeviceStatus.Off, ports);
        }

        /// <summary>
        /// Applies the Off pattern for Off and the On pattern for any other status. It returns true
        /// without checking the driver's Set.
        /// </summary>
        public override bool SetStatus(AlarmBoardDeviceStatus status, Dictionary<UInt32, ISerialPinDriver> ports)
        {
            bool ok = true;
            base.LogIn(status);

            ISerialPinDriver spd = ports[this.PortGroup];
            if (status == AlarmBoardDeviceStatus.Off)
            {
                spd.Set(OffPinStates[(int)this.PinSetting]);
            }
            else
            {
                spd.Set(OnPinStates[(int)this.PinSetting]);
            }
            return ok;
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the test is two alternatives. It is On for
        /// pattern 0 when CtsFlow is set and RtsControl is Enable, and for pattern 1 when DsrFlow
        /// is set and DtrControl is Enable. The Change flags of the On pattern select which
        /// alternative can match, and a failed read leaves the status Off.
        /// </summary>
        public override bool GetStatus(out AlarmBoardDeviceStatus status, Dictionary<UInt32, ISerialPinDriver> ports)
        {
            status = AlarmBoardDeviceStatus.Off;
            SerialPinStates ps = new SerialPinStates();
            if (ports[this.PortGroup].Read(ref ps))
            {
                SerialPinStates onPin = OnPinStates[(int)PinSetting];
                if (onPin.ChangeCtsFlow && ps.CtsFlow && onPin.ChangeRtsControl && ps.RtsControl == SerialRtsControl.Enable
                    || onPin.ChangeDsrFlow && ps.DsrFlow && onPin.ChangeDtrControl && ps.DtrControl == SerialDtrControl.Enable)
                {
                    status = AlarmBoardDeviceStatus.On;
                }

            }
            base.LogOut(status);
            return true;
        }

    }
}
