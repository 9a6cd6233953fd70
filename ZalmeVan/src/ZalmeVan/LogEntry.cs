/*
 * Records one traffic or log line with its type, endpoints and timeout, stamped with the local
 * time at construction. ToString joins the time, Index, type and message, from, to, and a timeout
 * that is shown only for Tx entries.
 */
using System;

namespace ZalmeVan
{
    public class LogEntry
    {
        public LogTypes Type { get; }
        public DateTime Time { get; }
        public string Message { get; }
        public string From { get; }
        public string To { get; }
        public int Timeout { get; }

        /// <summary>
        /// Settable, unlike the other members, and printed right after the time.
        /// </summary>
        public int Index { get; set; }

        public string MessageStr => $"{Type}: {Message}";
        public string FromStr => "From: " + From;
        public string ToStr => "To: " + To;
        public string TimeoutStr => Type == LogTypes.Tx ? $"TO: {Timeout} ms" : "";

        public LogEntry(LogTypes type, string message, string from, string to, int timeout)
        {
            Type = type;
            Time = DateTime.Now;
            Message = message;
            From = from;
            To = to;
            Timeout = timeout;
        }

        public override string ToString()
        {
            return $"{Time:HH:mm:ss.fff} {Index} {MessageStr}, {FromStr}, {ToStr} {TimeoutStr}";
        }
    }
}
