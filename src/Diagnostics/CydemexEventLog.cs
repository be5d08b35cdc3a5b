using System.Diagnostics;

namespace Cydemex.TalroZa.Server.Diagnostics
{
    /// <summary>
    /// The server's event log. There is no Windows event log here, so the entries go to
    /// System.Diagnostics.Trace and its listeners.
    /// </summary>
    public static class CydemexEventLog
    {
        public static void EventLogWriteError(string Message)
        {
            Trace.TraceError(Message);
        }

        public static void EventLogWriteWarning(string Message)
        {
            Trace.TraceWarning(Message);
        }
    }
}
