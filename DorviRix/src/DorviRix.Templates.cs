/*
 * Writes events whose payload is a list of strings. Each Template method passes its arguments, in
 * the order given, to WriteStrings. WriteStrings builds native EventData descriptors for them and
 * calls WriteEvent, so the order of the parameters is the order of the fields in the event.
 */
using System;
using System.Diagnostics.Eventing;
using System.Runtime.InteropServices;

namespace DorviRix.Namespace
{
    internal partial class EventProviderVersionTwo
    {
        internal bool TemplateSSM_Event(ref EventDescriptor eventDescriptor, string EventOID, string TargetOID, string Type, string Severity, string Message, string Time)
        {
            return WriteStrings(ref eventDescriptor, EventOID, TargetOID, Type, Severity, Message, Time);
        }

        internal bool TemplateSSM_SERVICE_DATA(ref EventDescriptor eventDescriptor, string SSM_IP, string HostOID, string ServiceOID, string LastCheck, string Status)
        {
            return WriteStrings(ref eventDescriptor, SSM_IP, HostOID, ServiceOID, LastCheck, Status);
        }

        internal bool TemplateSSM_HOST_DATA(ref EventDescriptor eventDescriptor, string SSM_IP, string HostOID, string LastCheck, string Status)
        {
            return WriteStrings(ref eventDescriptor, SSM_IP, HostOID, LastCheck, Status);
        }

        internal bool TemplateSSM_DATA(ref EventDescriptor eventDescriptor, string IP, string LastCheck, string Status)
        {
            return WriteStrings(ref eventDescriptor, IP, LastCheck, Status);
        }

        /// <summary>
        /// Lays the fields out in order as EventData descriptors, each pointing at a zero-terminated
        /// UTF-16 copy of the string (a null string is written as an empty one), and writes the event.
        /// </summary>
        private unsafe bool WriteStrings(ref EventDescriptor eventDescriptor, params string[] fields)
        {
            // The descriptors live on the stack only for this call, which is enough because
            // WriteEvent has returned before the frame ends.
            EventData* data = stackalloc EventData[fields.Length];
            // Entries not yet filled stay IntPtr.Zero, so if a copy fails partway, the finally
            // frees only what was allocated (FreeHGlobal does nothing for zero).
            IntPtr[] copies = new IntPtr[fields.Length];
            try
            {
                for (int i = 0; i < fields.Length; i++)
                {
                    string field = fields[i] ?? string.Empty;
                    copies[i] = Marshal.StringToHGlobalUni(field);
                    data[i].DataPointer = (ulong)copies[i].ToInt64();
                    // The size counts the terminating zero: "UP" gives (2 + 1) * 2 = 6 bytes.
                    data[i].Size = (uint)((field.Length + 1) * sizeof(char));
                    data[i].Reserved = 0;
                }
                return WriteEvent(ref eventDescriptor, fields.Length, (IntPtr)data);
            }
            finally
            {
                // The copies are freed only after WriteEvent returns, since the descriptors point
                // into them.
                foreach (IntPtr copy in copies)
                    Marshal.FreeHGlobal(copy);
            }
        }
    }
}
