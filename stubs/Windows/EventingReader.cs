// Stand-in for System.Diagnostics.Eventing.Reader, the Windows event log reader, which Mono
// lacks: only the members that SelbeRia calls.
using System;

namespace System.Diagnostics.Eventing.Reader
{
    public class EventLogNotFoundException : Exception
    {
        public EventLogNotFoundException(string message) : base(message)
        {
        }
    }

    public abstract class EventRecord : IDisposable
    {
        public abstract string ToXml();

        public void Dispose()
        {
        }
    }
}
