/*
 * Records a debug event with the local time of construction; ToString gives the time to
 * milliseconds, then the source and event, separated by tabs.
 */
using System;

namespace ZalmeVan
{
    public class DebugLogEntry
    {
        public DateTime Time { get; }
        public string Source { get; }
        public string Event { get; }

        public DebugLogEntry(string source, string eventDesc)
        {
            Time = DateTime.Now;
            Source = source;
            Event = eventDesc;
        }

        public override string ToString()
        {
            return $"{Time:HH:mm:ss.fff}\tAt: {Source}:\tEvent: {Event}";

        }
    }
}
