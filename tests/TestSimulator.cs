using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace P3DAircraftSelector.Tests
{
    /// <summary>
    /// Lays out the simulator for a test: the install found through the registry, the per-user
    /// folder, the SimConnect stand-in's settings, and the stand-in's printed lines.
    /// </summary>
    internal static class TestSimulator
    {
        public static readonly string Root;
        public static readonly string SettingsFile;
        private static readonly StringWriter output = new StringWriter();
        private static int cursor;

        static TestSimulator()
        {
            Root = Path.GetDirectoryName(typeof(TestSimulator).Assembly.Location);
            while (!Directory.Exists(Path.Combine(Root, "stubs")))
            {
                Root = Path.GetDirectoryName(Root.TrimEnd(Path.DirectorySeparatorChar));
            }
            // The sample add-on's path in add-ons.cfg is relative to the repository root.
            Environment.CurrentDirectory = Root;
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
            SettingsFile = Path.Combine(NewFolder(), "simulator.cfg");
            Environment.SetEnvironmentVariable("SIMCONNECT_SETTINGS", SettingsFile);
            Console.SetOut(TextWriter.Synchronized(output));
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "p3d-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Points the registry's SetupPath at the install and the per-user folder at a copy of
        /// appData (a new empty one when null); returns the simulator's per-user folder.
        /// </summary>
        public static string UseInstall(string install, string appData)
        {
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Lockheed Martin\Prepar3D v4").SetValue("SetupPath", install);
            string home = NewFolder();
            string userFolder = Path.Combine(home, "Lockheed Martin", "Prepar3D v4");
            Directory.CreateDirectory(userFolder);
            if (appData != null)
            {
                foreach (string file in Directory.GetFiles(Path.Combine(appData, "Lockheed Martin", "Prepar3D v4")))
                {
                    File.Copy(file, Path.Combine(userFolder, Path.GetFileName(file)));
                }
            }
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            return userFolder;
        }

        /// <summary>
        /// The sample install in stubs/P3D, with the user aircraft standing at 47.26 N 11.35 E.
        /// </summary>
        public static string UseSample(bool running = true)
        {
            Start(running, 47.26, 11.35, 80.0);
            return UseInstall(Path.Combine(Root, "stubs", "P3D", "install"), Path.Combine(Root, "stubs", "P3D", "appdata"));
        }

        /// <summary>
        /// Writes the simulator's state: whether it runs, and where the user aircraft stands.
        /// </summary>
        public static void Start(bool running, double latitude, double longitude, double heading)
        {
            File.WriteAllText(SettingsFile, string.Format(CultureInfo.InvariantCulture,
                "running={0}\nlatitude={1}\nlongitude={2}\naltitude=1900\nheading={3}\n", running ? "true" : "false", latitude, longitude, heading));
            cursor = output.ToString().Length;
        }

        /// <summary>
        /// Opens the dialog as Program.Main creates it, runs the job on it and closes it.
        /// </summary>
        public static void Run(Action<MainDialog> job)
        {
            MainDialog dialog = new MainDialog();
            dialog.Show();
            try
            {
                job(dialog);
            }
            finally
            {
                if (!dialog.IsDisposed)
                {
                    dialog.Close();
                }
                Pump(() => false, 100);
            }
        }

        /// <summary>
        /// Runs the UI until the condition holds or the time is up; tells whether it holds.
        /// </summary>
        public static bool Pump(Func<bool> condition, int milliseconds = 8000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            bool holds;
            while (!(holds = condition()) && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            return holds;
        }

        /// <summary>
        /// Waits for the next printed line that contains the text, and moves past it.
        /// </summary>
        public static string Next(string text)
        {
            string line = null;
            Pump(() => (line = Find(text)) != null);
            Assert.True(line != null, "no line with: " + text + "\n" + output.ToString().Substring(cursor));
            return line;
        }

        /// <summary>
        /// Moves past every line printed so far.
        /// </summary>
        public static void SkipPrinted()
        {
            cursor = output.ToString().Length;
        }

        /// <summary>
        /// Tells whether a line with the text was printed since the last line moved past.
        /// </summary>
        public static bool Printed(string text)
        {
            return Find(text) != null;
        }

        private static string Find(string text)
        {
            string printed = output.ToString();
            int p = printed.IndexOf(text, cursor, StringComparison.Ordinal);
            if (p < 0)
            {
                return null;
            }
            int start = printed.LastIndexOf('\n', p) + 1;
            int end = printed.IndexOf('\n', p);
            if (end < 0)
            {
                return null;
            }
            cursor = end + 1;
            return printed.Substring(start, end - start);
        }

        /// <summary>
        /// Latitude, longitude and heading in a printed position.
        /// </summary>
        public static double[] Position(string line)
        {
            Match m = Regex.Match(line, @"latitude ([-\d.]+) longitude ([-\d.]+) altitude \S+ ft heading ([-\d.]+)");
            Assert.True(m.Success, line);
            return new double[]
            {
                double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
                double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)
            };
        }

        public static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }

        public static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        /// <summary>
        /// Calls a control's protected On... method, as a mouse on the control would.
        /// </summary>
        public static void Raise(Control control, string method, EventArgs e)
        {
            control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { e.GetType() }, null).Invoke(control, new object[] { e });
        }
    }
}
