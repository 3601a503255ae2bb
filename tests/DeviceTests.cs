/*
 * Each test gets its own temporary folder holding copies of the program, its config and devcon. It
 * lays stub device keys into a registry inside that folder, runs the program under mono with extra
 * appSettings, then checks the registry files, the `data` log and the captured stdout. `Start`
 * serves both `Lay` and `Run` and points `MONO_REGISTRY_PATH` at the folder, so the stub and the
 * program see the same keys. `Run` appends to the copied config on every call, and each test calls
 * it once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace DeviceSpace.Tests
{
    // Runs DeviceSpace.exe as its users do: in a folder of its own with its .config and devcon,
    // against a device laid by stubs/device into a Mono registry of its own.
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// A GUID name gives every test instance a separate folder, so tests never share registry
        /// keys or logs.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly string usb;
        /// <summary>
        /// Holds stdout of the latest `Start`, so after `Run` it is the program's output, replacing
        /// whatever `Lay` printed.
        /// </summary>
        string output;

        public DeviceTests()
        {
            // Mirrors the on-disk layout of the folder's registry, with lowercase key names, down
            // to the USB enum key that the checks read.
            usb = Path.Combine(dir, "registry", "LocalMachine", "system", "currentcontrolset", "enum", "usb");
            Directory.CreateDirectory(dir);
            // The program runs from this folder, so its config and devcon must sit beside it.
            foreach (string file in new[] { "DeviceSpace.exe", "DeviceSpace.exe.config", "devcon" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(dir, file));
            }
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        void Lay(params string[] ports)
        {
            // Four levels up from the test output folder. The zero-exit assertion stops the test
            // before the program runs if laying the device failed.
            string device = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "device");
            Assert.Equal(0, Start(device, string.Join(" ", ports)));
        }

        int Run(string settings = "")
        {
            string config = Path.Combine(dir, "DeviceSpace.exe.config");
            XDocument doc = XDocument.Load(config);
            // For example, "min=3;sers=1" adds `<add key="min" value="3"/>` and `<add key="sers"
            // value="1"/>`. An empty string adds nothing.
            foreach (string setting in settings.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = setting.Split('=');
                doc.Root.Element("appSettings").Add(new XElement("add", new XAttribute("key", kv[0]), new XAttribute("value", kv[1])));
            }
            doc.Save(config);
            return Start("mono", Path.Combine(dir, "DeviceSpace.exe"));
        }

        int Start(string file, string args)
        {
            // Only stdout is redirected, so only it reaches `output`.
            var info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
            using (Process p = Process.Start(info))
            {
                // Reading to the end before `WaitForExit` keeps a full pipe buffer from blocking
                // the child while the parent waits.
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        string Instance(int mi)
        {
            // `Single` requires exactly one instance key under interface MI_0n.
            return Directory.GetDirectories(Path.Combine(usb, "VID_2F7C&PID_6004&MI_0" + mi)).Single();
        }

        static string Value(string key, string name)
        {
            // `Single` throws if the named value is missing or repeated.
            return XDocument.Load(Path.Combine(key, "values.xml")).Root.Elements("value")
                .Single(v => (string)v.Attribute("name") == name).Value;
        }

        string PortName(int mi)
        {
            return Value(Path.Combine(Instance(mi), "device parameters"), "PortName");
        }

        string Ports()
        {
            // Sorting ignores which interface got which port, so COM7, COM5, COM6 reads as
            // "COM5,COM6,COM7".
            return string.Join(",", new[] { 2, 3, 4 }.Select(PortName).OrderBy(p => p));
        }

        string Log()
        {
            return File.ReadAllText(Path.Combine(dir, "data"));
        }

        [Fact]
        public void CheckLeavesRightPortsAlone()
        {
            Lay("COM7", "COM6", "COM5");
            Assert.Equal(0, Run());
            // Same order as laid shows no port was moved.
            Assert.Equal(new[] { "COM7", "COM6", "COM5" }, new[] { 2, 3, 4 }.Select(PortName));
            Assert.Equal("USB Serial Device (COM7)", Value(Instance(2), "FriendlyName"));
            Assert.DoesNotContain("update done", Log());
            Assert.DoesNotContain("devcon", output);
        }

        [Fact]
        public void UpdateRenumbersPortsAndLogs()
        {
            Lay("COM3", "COM4", "COM5");
            // Seeding the log checks that the program appends to it instead of overwriting it.
            File.WriteAllText(Path.Combine(dir, "data"), "earlier run\n");
            Assert.Equal(0, Run());
            Assert.Equal("COM5,COM6,COM7", Ports());
            foreach (int mi in new[] { 2, 3, 4 })
            {
                Assert.Equal("USB Serial Device (" + PortName(mi) + ")", Value(Instance(mi), "FriendlyName"));
            }
            // Interfaces 0 and 1 have no port and must stay untouched.
            Assert.Equal("none", PortName(0));
            Assert.Equal("none", PortName(1));
            Assert.StartsWith("earlier run", Log());
            Assert.EndsWith("update done", Log().TrimEnd());
            Assert.Contains("devcon restart =ports", output);
        }

        [Fact]
        public void UpdateRestartsTheSetVendor()
        {
            Lay("COM3", "COM4", "COM5");
            Assert.Equal(0, Run("vid=1234"));
            Assert.Contains("VID_1234*", output);
        }

        [Theory]
        [InlineData("dir=true;comn=3", "COM3 COM4 COM5", false, "COM3,COM4,COM5")]
        [InlineData("sers=2", "COM7 COM6 COM5", true, null)]
        [InlineData("min=3;sers=1", "COM3 COM4 COM5", true, "COM3,COM5,COM7")]
        [InlineData(@"seri=HARDWARE\NOPE", "COM7 COM6 COM5", true, "COM5,COM6,COM7")]
        [InlineData("comn=0", "COM3 COM4 COM5", true, "COM5,COM6,COM7")]
        public void SettingsDecideCheckAndNumbers(string settings, string ports, bool updated, string expected)
        {
            // Each row gives settings, the ports laid, whether an update is logged, and the sorted
            // result, or null to skip the port check.
            Lay(ports.Split(' '));
            Assert.Equal(0, Run(settings));
            Assert.Equal(updated, Log().Contains("update done"));
            if (expected != null)
            {
                Assert.Equal(expected, Ports());
            }
        }

        [Fact]
        public void MissingDeviceParametersIsLoggedAndOthersRenumbered()
        {
            Lay("COM1", "COM2", "COM3");
            // Removing MI_02's parameters makes the program throw for that interface, and the test
            // checks the other two are still renumbered.
            Directory.Delete(Path.Combine(Instance(2), "device parameters"), true);
            Assert.Equal(0, Run());
            Assert.Contains("Exception caught.", output);
            Assert.Contains("Exception caught.", Log());
            Assert.Contains(PortName(3), new[] { "COM5", "COM6", "COM7" });
            Assert.Contains(PortName(4), new[] { "COM5", "COM6", "COM7" });
            Assert.EndsWith("update done", Log().TrimEnd());
        }
    }
}
