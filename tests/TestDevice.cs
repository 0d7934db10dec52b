/*
 * Launches the app through Launcher.Program.Launch, with the device given by environment
 * variables. Start makes a fresh temporary storage folder and can write a preset setting file into
 * it. Restart points EXTERNAL_STORAGE and ANDROID_SERIAL at that folder and serial before each
 * launch. Storage is shared static state, so a Restart reuses the folder of the last Start. One
 * port, picked when the class loads, is shared by the preset settings and the app server that
 * StartServer serves. The Screen extensions read the page on top or the logged lines.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using StandIn;
using Xamarin.Forms;
using Xunit;

// App's statics and DependencyService live as long as the process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Peltalix.Tests
{
    /// <summary>Starts the app through the launcher on the stand-in device, each start on a fresh storage folder.</summary>
    public static class TestDevice
    {
        /// <summary>
        /// Chosen once when the class loads, so every preset, URL and server in the run share the
        /// same port.
        /// </summary>
        public static readonly int Port = FreePort();
        public static readonly string ServerUrl = "http://127.0.0.1:" + Port;
        public static readonly string MobileUrl = ServerUrl + "/lsyt/mobile.php";

        public static string Storage { get; private set; }

        static TestDevice()
        {
            // Set in the static constructor, so the variable exists before any member of
            // TestDevice is used, the first Start included.
            Environment.SetEnvironmentVariable("PELTALIX_SERVER_URL", ServerUrl + "/lsyt/android.php");
        }

        public static string SettingFile => Path.Combine(Storage, "Peltalix/mobile/Setting/System.Setting");

        /// <summary>
        /// Decrypts the file with FileUtil's default key, then deserialises the XML into a
        /// SystemSetting.
        /// </summary>
        public static SystemSetting Saved => SerializerHelper<SystemSetting>.XmlToObject(FileUtil.ReadFile(SettingFile));

        public static Screen Start(string serial = "SN1", SystemSetting preset = null)
        {
            // Each start gets its own temporary folder, so no setting file from an earlier test
            // can be seen.
            Storage = Directory.CreateTempSubdirectory("peltalix").FullName;
            if (preset != null)
            {
                // The setting folder has to exist before the write. The preset goes through the
                // same encrypted WriteFile as the settings the tests read back.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingFile));
                FileUtil.WriteFile(SettingFile, SerializerHelper<SystemSetting>.ObjectToXml(preset));
            }
            return Restart(serial);
        }

        public static Screen Restart(string serial)
        {
            // Restart with the same Storage but another serial models the same storage on a
            // changed device.
            Environment.SetEnvironmentVariable("EXTERNAL_STORAGE", Storage);
            Environment.SetEnvironmentVariable("ANDROID_SERIAL", serial);
            return Launcher.Program.Launch();
        }

        /// <summary>A setting of device SN1, as the settings page saves it, that points at the test's app server.</summary>
        public static SystemSetting Preset()
        {
            // Each call gives Data_path a new temporary folder that already exists.
            return new SystemSetting
            {
                Serial_number = "SN1",
                Terminal_number = "",
                Server_addr = "127.0.0.1",
                Server_port = Port.ToString(),
                Server_entry = "lsyt/mobile.php",
                Data_path = Directory.CreateTempSubdirectory("peltalix-data").FullName,
            };
        }

        /// <summary>The app server replacement on the test port, serving a fresh folder with its web pages.</summary>
        public static AppServer.Server StartServer(out string folder)
        {
            folder = Directory.CreateTempSubdirectory("peltalix-server").FullName;
            Directory.CreateDirectory(Path.Combine(folder, "lsyt"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "www/lsyt/mobile.php"), Path.Combine(folder, "lsyt/mobile.php"));
            return new AppServer.Server(folder, Port);
        }

        public static AppServer.Server StartServer()
        {
            return StartServer(out _);
        }

        public static T Find<T>(this Screen screen, string name)
        {
            return screen.TopPage.FindByName<T>(name);
        }

        public static bool Shows(this Screen screen, string name)
        {
            return screen.Find<VisualElement>(name).IsVisible;
        }

        public static int Count(this Screen screen, string line)
        {
            // Locking on Lines itself keeps this read from running alongside any writer that locks
            // the same list.
            lock (screen.Lines)
            {
                return screen.Lines.Count(l => l == line);
            }
        }

        public static string Last(this Screen screen)
        {
            lock (screen.Lines)
            {
                return screen.Lines.Last();
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port. The listener is stopped as soon as
            // the port is read.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
