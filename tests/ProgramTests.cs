/*
 * Runs the built program as a separate dotnet process, with one adapter variable pointing at a
 * temporary bus file whose first line is the bus rate and whose other lines are hex frames.
 * Standard output holds the rate the scan found, and standard error holds one line for each frame
 * an adapter wrote.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace PassiveTrafficDetect.Tests {
    /// <summary>Runs the built program as its users do, on a bus file that each test writes.</summary>
    public class ProgramTests {
        /// <summary>
        /// Tests match this after the adapter name, as in "USB_1CH sent 18DFFF01 …", so they also
        /// check which adapter sent the frame.
        /// </summary>
        const string Request = "sent 18DFFF01 3F FF FF 10 FF FF FF FF";
        /// <summary>
        /// Two frames count as traffic at a rate; the one-frame test shows a single frame does not.
        /// </summary>
        static readonly string[] TwoFrames = { "18FEF100 FF FF FF FF FF FF FF FF", "0CF00400 F0 7D 7D 00 00 00 F0 FF" };

        static (string Out, string Err) Run(string args, string adapterVariable, string rate, params string[] frames) {
            string bus = Path.GetTempFileName();
            File.WriteAllLines(bus, new[] { rate }.Concat(frames));
            var start = new ProcessStartInfo("dotnet", "PassiveTrafficDetect.dll " + args) {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Both variables are removed so an inherited value cannot open the other adapter; only
            // the named one gets the bus.
            start.Environment.Remove("PCAN_USB_1CH");
            start.Environment.Remove("PCAN_USB_2CH");
            start.Environment[adapterVariable] = bus;
            using var program = Process.Start(start);
            // Standard error is drained asynchronously while standard output is read, so neither
            // full pipe can stall the child.
            var err = program.StandardError.ReadToEndAsync();
            string output = program.StandardOutput.ReadToEnd().Trim();
            program.WaitForExit();
            File.Delete(bus);
            return (output, err.Result);
        }

        [Fact]
        public void OneChannelScanPrintsFirstRateWithTrafficAndSendsRequest() {
            var (output, err) = Run("-br 125,250,500", "PCAN_USB_1CH", "BAUD_250K", TwoFrames);
            Assert.Equal("250", output);
            Assert.Contains("USB_1CH " + Request, err);
        }

        [Fact]
        public void ChannelTwoScansTheTwoChannelAdapterOnly() {
            var (output, err) = Run("-channel 2 -br 250,500", "PCAN_USB_2CH", "BAUD_500K", TwoFrames);
            Assert.Equal("500", output);
            Assert.Contains("USB_2CH " + Request, err);

            // With the bus only on the one-channel variable, the two-channel adapter reports no
            // adapter and nothing is printed.
            Assert.Equal("", Run("-channel 2 -br 500", "PCAN_USB_1CH", "BAUD_500K", TwoFrames).Out);
        }

        [Fact]
        public void OneFrameSendsRequestButIsNoFoundRate() {
            var (output, err) = Run("-br 250", "PCAN_USB_1CH", "BAUD_250K", TwoFrames[0]);
            Assert.Equal("", output);
            Assert.Contains("USB_1CH " + Request, err);
        }

        [Fact]
        public void BusAtNoListedRatePrintsAndSendsNothing() {
            // The stub delivers no frames at a rate other than the bus's, so 125 sees no traffic
            // and no request goes out.
            var (output, err) = Run("-br 125", "PCAN_USB_1CH", "BAUD_1M", TwoFrames);
            Assert.Equal("", output);
            Assert.DoesNotContain(Request, err);
        }

        [Theory]
        [InlineData("5", "BAUD_5K")]
        [InlineData("10", "BAUD_10K")]
        [InlineData("20", "BAUD_20K")]
        [InlineData("100", "BAUD_100K")]
        [InlineData("125", "BAUD_125K")]
        [InlineData("250", "BAUD_250K")]
        [InlineData("500", "BAUD_500K")]
        [InlineData("1000", "BAUD_1M")]
        public void EachRateStringSelectsItsOwnRate(string rate, string busRate) {
            Assert.Equal(rate, Run("-br " + rate, "PCAN_USB_1CH", busRate, TwoFrames).Out);
        }
    }
}
