/*
 * Runs the digital pen service from the command line. It reads a licence file, gets the single
 * DigitalPenHID instance and prints a line for every pen event it subscribes to. It then starts
 * the service and stops it when Enter is pressed. All handlers are attached before Start, and Stop
 * is called only after a successful Start.
 */
namespace DrateRo.HID.Example {
    using System;
    using System.IO;

    public static class Program {
        public static int Main (string[] args) {
            // Each file byte is cast unchecked to sbyte, so 0xFE becomes -2 while 0x7F stays 127.
            sbyte[] licence = Array.ConvertAll(File.ReadAllBytes(args[0]), b => (sbyte)b);
            DigitalPenHID pen = DigitalPenHID.GetInstance(licence);
            // The tests show GetInstance gives null for a null or empty licence array, which is
            // what this message reports.
            if (pen == null) {
                Console.WriteLine("The licence is empty.");
                return 1;
            }
            pen.PenConnected += (t, s, type) => Console.WriteLine($"{t} connected: pen {s}, type {type}");
            pen.PenDisconnect += (t, s, type) => Console.WriteLine($"{t} disconnected: pen {s}, type {type}");
            pen.PenUp += (t, s, type) => Console.WriteLine($"{t} up: pen {s}, type {type}");
            pen.PenDown += (t, s, type) => Console.WriteLine($"{t} down: pen {s}, type {type}");
            pen.PenError += (t, s, type) => Console.WriteLine($"{t} error: pen {s}, type {type}");
            pen.PenBatteryWarning += (t, s, type) => Console.WriteLine($"{t} battery warning: pen {s}, type {type}");
            pen.PenNewPage += (t, s, type, page) => Console.WriteLine($"{t} new page: pen {s}, type {type}, page {page}");
            pen.PenCoordinate += (t, s, type, page, x, y, force) => Console.WriteLine($"{t} coordinate: pen {s}, type {type}, page {page}, x {x}, y {y}, force {force}");
            pen.PenInfo += (t, s, type, product, address, sw, hw, pid, vid) => Console.WriteLine($"{t} info: pen {s}, type {type}, product {product}, address {address}, sw {sw}, hw {hw}, pid {pid}, vid {vid}");
            pen.PenBatteryCapacity += (t, s, type, capacity) => Console.WriteLine($"{t} battery capacity: pen {s}, type {type}, {capacity}");
            pen.PenMemoryFillLevel += (t, s, type, level) => Console.WriteLine($"{t} memory fill level: pen {s}, type {type}, {level}");

            // Any code other than ERROR_OK ends with exit code 1 and no Stop call.
            ERROR_CODE started = pen.Start();
            Console.WriteLine($"Start: {started}");
            if (started != ERROR_CODE.ERROR_OK) {
                return 1;
            }
            Console.WriteLine("The pen service runs; press Enter to stop it.");
            // Blocking here keeps the process alive while the event lines print.
            Console.ReadLine();
            pen.Stop();
            return 0;
        }
    }
}
