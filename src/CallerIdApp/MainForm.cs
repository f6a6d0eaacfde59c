using System.Windows.Forms;
using TechnoCallerId;

namespace CallerIdApp
{
    /// <summary>
    /// The main window: polls the device and writes each incoming call to the log, with one list
    /// line for each event that the client raises.
    /// </summary>
    public class MainForm : Form
    {
        private readonly ListBox _events = new ListBox { Dock = DockStyle.Fill };
        private readonly CallLogStore _store;
        private readonly TechnoCallerIdClient _client;

        public MainForm()
        {
            Text = "CallerIdApp";
            Controls.Add(_events);

            AppConfig config = AppConfig.Load();
            _store = new CallLogStore(config.JsonOutputPath);

            // Created on the window's thread, so its timer raises the events here.
            _client = new TechnoCallerIdClient();
            _client.OnDeviceConnected += device => AddLine("Device " + device + " connected");
            _client.OnDeviceDisconnected += device => AddLine("Device " + device + " disconnected");
            _client.OnLineConnected += (device, line) => AddLine("Line " + device + "/" + line + " connected");
            _client.OnLineDisconnected += (device, line) => AddLine("Line " + device + "/" + line + " disconnected");
            _client.OnRing += (device, line, number) =>
            {
                _store.AddRing(device, line, number);
                AddLine("Ring " + device + "/" + line + ": " + number);
            };
            _client.OnCallStart += (device, line, number, incoming) =>
            {
                if (incoming) _store.MarkAnswered(device, line);
                AddLine("Call started " + device + "/" + line + (incoming ? " incoming: " : " outgoing: ") + number);
            };
            _client.OnCallEnd += (device, line, number, incoming) =>
            {
                _store.MarkEnded(device, line);
                AddLine("Call ended " + device + "/" + line + ": " + number);
            };
            _client.OnPollError += AddLine;
            _client.Start();
        }

        private void AddLine(string text)
        {
            _events.Items.Add(text);
        }

        /// <summary>
        /// Closing the window stops polling.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _client.Dispose();
            base.OnFormClosed(e);
        }
    }
}
