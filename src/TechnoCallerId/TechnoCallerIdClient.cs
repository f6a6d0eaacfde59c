/*
 * Turns the event queue of a native caller-ID library into .NET events. A Windows Forms timer
 * fires every 100 ms, and each tick drains every pending native event. Each event updates a
 * per-line state table of 10 devices by 4 lines and can raise ring, call-start, call-end or
 * connection events with 1-based numbers. Outgoing calls have no native start event: dialled
 * digits accumulate on the line, and a start is raised once three seconds pass with no new digit.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace TechnoCallerId
{
    public class TechnoCallerIdClient : IDisposable
    {
        private Timer _pollTimer;

        public event Action<int> OnDeviceConnected;
        public event Action<int> OnDeviceDisconnected;
        public event Action<int, int> OnLineConnected;
        public event Action<int, int> OnLineDisconnected;
        public event Action<int, int, string, bool> OnCallStart;
        public event Action<int, int, string, bool> OnCallEnd;
        public event Action<int, int, string> OnRing;
        public event Action<string> OnPollError;

        /// <summary>
        /// Indexed as [device - 1, line - 1]. The field is static, so every client instance shares
        /// it, and each constructor resets it.
        /// </summary>
        private static Lines[,] LineStatus;

        private const int BufferSize = 300;

        public TechnoCallerIdClient()
        {
            LineStatus = new Lines[10, 4];

            // Lines is a struct, so Reset must be called on the array element itself, as here;
            // calling it on a copied local would leave the table unchanged.
            for (short i = 0; i < 10; i++)
                for (short j = 0; j < 4; j++)
                    LineStatus[i, j].Reset();
        }

        public void Start()
        {
            if (_pollTimer != null) return;
            // A Windows Forms timer ticks through the message loop of the thread that starts it,
            // so every event below is raised on that thread.
            _pollTimer = new Timer { Interval = 100 }; // 0.1s polling
            _pollTimer.Tick += PollTimer_Tick;
            _pollTimer.Start();
        }

        public void Stop()
        {
            if (_pollTimer == null) return;
            _pollTimer.Stop();
            _pollTimer.Tick -= PollTimer_Tick;
            _pollTimer.Dispose();
            _pollTimer = null;
        }

        public void Dispose() => Stop();

        private void PollTimer_Tick(object sender, EventArgs e)
        {
            // An exception ends this tick's drain and is passed to OnPollError with its message,
            // for example when a device or line number falls outside the 10-by-4 table.
            try { PollOnce(); }
            catch (Exception ex) { Raise(OnPollError, "خطای Polling: " + ex.Message); }
        }

        private void PollOnce()
        {
            short DeviceIndex = 1, LineIndex = 1;

            // Runs until the library reports no pending event. A continue inside the switch moves
            // on to the next native event; it does not leave the loop.
            while (true)
            {
                // Poll for new answer
                short EventId = Native.GetNewAnswer(new byte[BufferSize]);
                if (EventId == 0)
                {
                    // Runs only once the queue is empty, so at most once per tick. A dialled line
                    // starts its call when the whole seconds since its last digit equal exactly 3:
                    // a digit at 10.0 s gives a start on the first idle tick between 13.0 and
                    // 13.99 s. Each new digit moves LastDialUtc, so the wait restarts.
                    for (short i = 0; i < 10; i++)
                    {
                        for (short j = 0; j < 4; j++)
                        {
                            if (LineStatus[i, j].IsDialing
                                && LineStatus[i, j].Incomming == false
                                && (int)(DateTime.UtcNow - LineStatus[i, j].LastDialUtc).TotalSeconds == 3)
                            {
                                // A line already started is skipped, so the device's other
                                // lines are still checked in the same tick.
                                if (LineStatus[i, j].CallStarted) continue;
                                LineStatus[i, j].CallStarted = true;
                                // The loop counters are 0-based, so 1 is added to report the same
                                // 1-based numbers the native events use; incoming is false for a
                                // dialled call.
                                Raise(OnCallStart, i + 1, j + 1, LineStatus[i, j].PhoneNumber ?? "", false);
                            }
                        }
                    }
                    return;
                }

                // Cleared before the native getter fills them. The getters return 1-based numbers,
                // which index the table after subtracting 1.
                DeviceIndex = 0; LineIndex = 0;

                switch (EventId)
                {
                    case 1: // ANSWER
                        Native.GetAnswer(ref DeviceIndex, ref LineIndex);
                        // Only a ringing line whose call has not started counts. Answer and
                        // hook-off both clear IsRinging when they succeed, so whichever arrives
                        // first raises the single OnCallStart and the other is skipped.
                        if (!LineStatus[DeviceIndex - 1, LineIndex - 1].IsRinging) continue;
                        if (LineStatus[DeviceIndex - 1, LineIndex - 1].CallStarted) continue;
                        LineStatus[DeviceIndex - 1, LineIndex - 1].CallStarted = true;
                        LineStatus[DeviceIndex - 1, LineIndex - 1].IsRinging = false;
                        Raise(OnCallStart, DeviceIndex, LineIndex, LineStatus[DeviceIndex - 1, LineIndex - 1].PhoneNumber ?? "", true);
                        break;

                    case 2: // RING
                        // Ringing: get CallerID
                        byte[] CallerIDNumberByte = new byte[BufferSize];
                        Native.GetCallerID(ref DeviceIndex, ref LineIndex, CallerIDNumberByte);
                        // The 300-byte buffer is decoded with the system ANSI code page, its NUL
                        // padding is removed and leading zeros are dropped, so 00123 becomes 123.
                        string CallerNumber = CleanAnsi(Encoding.Default.GetString(CallerIDNumberByte)).TrimStart('0');
                        // A ring replaces the line's number and clears the dial and start flags,
                        // so a new incoming call begins from a clean state even without an earlier
                        // hang-up.
                        LineStatus[DeviceIndex - 1, LineIndex - 1].PhoneNumber = CallerNumber;
                        LineStatus[DeviceIndex - 1, LineIndex - 1].Incomming = true;
                        LineStatus[DeviceIndex - 1, LineIndex - 1].IsDialing = false;
                        LineStatus[DeviceIndex - 1, LineIndex - 1].CallEnded = false;
                        LineStatus[DeviceIndex - 1, LineIndex - 1].CallStarted = false;
                        LineStatus[DeviceIndex - 1, LineIndex - 1].IsRinging = true;
                        Raise(OnRing, DeviceIndex, LineIndex, CallerNumber);
                        break;

                    case 3: // HANG UP
                        short TimeSec1 = -1;
                        Native.GetHockOn(ref DeviceIndex, ref LineIndex, ref TimeSec1);
                        // A hang-up on a line that never rang or started raises no OnCallEnd, so
                        // idle lines stay quiet. Every hang-up resets the line, so a dial hung up
                        // before its call start neither starts later nor leaves its digits.
                        if (LineStatus[DeviceIndex - 1, LineIndex - 1].CallStarted || LineStatus[DeviceIndex - 1, LineIndex - 1].IsRinging)
                            Raise(OnCallEnd, DeviceIndex, LineIndex, LineStatus[DeviceIndex - 1, LineIndex - 1].PhoneNumber, LineStatus[DeviceIndex - 1, LineIndex - 1].Incomming);
                        LineStatus[DeviceIndex - 1, LineIndex - 1].Reset();
                        break;

                    case 4: // HOOK OFF (pickup)
                        Native.GetHockOff(ref DeviceIndex, ref LineIndex);
                        if (!LineStatus[DeviceIndex - 1, LineIndex - 1].IsRinging) continue;
                        if (LineStatus[DeviceIndex - 1, LineIndex - 1].CallStarted) continue;
                        LineStatus[DeviceIndex - 1, LineIndex - 1].CallStarted = true;
                        LineStatus[DeviceIndex - 1, LineIndex - 1].Incomming = true;
                        LineStatus[DeviceIndex - 1, LineIndex - 1].IsRinging = false;
                        Raise(OnCallStart, DeviceIndex, LineIndex, LineStatus[DeviceIndex - 1, LineIndex - 1].PhoneNumber ?? "", LineStatus[DeviceIndex - 1, LineIndex - 1].Incomming);
                        break;

                    case 5: // DIAL
                        byte[] DialNumberByte = new byte[BufferSize];
                        Native.GetDialNumber(ref DeviceIndex, ref LineIndex, DialNumberByte);
                        LineStatus[DeviceIndex - 1, LineIndex - 1].Incomming = false;
                        LineStatus[DeviceIndex - 1, LineIndex - 1].IsDialing = true;
                        LineStatus[DeviceIndex - 1, LineIndex - 1].LastDialUtc = DateTime.UtcNow;
                        // Digits are appended, not replaced: dial events for 1, then 2, then 3
                        // leave 123 on the line. Setting Incomming to false arms the three-second
                        // start check in the idle branch.
                        LineStatus[DeviceIndex - 1, LineIndex - 1].PhoneNumber += CleanAnsi(Encoding.Default.GetString(DialNumberByte)).Trim();
                        break;

                    case 6: // RING
                        short Ring = -1;
                        Native.GetRing(ref DeviceIndex, ref LineIndex, ref Ring);
                        // Marking the line incoming keeps the idle-branch dial check from starting
                        // an outgoing call on it.
                        LineStatus[DeviceIndex - 1, LineIndex - 1].Incomming = true;
                        LineStatus[DeviceIndex - 1, LineIndex - 1].LastDialUtc = DateTime.UtcNow;
                        break;

                    case 7: // LINE DISCONNECT
                        Native.GetLineDisconnect(ref DeviceIndex, ref LineIndex);
                        Raise(OnLineDisconnected, DeviceIndex, LineIndex);
                        break;

                    case 8: // MISSED CALL
                        short Ring1 = -1;
                        Native.GetMissedCall(ref DeviceIndex, ref LineIndex, ref Ring1);
                        break;

                    case 9: // DEVICE CONNECT
                        short SerialDevice = -1, LineCountOfDevice = -1;
                        Native.GetDeviceConnect(ref DeviceIndex, ref SerialDevice, ref LineCountOfDevice);
                        Raise(OnDeviceConnected, DeviceIndex);
                        break;

                    case 10: // DEVICE DISCONNECT
                        Native.GetDeviceDisConnect(ref DeviceIndex);
                        Raise(OnDeviceDisconnected, DeviceIndex);
                        break;

                    case 20: // LINE CONNECT
                        Native.GetLineDisconnect(ref DeviceIndex, ref LineIndex);
                        Raise(OnLineConnected, DeviceIndex, LineIndex);
                        break;

                    default: break;
                }
            }
        }

        private static string CleanAnsi(string s)
        {
            // Removes every NUL character, not only trailing ones, and then trims whitespace; null
            // or empty input gives an empty string.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            return s.Replace("\0", string.Empty).Trim();
        }

        /// <summary>
        /// Each overload skips the call when the event has no subscribers. Handlers run
        /// synchronously inside the drain, so a slow handler delays every later event in the same
        /// tick.
        /// </summary>
        private void Raise(Action<int, int, string> evt, int a1, int a2, string a3) { if (evt != null) evt(a1, a2, a3); }
        private void Raise(Action<int> evt, int a1) { if (evt != null) evt(a1); }
        private void Raise(Action<int, int> evt, int a1, int a2) { if (evt != null) evt(a1, a2); }
        private void Raise(Action<int, int, string, bool> evt, int a1, int a2, string a3, bool a4) { if (evt != null) evt(a1, a2, a3, a4); }
        private void Raise(Action<string> evt, string a1) { if (evt != null) evt(a1); }

        /// <summary>
        /// Holds per-line state between ticks. IsRinging and CallStarted gate the start events,
        /// Incomming marks direction, PhoneNumber holds the caller ID or the digits dialled so far,
        /// and LastDialUtc times the dial wait.
        /// </summary>
        public struct Lines
        {
            public bool Incomming;
            public bool Connected;
            public string PhoneNumber;
            public bool IsRinging;
            public bool IsDialing;
            public bool CallStarted;
            public bool CallEnded;

            public DateTime LastDialUtc;
            /// <summary>
            /// Returns the line to idle. The number becomes empty, so the next dialled digits start
            /// from nothing, and LastDialUtc goes to DateTime.MinValue, far outside the
            /// three-second window.
            /// </summary>
            public void Reset()
            {
                Incomming = false;
                Connected = false;
                PhoneNumber = string.Empty;
                IsRinging = false;
                IsDialing = false;
                CallStarted = false;
                CallEnded = false;
                LastDialUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// P/Invoke declarations for the native library, using the StdCall convention. The library
        /// fills the ref shorts with device and line numbers and writes text into the byte arrays,
        /// which the callers size at 300 bytes.
        /// </summary>
        private static class Native
        {
            public const string path = "DllTechnoCaller.dll";
            /// <summary>
            /// PollOnce treats a return of 0 as an empty queue and every other code as a case of
            /// its switch.
            /// </summary>
            [DllImport(path, EntryPoint = "GetNewAnswer", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public static extern short GetNewAnswer(byte[] data);

            [DllImport(path, EntryPoint = "GetAnswer", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public static extern void GetAnswer(ref short DeviceIndex, ref short LineIndex);

            [DllImport(path, EntryPoint = "GetCallerID", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public static extern void GetCallerID(ref short DeviceIndex, ref short LineIndex, byte[] CallerIDNumber);

            [DllImport(path, EntryPoint = "GetHockOn", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public static extern void GetHockOn(ref short DeviceIndex, ref short LineIndex, ref short TimeSec1);

            [DllImport(path, EntryPoint = "GetMissedCall", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public static extern void GetMissedCall(ref short DeviceIndex, ref short LineIndex, ref short Ring);

            [DllImport(path, EntryPoint = "GetHockOff", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public static extern void GetHockOff(ref short DeviceIndex, ref short LineIndex);

            [DllImport(path, EntryPoint = "GetDialNumber", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public static extern void GetDialNumber(ref short DeviceIndex, ref short LineIndex, byte[] Dial);

            [DllImport(path, EntryPoint = "GetRing", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public static extern void GetRing(ref short DeviceIndex, ref short LineIndex, ref short Ring);

            [DllImport(path, EntryPoint = "GetLineDisconnect", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public static extern void GetLineDisconnect(ref short DeviceIndex, ref short LineIndex);

            [DllImport(path, EntryPoint = "GetDeviceConnect", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public static extern void GetDeviceConnect(ref short DeviceIndex, ref short SerialDevice, ref short LineCountOfDevice);

            [DllImport(path, EntryPoint = "GetDeviceDisConnect", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public static extern void GetDeviceDisConnect(ref short DeviceIndex);
        }
    }
}
