/*
 * Keeps an in-memory log of calls and mirrors it to a JSON file after every change. A ring appends
 * a new record; answer and end events stamp the newest still-open record for the same device and
 * line. Each change serializes a snapshot under the state lock and queues its disk write behind
 * the previous one, so AddRing and the Mark methods do not wait on disk I/O. The constructor
 * writes an empty log over any existing file. JsonPrettyPrinter also indents the config file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CallerIdApp
{
    // Disk format: {"calls":[ ... ]}, records in insertion order (oldest first).
    public class CallLogStore
    {
        private readonly List<CallRecord> _records;
        /// <summary>
        /// Starts at 1 for each store and is never read back from disk, so Ids are unique only
        /// within one run.
        /// </summary>
        private int _nextId;

        public string FilePath { get; }

        private readonly object _stateLock = new object(); // guards _records/_nextId
        private readonly object _ioLock = new object();    // serializes actual disk writes
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();
        /// <summary>
        /// Tail of the chain of queued writes; only SaveAsync replaces it, and only inside
        /// _stateLock.
        /// </summary>
        private Task _lastWrite = Task.CompletedTask;

        public CallLogStore(string filePath)
        {
            FilePath = filePath;
            string dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            _records = new List<CallRecord>(); // empty until the first call comes in
            _nextId = 1;
            // Writes the empty log at once, so before any call arrives the file holds {"calls":
            // []} spread over three lines.
            SaveSync();
        }

        public int Count { get { lock (_stateLock) return _records.Count; } }

        public CallRecord AddRing(int deviceIndex, int lineIndex, string phoneNumber)
        {
            lock (_stateLock)
            {
                // A null or empty number is stored as Unknown. Timestamps are round-trip ISO 8601
                // text in UTC, and the later stamps stay null until they are set.
                var record = new CallRecord
                {
                    Id = _nextId++,
                    DeviceIndex = deviceIndex,
                    LineIndex = lineIndex,
                    PhoneNumber = string.IsNullOrEmpty(phoneNumber) ? "Unknown" : phoneNumber,
                    Status = "Ringing",
                    RingAtUtc = DateTime.UtcNow.ToString("o"),
                    seen = false
                };
                _records.Add(record);
                SaveAsync();
                return record;
            }
        }

        public CallRecord MarkAnswered(int deviceIndex, int lineIndex)
        {
            lock (_stateLock)
            {
                CallRecord r = FindOpenRecord(deviceIndex, lineIndex);
                // Null when the line has no open record, for example an answer on a line that
                // never went through AddRing.
                if (r == null) return null;
                r.Status = "Answered";
                r.AnsweredAtUtc = DateTime.UtcNow.ToString("o");
                SaveAsync();
                return r;
            }
        }

        public CallRecord MarkEnded(int deviceIndex, int lineIndex)
        {
            lock (_stateLock)
            {
                CallRecord r = FindOpenRecord(deviceIndex, lineIndex);
                if (r == null) return null;
                // Only an answered call becomes Ended; a call still Ringing when it ends becomes
                // Missed. Setting EndedAtUtc closes the record, so FindOpenRecord skips it
                // afterwards.
                r.Status = (r.Status == "Answered") ? "Ended" : "Missed";
                r.EndedAtUtc = DateTime.UtcNow.ToString("o");
                SaveAsync();
                return r;
            }
        }

        private CallRecord FindOpenRecord(int deviceIndex, int lineIndex)
        {
            // A record is open while EndedAtUtc is null. If records 3 and 7 are both open on the
            // same device and line, 7 is returned.
            return _records
                .Where(r => r.DeviceIndex == deviceIndex && r.LineIndex == lineIndex && r.EndedAtUtc == null)
                .OrderByDescending(r => r.Id)
                .FirstOrDefault();
        }

        private void SaveAsync()
        {
            // Serialized here, while the caller still holds _stateLock, so the queued write
            // carries the list as it stood at this change and later edits cannot leak into it.
            string content = Serialize();
            // Each write follows the one before it, so the snapshots reach the disk in the order
            // in which they were taken.
            _lastWrite = _lastWrite.ContinueWith(t => WriteToDisk(content), TaskScheduler.Default);
        }

        private void SaveSync()
        {
            WriteToDisk(Serialize());
        }

        private string Serialize()
        {
            return JsonPrettyPrinter.Format(_serializer.Serialize(new CallLogFile { calls = _records }));
        }

        private void WriteToDisk(string content)
        {
            lock (_ioLock)
            {
                try
                {
                    // Writes the full text to a side file first and then swaps it in; File.Move
                    // throws when the target exists, hence the delete. Any I/O error is swallowed,
                    // and the next change writes the whole list again.
                    string tmp = FilePath + ".tmp";
                    File.WriteAllText(tmp, content, System.Text.Encoding.UTF8);
                    if (File.Exists(FilePath)) File.Delete(FilePath);
                    File.Move(tmp, FilePath);
                }
                catch { }
            }
        }
    }

    public class CallRecord
    {
        public int Id { get; set; }
        public int DeviceIndex { get; set; }
        public int LineIndex { get; set; }
        public string PhoneNumber { get; set; }
        public string Status { get; set; }
        public string RingAtUtc { get; set; }
        public string AnsweredAtUtc { get; set; }
        public string EndedAtUtc { get; set; }
        public bool seen { get; set; }
    }

    public class CallLogFile
    {
        public List<CallRecord> calls { get; set; }
    }

    // JavaScriptSerializer has no indent option; pretty-print so the file stays readable.
    internal static class JsonPrettyPrinter
    {
        /// <summary>
        /// Walks the text once and tracks whether it is inside a string literal, so brackets,
        /// commas and colons inside values are copied untouched; the escape flag stops \" from
        /// ending the literal. Outside strings, { and [ open a two-space level, } and ] close one,
        /// commas break the line and colons gain a space. For example, {"a":1,"b":[2]} becomes six
        /// lines: {, then "a": 1, and "b": [ at two spaces, 2 at four, ] at two, and finally }.
        /// </summary>
        public static string Format(string json)
        {
            var sb = new System.Text.StringBuilder();
            int indent = 0;
            bool inString = false;
            bool escape = false;

            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];

                if (inString)
                {
                    sb.Append(c);
                    if (escape) escape = false;
                    else if (c == '\\') escape = true;
                    else if (c == '"') inString = false;
                    continue;
                }

                switch (c)
                {
                    case '"':
                        inString = true;
                        sb.Append(c);
                        break;
                    case '{':
                    case '[':
                        sb.Append(c);
                        if (i + 1 < json.Length && (json[i + 1] == '}' || json[i + 1] == ']'))
                        {
                            sb.Append(json[++i]); // keep empty {} / [] on one line
                        }
                        else
                        {
                            indent++;
                            sb.Append('\n').Append(' ', indent * 2);
                        }
                        break;
                    case '}':
                    case ']':
                        indent--;
                        sb.Append('\n').Append(' ', indent * 2).Append(c);
                        break;
                    case ',':
                        sb.Append(c).Append('\n').Append(' ', indent * 2);
                        break;
                    case ':':
                        sb.Append(": ");
                        break;
                    default:
                        // Whitespace outside strings is copied as is, so the input is expected to
                        // be compact, as JavaScriptSerializer emits it.
                        sb.Append(c);
                        break;
                }
            }

            return sb.ToString();
        }
    }
}
