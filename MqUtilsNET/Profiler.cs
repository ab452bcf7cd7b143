using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace MqUtilsNET
{
    /// <summary>
    /// Profiler: times labelled sections (Start/Stop, which may nest) and messages, and writes them to the
    /// event log at Finish: at the General level when created with logAlways true, else at the Debug level.
    /// </summary>
    public class Profiler
    {
        private readonly bool _logAlways;
        private readonly Stack<KeyValuePair<string, Stopwatch>> _sections = new Stack<KeyValuePair<string, Stopwatch>>();
        private readonly StringBuilder _report = new StringBuilder();

        public Profiler() : this(false) { }

        public Profiler(bool logAlways)
        {
            _logAlways = logAlways;
        }

        public void Start(string label)
        {
            _sections.Push(new KeyValuePair<string, Stopwatch>(label, Stopwatch.StartNew()));
        }

        public void Stop()
        {
            if (_sections.Count == 0)
                return;
            KeyValuePair<string, Stopwatch> section = _sections.Pop();
            _report.AppendLine(new string(' ', 2 * _sections.Count) + section.Key + ": " + section.Value.ElapsedMilliseconds + " ms");
        }

        public void Message(string message)
        {
            _report.AppendLine(new string(' ', 2 * _sections.Count) + message);
        }

        public void Finish()
        {
            while (_sections.Count > 0)
                Stop();
            MqEventLog.LogInformation("Profiler" + Environment.NewLine + _report, _logAlways ? MqEventLog.EventLogLevel.General : MqEventLog.EventLogLevel.Debug);
            _report.Clear();
        }
    }
}
