/*
 * Finds the baud rate of a CAN bus by listening for traffic at each rate given on the command line
 * and printing the first rate that shows traffic. Main reads the channel and the list of rates,
 * maps each rate to a PCAN setting, and calls CountMsg for each one. CountMsg opens the USB
 * adapter at that rate, polls for frames for up to about three seconds, and sends one fixed
 * extended frame if any frame arrived. It then closes the adapter, so each rate starts from a
 * fresh open.
 */
using Peak.Can.Light;
using System;
using System.Linq;
using System.Threading;

namespace PassiveTrafficDetect {
    class Program {
        /// <summary>
        /// Opens the adapter selected by channel, where 2 means the two-channel device and any
        /// other value the one-channel device, and returns how many frames were read. The return
        /// value of Init is discarded.
        /// </summary>
        private static int CountMsg(int channel, Baudrates thisBaudRate) {
            _ = channel == 2 ? PCAN_2USB.Init((ushort)thisBaudRate, 0) : PCAN_USB.Init((ushort)thisBaudRate, 0);

            /* Timeout counter */
            int timeOutWatch = 60;
            // Counts successful reads; the loop stops once it passes 1, so the result is 0, 1 or
            // 2.
            int i = 0;

            /* Read temporary TCLightMsg structure */
            TCLightMsg m;

            /* Compute all messages on bus */
            while (timeOutWatch > 0) {

                    // Each pass makes a single Read attempt; only a result of ERR_OK counts as a
                    // received frame.
                    if (PCANLight.Read(
                            channel == 2 ? HardwareType.USB_2CH : HardwareType.USB_1CH,
                            out m) == CANResult.ERR_OK) {
                        i++;
                    }

                    // Setting the counter to 0 and then decrementing it to -1 ends the loop at
                    // once; for example, frames on the first two polls finish after one pass
                    // without sleeping.
                    if (i > 1) {
                        timeOutWatch = 0;
                    }
                    else {
                        // If fewer than two frames arrive, 60 passes of 50 ms bound the wait at
                        // about 3 seconds.
                        Thread.Sleep(50);
                    }

                    /* Decrement timeout counter */
                    timeOutWatch--;
            }

            /* Detect traffic */
            if (i > 0) {

                // This frame is sent whenever at least one frame was read, including when the
                // count is 1, which Main does not accept.
                TCLightMsg xMsg = new TCLightMsg();
                xMsg.ID = 0x18DFFF01;
                xMsg.Len = 8;
                xMsg.MsgType = MsgTypes.MSGTYPE_EXTENDED;
                xMsg.Data[0] = 0x3F;
                xMsg.Data[1] = 0xFF;
                xMsg.Data[2] = 0xFF;
                xMsg.Data[3] = 0x10;
                xMsg.Data[4] = 0xFF;
                xMsg.Data[5] = 0xFF;
                xMsg.Data[6] = 0xFF;
                xMsg.Data[7] = 0xFF;


                PCANLight.Write(
                channel == 2 ? HardwareType.USB_2CH : HardwareType.USB_1CH,
                xMsg);
            }


            // Closes the same device type that was initialized above.
            if (channel == 2) {
                PCAN_2USB.Close();
            }
            else {
                PCAN_USB.Close();
            }
            return i;
        }

            /// <summary>
            /// Process entry-point function.
            /// </summary>
            /// <param name="args">The arguments from the command line.</param>
            /// <remarks> 
            /// We expect the baudrate option is set.  
            /// Example: -br 125,500,250  
            /// </remarks>
            static void Main(string[] args) {
                /* We expect -channel parameter identifying the CAN bus being scanned. */
                int channelValue = 1;
                // Without -channel, the one-channel device is used.
                if (args.Contains("-channel")) {
                    channelValue = Convert.ToInt32(args[Array.IndexOf(args, "-channel") + 1]);
                }

                if (args.Contains("-br")) {
                    // The value after -br is split on commas, so "125,500" tests 125K and then
                    // 500K in that order.
                    string[] startBaudrates = args[Array.IndexOf(args, "-br") + 1].Split(',');
                    Baudrates br = Baudrates.BAUD_125K;
                    /* For each baud rate value, test for traffic */
                    foreach (string currentBaudRate in startBaudrates) {
                        /* Set new PCAN Baud rate */
                        if (currentBaudRate == "5") {
                            br = Baudrates.BAUD_5K;
                        }
                        else if (currentBaudRate == "10") {
                            br = Baudrates.BAUD_10K;
                        }
                        else if (currentBaudRate == "20") {
                            br = Baudrates.BAUD_20K;
                        }
                        else if (currentBaudRate == "100") {
                            br = Baudrates.BAUD_100K;
                        }
                        else if (currentBaudRate == "125") {
                            br = Baudrates.BAUD_125K;
                        }
                        else if (currentBaudRate == "250") {
                            br = Baudrates.BAUD_250K;
                        }
                        else if (currentBaudRate == "500") {
                            br = Baudrates.BAUD_500K;
                        }
                        else if (currentBaudRate == "1000") {
                            br = Baudrates.BAUD_1M;
                        }
                        else {
                            // Values outside the listed set, such as "50", are skipped without
                            // opening the adapter.
                            continue;
                        }
                        /* end new PCAN BAUD rate setting */


                        if (CountMsg(channelValue, br) > 1) {
                            Console.WriteLine(currentBaudRate);
                            // Later rates in the list are not tested once one rate has matched.
                            break; /* once we have found a baudrate we are done */
                        }
                    }
            }
        }
    }
}
