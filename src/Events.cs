/*
 * Event argument types that carry what the serial worker decodes from the device: sample arrays,
 * GPIO bits, gain indices and error kinds. The packet and GPIO argument types split one status
 * byte the same way, bits 0–2 as pin levels and bits 4–6 as pin directions, so each of those
 * properties is 0 or 1.
 */
using System;

namespace SpiderLibrary
{
    public class SerialPacketReceivedEventArgs : EventArgs
    {
        public double[] Voltage_InGaAs_array { get; }
        public double[] Voltage_Si_array { get; }
        public byte status_GPIO1 { get; }
        public byte status_GPIO2 { get; }
        public byte status_GPIO3 { get; }
        public byte dir_GPIO1 { get; }
        public byte dir_GPIO2 { get; }
        public byte dir_GPIO3 { get; }
        public byte gain_index_Si { get; }
        public byte gain_index_InGaAs { get; }
        /// <summary>
        /// Stores the given arrays themselves, not copies. Example: status_gpio 0x52 gives
        /// status_GPIO2 = 1 and dir_GPIO1 = dir_GPIO3 = 1, while bits 3 and 7 are ignored. The
        /// InGaAs array comes first in the parameter list.
        /// </summary>
        public SerialPacketReceivedEventArgs(double[] ingaas_data, double[] si_data, byte status_gpio, byte gain_si, byte gain_ingaas)
        {
            Voltage_Si_array = si_data;
            Voltage_InGaAs_array = ingaas_data;
            status_GPIO1 = (byte)(status_gpio & 0x01);
            status_GPIO2 = (byte)(status_gpio >> 1 & 0x01);
            status_GPIO3 = (byte)(status_gpio >> 2 & 0x01);
            dir_GPIO1 = (byte)(status_gpio >> 4 & 0x01);
            dir_GPIO2 = (byte)(status_gpio >> 5 & 0x01);
            dir_GPIO3 = (byte)(status_gpio >> 6 & 0x01);
            gain_index_Si = gain_si;
            gain_index_InGaAs = gain_ingaas;
        }
    }

    public class GainChangedEventArgs : EventArgs
    {
        public byte ReceivedData { get; }
        public GainChangedEventArgs(byte data)
        {
            ReceivedData = data;
        }
    }

    public class GPIOChangedEventArgs : EventArgs
    {
        public byte status_GPIO1 { get; }
        public byte status_GPIO2 { get; }
        public byte status_GPIO3 { get; }
        public byte dir_GPIO1 { get; }
        public byte dir_GPIO2 { get; }
        public byte dir_GPIO3 { get; }
        /// <summary>
        /// Decodes the same way as the packet arguments. The shift binds tighter than &amp;, so
        /// data &gt;&gt; 4 &amp; 0x01 reads bit 4.
        /// </summary>
        public GPIOChangedEventArgs(byte data)
        {
            status_GPIO1 = (byte)(data & 0x01);
            status_GPIO2 = (byte)(data >> 1 & 0x01);
            status_GPIO3 = (byte)(data >> 2 & 0x01);

            dir_GPIO1 = (byte)(data >> 4 & 0x01);
            dir_GPIO2 = (byte)(data >> 5 & 0x01);
            dir_GPIO3 = (byte)(data >> 6 & 0x01);
        }
    }

    public class SerialErrorEventArgs : EventArgs
    {
        public SpiderClass.SerialErrors Error { get; }
        public SerialErrorEventArgs(SpiderClass.SerialErrors error)
        {
            Error = error;
        }
    }
}
