/*
 * Exercises DigitalPenHID against its native library: penSend plays a pen's messages, while
 * penHoverMode and penDataRequests read back what the library was told. One fixture holds the
 * process-wide instance for all tests. Handlers added to its events stay attached across tests, so
 * each test keeps its own list and pen serial.
 */
namespace DrateRo.HID.Tests {
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using Xunit;

    // The instance is one per process: the null and empty calls come first, before one is made.
    public class PenFixture {
        /// <summary>
        /// Field initializers run in declaration order, which is what puts these two calls before
        /// Pen; moving Pen up would test them with an instance already made.
        /// </summary>
        public readonly DigitalPenHID FromNull = DigitalPenHID.GetInstance(null);
        public readonly DigitalPenHID FromEmpty = DigitalPenHID.GetInstance(new sbyte[0]);
        public readonly DigitalPenHID Pen = DigitalPenHID.GetInstance(new sbyte[] { 1, -2, 3 });
    }

    /// <summary>
    /// xUnit builds a new object of this class for each test but shares one PenFixture, so the
    /// constructor runs before every test.
    /// </summary>
    public class DigitalPenHIDTests : IClassFixture<PenFixture> {
        // The pen's side of the stand-in for DrateRo.dll.
        [DllImport("DrateRo.dll", CallingConvention=CallingConvention.Cdecl)]
        private static extern void penSend (string message);
        [DllImport("DrateRo.dll", CallingConvention=CallingConvention.Cdecl)]
        private static extern int penHoverMode (string serial);
        [DllImport("DrateRo.dll", CallingConvention=CallingConvention.Cdecl)]
        private static extern int penDataRequests (string serial);

        readonly PenFixture fixture;
        readonly DigitalPenHID pen;

        public DigitalPenHIDTests (PenFixture fixture) {
            this.fixture = fixture;
            pen = fixture.Pen;
            // The result is not checked here; StartIsRefusedByTheLicenceCheck asserts what Start
            // returns for this licence.
            pen.Start();
        }

        [Fact]
        public void GetInstanceNeedsLicenceBytesAndGivesTheOneInstance () {
            Assert.Null(fixture.FromNull);
            Assert.Null(fixture.FromEmpty);
            Assert.NotNull(pen);
            // A second call with a different licence still yields the same object.
            Assert.Same(pen, DigitalPenHID.GetInstance(new sbyte[] { 9 }));
        }

        [Fact]
        public void StartIsRefusedByTheLicenceCheck () {
            Assert.Equal(ERROR_CODE.ERROR_LICENSE_VALIDATION_FAILED, pen.Start());
        }

        [Fact]
        public void PenMessagesRaiseTheirEvents () {
            var got = new List<string>();
            ulong connectTime = 0;
            pen.PenConnected += (t, s, type) => { connectTime = t; got.Add($"connect {s} {type}"); };
            pen.PenDisconnect += (t, s, type) => got.Add($"disconnect {s} {type}");
            pen.PenDown += (t, s, type) => got.Add($"down {s} {type}");
            pen.PenUp += (t, s, type) => got.Add($"up {s} {type}");
            pen.PenError += (t, s, type) => got.Add($"error {s} {type}");
            pen.PenBatteryWarning += (t, s, type) => got.Add($"battery-warning {s} {type}");
            pen.PenNewPage += (t, s, type, page) => got.Add($"page {s} {type} {page}");
            pen.PenCoordinate += (t, s, type, page, x, y, force) => got.Add($"coordinate {s} {type} {page} {x} {y} {force}");
            pen.PenInfo += (t, s, type, product, address, sw, hw, pid, vid) => got.Add($"info {s} {type} {product} {address} {sw} {hw} {pid} {vid}");

            // Bracketing penSend with two clock reads checks that PenConnected fires during the
            // call with a Unix time in milliseconds.
            ulong before = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Connect fields are serial, pen type, battery capacity and memory fill level, as the
            // capacity and fill-level tests read back 55 and 42.
            penSend("connect P3 7 80 20");
            ulong after = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // These messages carry only the serial; the type 7 expected for them is the one the
            // connect message gave P3.
            foreach (var message in new[] { "down P3", "up P3", "error P3", "battery-warning P3", "page P3 1.2.3",
                    "coordinate P3 1.2.3 -15 4096 200", "info P3 Pen-X 00:11:22:33:44:55 1.0 2.1 4660 65535", "disconnect P3" }) {
                penSend(message);
            }

            Assert.InRange(connectTime, before, after);
            // The list is checked straight after the last send and must follow the sending order,
            // so each event has arrived before penSend returns; negative x such as -15 passes
            // through.
            Assert.Equal(new[] { "connect P3 7", "down P3 7", "up P3 7", "error P3 7", "battery-warning P3 7", "page P3 7 1.2.3",
                "coordinate P3 7 1.2.3 -15 4096 200", "info P3 7 Pen-X 00:11:22:33:44:55 1.0 2.1 4660 65535", "disconnect P3 7" }, got);
        }

        [Fact]
        public void GetBatteryCapacityRaisesPenBatteryCapacity () {
            var got = new List<string>();
            pen.PenBatteryCapacity += (t, s, type, capacity) => got.Add($"{s} {type} {capacity}");
            penSend("connect P4 2 55 30");
            pen.GetBatteryCapacity("P4");
            // 55 is the third field of the connect message for P4.
            Assert.Equal(new[] { "P4 2 55" }, got);
        }

        [Fact]
        public void GetMemoryFillLevelRaisesPenMemoryFillLevelAndClearMemoryEmptiesIt () {
            var got = new List<string>();
            pen.PenMemoryFillLevel += (t, s, type, level) => got.Add($"{s} {type} {level}");
            penSend("connect P5 3 90 42");
            pen.GetMemoryFillLevel("P5");
            pen.ClearMemory("P5");
            pen.GetMemoryFillLevel("P5");
            // 42 comes from the connect message, then 0 after ClearMemory.
            Assert.Equal(new[] { "P5 3 42", "P5 3 0" }, got);
        }

        [Fact]
        public void SetPenHoverModeTurnsHoverOnAndGetPenDataTurnsItOffAndAsksForTheData () {
            penSend("connect P6 1 70 10");
            pen.SetPenHoverMode(true, "P6");
            Assert.Equal(1, penHoverMode("P6"));
            pen.GetPenData("P6");
            Assert.Equal(0, penHoverMode("P6"));
            // One GetPenData call is counted as one data request.
            Assert.Equal(1, penDataRequests("P6"));
        }

        [Fact]
        public void StopForgetsTheConnectedPens () {
            var got = new List<byte>();
            // Filtering on P7 keeps capacity events for other tests' pens, raised through this
            // still-attached handler, out of the list.
            pen.PenBatteryCapacity += (t, s, type, capacity) => { if (s == "P7") got.Add(capacity); };
            penSend("connect P7 1 66 0");
            pen.GetBatteryCapacity("P7");
            pen.Stop();
            // After Stop this request raises no event, so only the 66 from before remains.
            pen.GetBatteryCapacity("P7");
            Assert.Equal(new byte[] { 66 }, got);
        }
    }
}
