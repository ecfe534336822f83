// Stand-in for Windows ETW (System.Diagnostics.Eventing), which is part of the Windows operating
// system and missing from Mono. A trace session is the file named by ETW_STANDIN_LOG (read at each
// call): when it is set, the provider is enabled and each event is appended to it as one line;
// when it is unset, no session listens. Line: provider id, event id (decimal), channel (decimal),
// keyword (hex), then the string fields in order, tab-separated, with \ tab CR LF in a field
// written as \\ \t \r \n.
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace System.Diagnostics.Eventing
{
    public struct EventDescriptor
    {
        public EventDescriptor(int id, byte version, byte channel, byte level, byte opcode, int task, long keywords)
        {
            EventId = id;
            Channel = channel;
            Keywords = keywords;
        }

        public int EventId { get; }
        public byte Channel { get; }
        public long Keywords { get; }
    }

    public class EventProvider
    {
        private static readonly object FileLock = new object();
        private readonly Guid providerId;

        public EventProvider(Guid providerGuid)
        {
            providerId = providerGuid;
        }

        private static string SessionFile => Environment.GetEnvironmentVariable("ETW_STANDIN_LOG");

        public bool IsEnabled() => !string.IsNullOrEmpty(SessionFile);

        // Reads dataCount 16-byte descriptors at data: pointer at offset 0, size in bytes at 8
        // (each field a UTF-16 string, the size counting its terminating zero).
        protected bool WriteEvent(ref EventDescriptor eventDescriptor, int dataCount, IntPtr data)
        {
            string path = SessionFile;
            if (string.IsNullOrEmpty(path))
                return true; // no session listens: nothing is logged, as with ETW
            var line = new StringBuilder();
            line.Append(providerId.ToString("D")).Append('\t').Append(eventDescriptor.EventId)
                .Append('\t').Append(eventDescriptor.Channel)
                .Append("\t0x").Append(eventDescriptor.Keywords.ToString("X16"));
            for (int i = 0; i < dataCount; i++)
            {
                IntPtr ptr = new IntPtr(Marshal.ReadInt64(data, 16 * i));
                int chars = Marshal.ReadInt32(data, 16 * i + 8) / 2;
                string field = ptr == IntPtr.Zero || chars <= 0 ? "" : Marshal.PtrToStringUni(ptr, chars).TrimEnd('\0');
                line.Append('\t').Append(field.Replace("\\", "\\\\").Replace("\t", "\\t")
                    .Replace("\r", "\\r").Replace("\n", "\\n"));
            }
            line.Append('\n');
            try
            {
                lock (FileLock)
                    File.AppendAllText(path, line.ToString(), new UTF8Encoding(false));
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false; // the session could not take the event
            }
        }
    }
}
