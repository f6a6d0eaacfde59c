using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using CallerIdApp;

namespace CallerIdApp.Tests
{
    /// <summary>
    /// Feeds the stand-in device of stubs/ from an events file of the test's own, and runs the
    /// program's window on a config.json whose log lies beside that file.
    /// </summary>
    internal sealed class Device
    {
        public readonly string LogPath;
        private readonly string _eventsPath;

        public Device()
        {
            string folder = Path.Combine(Path.GetTempPath(), "callerid-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            LogPath = Path.Combine(folder, "calls.json");
            _eventsPath = Path.Combine(folder, "events.txt");
            File.WriteAllText(_eventsPath, "");
            Environment.SetEnvironmentVariable("TECHNOCALLER_EVENTS", _eventsPath);
        }

        public void Append(params string[] lines)
        {
            File.AppendAllText(_eventsPath, string.Join("\n", lines) + "\n");
        }

        public MainForm OpenWindow()
        {
            File.WriteAllText(AppConfig.ConfigFilePath, new JavaScriptSerializer().Serialize(new AppConfig { JsonOutputPath = LogPath }));
            var form = new MainForm();
            form.Show();
            return form;
        }

        public CallRecord[] Calls()
        {
            return ReadCalls(LogPath);
        }

        /// <summary>
        /// The calls in a log, or null while it is being replaced.
        /// </summary>
        public static CallRecord[] ReadCalls(string path)
        {
            try
            {
                return new JavaScriptSerializer().Deserialize<CallLogFile>(File.ReadAllText(path)).calls.ToArray();
            }
            catch (IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// Runs the window thread's messages, and so the client's timer, until done or timed out.
        /// </summary>
        public static bool PumpUntil(Func<bool> done, int milliseconds = 3000)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }
    }
}
