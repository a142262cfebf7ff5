/*
 * Stand-in for the Windows event log reader (System.Diagnostics.Eventing.Reader), which Mono's
 * System.Core does not have. The log named in a query is a text file,
 * $EVNEVIA_STANDIN_DIR/<log>.events (default /tmp/evnevia-standins/Security.events), one event a
 * line starting with its event id; a line appended while the watcher is enabled raises
 * EventRecordWritten when its id is one the query's EventID=… names.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Diagnostics.Eventing.Reader
{
    internal enum PathType { LogName = 1, FilePath = 2 }

    internal class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            Query = query;
        }

        internal string Path { get; }
        internal string Query { get; }
    }

    internal class EventRecord : IDisposable
    {
        internal EventRecord(int id) => Id = id;

        public int Id { get; }

        public void Dispose() { }
    }

    internal sealed class EventRecordWrittenEventArgs : EventArgs
    {
        internal EventRecordWrittenEventArgs(EventRecord record) => EventRecord = record;

        public EventRecord? EventRecord { get; }
    }

    internal class EventLogWatcher : IDisposable
    {
        private readonly string _file;
        private readonly int[] _ids;
        private Timer? _poll;
        private long _read;

        public EventLogWatcher(EventLogQuery eventQuery)
        {
            var dir = Environment.GetEnvironmentVariable("EVNEVIA_STANDIN_DIR") is { Length: > 0 } d ? d : "/tmp/evnevia-standins";
            _file = System.IO.Path.Combine(dir, eventQuery.Path + ".events");
            _ids = Regex.Matches(eventQuery.Query, @"EventID=(\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToArray();
        }

        public event EventHandler<EventRecordWrittenEventArgs>? EventRecordWritten;

        /// <summary>Enabling starts at the end of the log, so only events written from then on are raised.</summary>
        public bool Enabled
        {
            get => _poll is not null;
            set
            {
                _poll?.Dispose();
                _poll = null;
                if (!value) return;
                _read = File.Exists(_file) ? new FileInfo(_file).Length : 0;
                _poll = new Timer(_ => Poll(), null, 250, 250);
            }
        }

        private void Poll()
        {
            if (!File.Exists(_file) || new FileInfo(_file).Length <= _read) return;
            using var stream = new FileStream(_file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            stream.Position = _read;
            using var reader = new StreamReader(stream);
            var text = reader.ReadToEnd();
            var complete = text.LastIndexOf('\n') + 1;
            _read += System.Text.Encoding.UTF8.GetByteCount(text.Substring(0, complete));
            foreach (var line in text.Substring(0, complete).Split('\n'))
                if (int.TryParse(line.Split(' ')[0].Trim(), out var id) && (_ids.Length == 0 || _ids.Contains(id)))
                    EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs(new EventRecord(id)));
        }

        public void Dispose() => Enabled = false;
    }
}
