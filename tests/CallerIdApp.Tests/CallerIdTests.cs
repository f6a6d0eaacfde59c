/*
 * These tests drive the caller ID client, on its own or through the main window, by appending
 * event lines to a per-test events file and then pumping the current thread's messages until the
 * expected events or log contents appear. The log is read back as JSON from beside the events
 * file. Test parallelization is off because each Device sets a process-wide environment variable,
 * and every window reads the single shared config file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using TechnoCallerId;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CallerIdApp.Tests
{
    public class CallerIdTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own temporary folder,
        /// events file and log path.
        /// </summary>
        private readonly Device _device = new Device();

        [Fact]
        public void StartWritesTheDefaultConfigAndAnEmptyLog()
        {
            // A whitespace-only path is expected to be replaced by the default path, both in the
            // loaded value and in the file that Load rewrites.
            File.WriteAllText(AppConfig.ConfigFilePath, "{\"JsonOutputPath\":\" \"}");
            string defaultPath = new AppConfig().JsonOutputPath;
            Assert.Equal(defaultPath, AppConfig.Load().JsonOutputPath);
            Assert.Equal(defaultPath, new JavaScriptSerializer().Deserialize<AppConfig>(File.ReadAllText(AppConfig.ConfigFilePath)).JsonOutputPath);

            using (var form = _device.OpenWindow())
            {
                // The window must create the log with no calls right away, since an absent log
                // would make Calls return null.
                Assert.Empty(_device.Calls());
                form.Close();
            }
        }

        [Fact]
        public void AnsweredCallIsLoggedEnded()
        {
            using (var form = _device.OpenWindow())
            {
                _device.Append("2 1 1 09121234567", "1 1 1", "3 1 1 12");
                // The null checks cover the moments when the log is missing or is being replaced.
                Assert.True(Device.PumpUntil(() => _device.Calls()?.FirstOrDefault()?.Status == "Ended"));
                form.Close();
            }
            // After the window closes, the ring, answer and end must all have landed on one
            // record.
            CallRecord call = _device.Calls().Single();
            // The number is expected without the leading zero that the appended ring line carries.
            Assert.Equal("9121234567", call.PhoneNumber);
            Assert.NotNull(call.RingAtUtc);
            Assert.NotNull(call.AnsweredAtUtc);
            Assert.NotNull(call.EndedAtUtc);
        }

        [Fact]
        public void UnansweredCallIsLoggedMissed()
        {
            using (var form = _device.OpenWindow())
            {
                _device.Append("2 1 2 0215551234", "3 1 2 0");
                Assert.True(Device.PumpUntil(() => _device.Calls()?.FirstOrDefault()?.Status == "Missed"));
                form.Close();
            }
        }

        [Fact]
        public void DialledCallStartsThreeSecondsAfterTheLastDigit()
        {
            var started = new List<string>();
            var ended = new List<string>();
            using (var client = new TechnoCallerIdClient())
            {
                client.OnCallStart += (device, line, number, incoming) => started.Add(device + "/" + line + " " + number + " " + incoming);
                client.OnCallEnd += (device, line, number, incoming) => ended.Add(device + "/" + line + " " + number + " " + incoming);
                // A dial hung up within three seconds starts no call and leaves no digits.
                _device.Append("5 1 3 999", "3 1 3 0", "5 1 3 0", "5 1 3 21", "5 1 3 555");
                client.Start();
                // The call must not start within 2.5 seconds, yet must start within the next 3
                // seconds, which brackets the three-second wait.
                Assert.False(Device.PumpUntil(() => started.Any(), 2500));
                Assert.True(Device.PumpUntil(() => started.Any(), 3000));
                // This lets the started call run for a while before its end line is appended.
                Device.PumpUntil(() => false, 1500);
                _device.Append("3 1 3 20");
                Assert.True(Device.PumpUntil(() => ended.Any()));
            }
            // The digits 999 are dropped by the hang-up, and 0, 21 and 555 join to give 021555,
            // with incoming false.
            Assert.Equal(new[] { "1/3 021555 False" }, started);
            Assert.Equal(new[] { "1/3 021555 False" }, ended);
        }

        [Fact]
        public void DeviceAndLineStatusAreRaised()
        {
            var seen = new List<string>();
            using (var client = new TechnoCallerIdClient())
            {
                client.OnDeviceConnected += device => seen.Add("device up " + device);
                client.OnDeviceDisconnected += device => seen.Add("device down " + device);
                client.OnLineConnected += (device, line) => seen.Add("line up " + device + "/" + line);
                client.OnLineDisconnected += (device, line) => seen.Add("line down " + device + "/" + line);
                // The four lines are expected to raise exactly four events, in the order asserted
                // below.
                _device.Append("9 2 4 1001", "20 2 3", "7 2 3", "10 2");
                client.Start();
                Assert.True(Device.PumpUntil(() => seen.Count == 4));
            }
            Assert.Equal(new[] { "device up 2", "line up 2/3", "line down 2/3", "device down 2" }, seen);
        }

        [Fact]
        public void PollErrorIsReportedAndPollingGoesOn()
        {
            var errors = new List<string>();
            var connected = new List<int>();
            using (var client = new TechnoCallerIdClient())
            {
                client.OnPollError += errors.Add;
                client.OnDeviceConnected += connected.Add;
                // The first line must produce exactly one poll error, and the next must still
                // connect device 1.
                _device.Append("1 0 1", "9 1 4 1001");
                client.Start();
                Assert.True(Device.PumpUntil(() => connected.Any()));
            }
            Assert.Single(errors);
            Assert.Equal(new[] { 1 }, connected);
        }

        [Fact]
        public void ClosedWindowLogsNothing()
        {
            var form = _device.OpenWindow();
            // The window is closed before any event is appended, so the ring must leave the log
            // empty even after half a second of pumping.
            form.Close();
            _device.Append("2 1 1 09121234567");
            Device.PumpUntil(() => false, 500);
            Assert.Empty(_device.Calls());
        }

        [Fact]
        public void AnswerAndHookOffStartTheCallOnceAndAnIdleHangUpRaisesNothing()
        {
            int starts = 0, ends = 0;
            using (var client = new TechnoCallerIdClient())
            {
                client.OnCallStart += (device, line, number, incoming) => starts++;
                client.OnCallEnd += (device, line, number, incoming) => ends++;
                _device.Append("3 1 4 5", "2 1 1 0912", "1 1 1", "4 1 1", "3 1 1 5");
                client.Start();
                Assert.True(Device.PumpUntil(() => ends > 0));
            }
            Assert.Equal(1, starts);
            Assert.Equal(1, ends);
        }

        [Fact]
        public void RingWithNoNumberIsLoggedUnknown()
        {
            using (var form = _device.OpenWindow())
            {
                // A ring line with no number field must still create a record, with the number
                // logged as Unknown.
                _device.Append("2 1 1");
                Assert.True(Device.PumpUntil(() => _device.Calls()?.FirstOrDefault()?.PhoneNumber == "Unknown"));
                form.Close();
            }
        }

        [Fact]
        public void FastWritesLeaveTheLogAtEnded()
        {
            var logs = new List<string>();
            // Sixty stores each run a full ring, answer and end in quick succession, each on its
            // own file.
            for (int i = 0; i < 60; i++)
            {
                var store = new CallLogStore(Path.Combine(Path.GetDirectoryName(_device.LogPath), i + ".json"));
                store.AddRing(1, 1, "912");
                store.MarkAnswered(1, 1);
                store.MarkEnded(1, 1);
                logs.Add(store.FilePath);
            }
            // Every file must settle on a single Ended record within two seconds, so no slower
            // earlier write may be left as the final contents.
            Assert.True(Device.PumpUntil(() => logs.All(path => Device.ReadCalls(path)?.SingleOrDefault()?.Status == "Ended"), 2000));
        }
    }
}
