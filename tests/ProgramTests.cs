/*
 * Runs the gpsdev and SetDev programs under dotnet against a stub library and checks how they
 * change a tab-separated device table. Each test builds its own temporary table in the constructor
 * and deletes it in Dispose. Run starts a program with the stub and table paths in its
 * environment. RunChanging records the expected problem numbers first, runs the program, then
 * compares every row. Tests edit the table between runs to add rows that are no longer attached or
 * to lengthen a hardware ID list.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace tests
{
    /// <summary>
    /// Runs the built programs as a user would, on the stand-in in stubs/ and a device table of
    /// its own, then reads the table back.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Class GUIDs, written into the first field of each row.
        /// </summary>
        const string Ports = "4d36e978-e325-11ce-bfc1-08002be10318";
        const string Sensor = "5175d334-c371-4806-b3ba-71fd53c9258d";
        const string Usb = "36fc9e60-c465-11cf-8056-444553540000";
        const string Hid = "745a17a0-74d3-11d0-b6fe-00a0c90f57da";
        /// <summary>
        /// Instance IDs for the second field; Problems and ProblemsWith key rows by these.
        /// </summary>
        const string Ublox = @"USB\VID_1546&PID_01A7\5&2A7C3E1F&0&3";
        const string Huawei = @"USB\VID_12D1&PID_1570&MI_02\6&1B2F0C4D&0&0002";
        const string Atmel = @"USB\VID_03EB&PID_8C25\7&3A1B5E2&0&1";
        const string AtmelHid = @"HID\VID_03EB&PID_8C25&MI_00\8&1C2D3E4F&0&0000";
        const string Serial = @"ACPI\PNP0501\1";
        const string Disabled = @"USB\VID_1546&PID_01A8\5&77AA01&0&4";

        /// <summary>
        /// A new temporary file is created for each test-class instance, so tests do not share a
        /// table.
        /// </summary>
        readonly string table = Path.GetTempFileName();

        public ProgramTests()
        {
            // Row order matters, because RunChanging compares the whole list in order.
            File.WriteAllLines(table, new[]
            {
                Row(Ports, Serial, @"ACPI\PNP0501,*PNP0501", 0),
                Row(Ports, Ublox, @"USB\VID_1546&PID_01A7&REV_0100,USB\VID_1546&PID_01A7", 0),
                Row(Sensor, Huawei, @"USB\VID_12D1&PID_1570&REV_0102&MI_02,USB\VID_12D1&PID_1570&MI_02", 0),
                Row(Usb, Atmel, @"USB\VID_03EB&PID_8C25&REV_0100,USB\VID_03EB&PID_8C25", 0),
                Row(Hid, AtmelHid, @"HID\VID_03EB&PID_8C25&MI_00", 0),
                Row(Usb, Disabled, "", 22),
            });
        }

        public void Dispose() => File.Delete(table);

        /// <summary>
        /// Fields are class GUID, instance ID, comma-separated hardware IDs and problem number;
        /// Problems reads fields 1 and 3.
        /// </summary>
        static string Row(string guid, string id, string hwids, int problem) => $"{guid}\t{id}\t{hwids}\t{problem}";

        /// <summary>The problem number of every row, by instance ID.</summary>
        string[] Problems() => File.ReadAllLines(table).Select(l => l.Split('\t')).Select(f => f[1] + "=" + f[3]).ToArray();

        /// <summary>Puts a row for a device that is no longer attached before the given one.</summary>
        void AddStaleBefore(string id, string row) => File.WriteAllLines(table, File.ReadAllLines(table).SelectMany(l => l.Contains(id) ? new[] { row, l } : new[] { l }));

        /// <summary>
        /// Example: if the table holds "X=0" and the change is (X, 22), this returns "X=22" with
        /// every other row kept. A change whose ID has no row adds nothing.
        /// </summary>
        string[] ProblemsWith(params (string id, int problem)[] changes)
        {
            var rows = Problems();
            foreach (var (id, problem) in changes)
                rows = rows.Select(r => r.StartsWith(id + "=") ? id + "=" + problem : r).ToArray();
            return rows;
        }

        (int exitCode, string output, string error) Run(string program, params string[] args)
        {
            string root = AppContext.BaseDirectory;
            // Walks up from the build output until a folder containing stubs/ is found.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root);
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            // Makes the program load the stub library from stubs/.
            start.Environment["LD_LIBRARY_PATH"] = Path.Combine(root, "stubs");
            // Points the run at this test's own table file.
            start.Environment["SETUPAPI_DEVICES"] = table;
            using var process = Process.Start(start);
            // Standard output is read asynchronously while standard error is read, so neither pipe
            // can fill and block the child.
            var output = process.StandardOutput.ReadToEndAsync();
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output.Result, error);
        }

        /// <summary>Runs the program, which must succeed and change just the given rows.</summary>
        (int exitCode, string output, string error) RunChanging((string id, int problem)[] changes, string program, params string[] args)
        {
            // Taken before the run, from the table as the test left it.
            var expected = ProblemsWith(changes);
            var result = Run(program, args);
            Assert.Equal(0, result.exitCode);
            // Any changed, added, dropped or reordered row makes this fail.
            Assert.Equal(expected, Problems());
            return result;
        }

        [Fact]
        public void Gpsdev0DisablesUbloxPortAndGpsdev1EnablesIt()
        {
            RunChanging(new[] { (Ublox, 22) }, "gpsdev", "0");
            RunChanging(new[] { (Ublox, 0) }, "gpsdev", "1");

            // The receiver's entry from another USB port, not attached now, comes first.
            AddStaleBefore(Ublox, Row(Ports, @"USB\VID_1546&PID_01A7\5&2A7C3E1F&0&1", @"USB\VID_1546&PID_01A7", 45));
            // The older row, with problem 45, is not in the change list, so it must stay as it is
            // while only the attached row becomes 22.
            RunChanging(new[] { (Ublox, 22) }, "gpsdev", "0");

            // A hardware ID list longer than 256 UTF-16 characters.
            string ids = string.Join(",", Enumerable.Range(1, 10).Select(n => $@"USB\VID_1546&PID_01A7&REV_{n:D4}&MI_00"));
            // Each ID is 36 characters, so ten of them plus nine commas make 369. The row is set
            // to 22 so the enable below has something to change.
            File.WriteAllLines(table, File.ReadAllLines(table).Select(l => l.Contains(Ublox) ? Row(Ports, Ublox, ids, 22) : l));
            RunChanging(new[] { (Ublox, 0) }, "gpsdev", "1");
        }

        [Fact]
        public void Gpsdev2DisablesHuaweiSensor()
        {
            // Same instance path except the final segment, placed first; only the attached row may
            // change.
            AddStaleBefore(Huawei, Row(Sensor, @"USB\VID_12D1&PID_1570&MI_02\6&1B2F0C4D&0&0001", @"USB\VID_12D1&PID_1570&MI_02", 45));
            RunChanging(new[] { (Huawei, 22) }, "gpsdev", "2");
        }

        [Fact]
        public void Gpsdev0FailsWithoutMatchingDevice()
        {
            // With its row removed, no attached device matches what gpsdev 0 looks for.
            File.WriteAllLines(table, File.ReadAllLines(table).Where(l => !l.Contains(Ublox)));
            var result = Run("gpsdev", "0");
            Assert.NotEqual(0, result.exitCode);
            Assert.Contains("(Code 851967): No device found matching filter.", result.error);
        }

        [Fact]
        public void NoArgumentOrUnknownOneChangesNothing()
        {
            // Exit codes are ignored here; only the table is checked.
            var expected = Problems();
            Run("gpsdev");
            Run("gpsdev", "3");
            Run("SetDev");
            Run("SetDev", "disable");
            Run("SetDev", "disable", "");
            Run("SetDev", "stop", "VID_");
            Assert.Equal(expected, Problems());
        }

        [Fact]
        public void SetDevDisablesAndEnablesEveryDeviceHoldingTheId()
        {
            // Both rows holding VID_1546 are listed on standard output, including one already at
            // 22, which the change list keeps at 22.
            var result = RunChanging(new[] { (Ublox, 22) }, "SetDev", "disable", "VID_1546");
            Assert.Contains(Ublox, result.output);
            Assert.Contains(Disabled, result.output);
            Assert.DoesNotContain(Disabled, result.error);

            // Enabling sets both VID_1546 rows to 0, including the one that started at 22.
            RunChanging(new[] { (Ublox, 0), (Disabled, 0) }, "SetDev", "enable", "VID_1546");
        }

        [Fact]
        public void SetDevUsbChangesOnlyTheUsbClassAtmelDevice()
        {
            // The HID row has the same VID and PID under another class and must stay unchanged.
            RunChanging(new[] { (Atmel, 22) }, "SetDev", "usb-disable");
            RunChanging(new[] { (Atmel, 0) }, "SetDev", "usb-enable");
        }

        [Fact]
        public void SetDevRescanReachesTheRootNode()
        {
            // The table is not checked here; only the exit code and the standard error text are.
            var result = Run("SetDev", "rescan");
            Assert.Equal(0, result.exitCode);
            Assert.Contains("rescanned", result.error);
        }
    }
}
