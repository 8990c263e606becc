// Stand-in for PEAK-System's PCAN-Light driver (namespace Peak.Can.Light) and the USB CAN adapters and bus
// behind it, which these machines lack. Only what Program.cs calls. Each adapter's bus is a text file named
// by the variable PCAN_USB_1CH or PCAN_USB_2CH: its first line is the bus's rate as a Baudrates name, each
// further line one frame, its ID and then its data bytes, in hex.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Peak.Can.Light {
    public enum Baudrates : ushort {
        BAUD_5K = 5, BAUD_10K = 10, BAUD_20K = 20, BAUD_100K = 100,
        BAUD_125K = 125, BAUD_250K = 250, BAUD_500K = 500, BAUD_1M = 1000
    }

    public enum CANResult { ERR_OK, ERR_RCVEMPTY, ERR_NOADAPTER, ERR_HWINUSE }

    public enum MsgTypes : byte { MSGTYPE_EXTENDED = 2 }

    public enum HardwareType { USB_1CH, USB_2CH }

    public class TCLightMsg {
        public uint ID;
        public byte Len;
        public MsgTypes MsgType;
        public byte[] Data = new byte[8];
    }

    /// <summary>The one-channel USB adapter.</summary>
    public static class PCAN_USB {
        public static CANResult Init(ushort baudrate, int msgType) => PCANLight.Open(HardwareType.USB_1CH, baudrate);
        public static CANResult Close() => PCANLight.Close(HardwareType.USB_1CH);
    }

    /// <summary>The two-channel USB adapter.</summary>
    public static class PCAN_2USB {
        public static CANResult Init(ushort baudrate, int msgType) => PCANLight.Open(HardwareType.USB_2CH, baudrate);
        public static CANResult Close() => PCANLight.Close(HardwareType.USB_2CH);
    }

    public static class PCANLight {
        /* Frames not yet read on each open adapter */
        private static readonly Dictionary<HardwareType, Queue<TCLightMsg>> received = new();

        internal static CANResult Open(HardwareType hw, ushort baudrate) {
            /* An adapter still open keeps its rate and frames until Close */
            if (received.ContainsKey(hw)) {
                return CANResult.ERR_HWINUSE;
            }
            string bus = Environment.GetEnvironmentVariable(hw == HardwareType.USB_1CH ? "PCAN_USB_1CH" : "PCAN_USB_2CH");
            if (string.IsNullOrEmpty(bus)) {
                return CANResult.ERR_NOADAPTER;
            }
            string[] lines = File.ReadAllLines(bus).Where(l => l.Trim() != "").ToArray();
            var frames = new Queue<TCLightMsg>();
            /* An adapter at another rate than the bus's receives nothing */
            if ((ushort)Enum.Parse<Baudrates>(lines[0].Trim()) == baudrate) {
                foreach (string line in lines.Skip(1)) {
                    string[] hex = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    var m = new TCLightMsg { ID = Convert.ToUInt32(hex[0], 16), Len = (byte)(hex.Length - 1) };
                    for (int b = 1; b < hex.Length; b++) {
                        m.Data[b - 1] = Convert.ToByte(hex[b], 16);
                    }
                    frames.Enqueue(m);
                }
            }
            received[hw] = frames;
            return CANResult.ERR_OK;
        }

        internal static CANResult Close(HardwareType hw) {
            received.Remove(hw);
            return CANResult.ERR_OK;
        }

        public static CANResult Read(HardwareType hw, out TCLightMsg msg) {
            msg = null;
            if (!received.TryGetValue(hw, out var frames)) {
                return CANResult.ERR_NOADAPTER;
            }
            return frames.TryDequeue(out msg) ? CANResult.ERR_OK : CANResult.ERR_RCVEMPTY;
        }

        public static CANResult Write(HardwareType hw, TCLightMsg msg) {
            if (!received.ContainsKey(hw)) {
                return CANResult.ERR_NOADAPTER;
            }
            Console.Error.WriteLine($"{hw} sent {msg.ID:X8} {string.Join(" ", msg.Data.Take(msg.Len).Select(b => b.ToString("X2")))}");
            return CANResult.ERR_OK;
        }
    }
}
