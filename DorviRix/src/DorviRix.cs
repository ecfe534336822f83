/*
 * Writes monitoring events through Windows Event Tracing, using a single provider with a fixed
 * GUID. Each public write method in Eldeto asks the shared provider whether any trace session is
 * listening. If none is, it returns true without doing any work. Otherwise it passes its own
 * static event descriptor by ref, together with its string fields, to a template method on
 * EventProviderVersionTwo.
 */
using System;
using System.Diagnostics.Eventing;
using System.Runtime.InteropServices;
using System.Security;

namespace DorviRix.Namespace
{
    public static class Eldeto
    {
        /// <summary>
        /// One shared provider, created on first use of Eldeto; the EventProvider base constructor
        /// registers it with the GUID.
        /// </summary>
        internal static EventProviderVersionTwo m_provider = new EventProviderVersionTwo(new Guid("e58f0ebc-0309-4daf-bea9-7487a149fd5a"));
		
		/// <summary>
		/// Event descriptors are plain static fields rather than readonly ones because each is
		/// passed by ref. All three server events use channel 16, level 2 and only the top keyword
		/// bit; the unchecked cast turns that bit into a negative long.
		/// </summary>
		private static EventDescriptor SSM_SERVER_NOTIFICATION_SENT = new EventDescriptor(0x4E21,  1, 16, 2,  0,     0, unchecked((long)0x8000000000000000));
		
		private static EventDescriptor SSM_SERVER_POLICY_PROBLEM = new EventDescriptor(0x9C41,  1, 16, 2,  0,     0, unchecked((long)0x8000000000000000));
		
		private static EventDescriptor SSM_SERVER_POLICY_RECOVERY = new EventDescriptor(0x9C42,  1, 16, 2,  0,     0, unchecked((long)0x8000000000000000));
		
		/// <summary>
		/// The three data events use channel 17 and keyword bit 62, which fits in a long without a
		/// cast.
		/// </summary>
		private static EventDescriptor SSM_SERVICE_DATA = new EventDescriptor(0x2713, 1, 17, 2, 0, 0, 0x4000000000000000);
		
		private static EventDescriptor SSM_HOST_DATA = new EventDescriptor(0x2712, 1, 17, 2, 0, 0, 0x4000000000000000);
		
		private static EventDescriptor SSM_DATA = new EventDescriptor(0x2711, 1, 17, 2, 0, 0, 0x4000000000000000);
		
		public static bool EventWriteSSM_SERVER_NOTIFICATION_SENT(string EventOID, string TargetOID, string Type, string Severity, string Message, string Time)
		{
			// A disabled provider also yields true, so callers cannot tell a skipped write from a
			// written one.
			if (!m_provider.IsEnabled())
				return true;

			return m_provider.TemplateSSM_Event(ref SSM_SERVER_NOTIFICATION_SENT, EventOID, TargetOID, Type, Severity, Message, Time);
		}
		
		public static bool EventWriteSSM_SERVER_POLICY_PROBLEM(string EventOID, string TargetOID, string Type, string Severity, string Message, string Time)
		{
			if (!m_provider.IsEnabled())
				return true;

			return m_provider.TemplateSSM_Event(ref SSM_SERVER_POLICY_PROBLEM, EventOID, TargetOID, Type, Severity, Message, Time);
		}
		
		public static bool EventWriteSSM_SERVER_POLICY_RECOVERY(string EventOID, string TargetOID, string Type, string Severity, string Message, string Time)
		{
			if (!m_provider.IsEnabled())
				return true;

			return m_provider.TemplateSSM_Event(ref SSM_SERVER_POLICY_RECOVERY, EventOID, TargetOID, Type, Severity, Message, Time);
		}
		
		public static bool EventWriteSSM_SERVICE_DATA(string SSM_IP, string HostOID, string ServiceOID, string LastCheck, string Status)
		{
			if (!m_provider.IsEnabled())
				return true;

			return m_provider.TemplateSSM_SERVICE_DATA(ref SSM_SERVICE_DATA, SSM_IP, HostOID, ServiceOID, LastCheck, Status);
		}
		
		public static bool EventWriteSSM_HOST_DATA(string SSM_IP, string HostOID, string LastCheck, string Status)
		{
			if (!m_provider.IsEnabled())
				return true;

			return m_provider.TemplateSSM_HOST_DATA(ref SSM_HOST_DATA, SSM_IP, HostOID, LastCheck, Status);
		}
		
		public static bool EventWriteSSM_DATA(string IP, string LastCheck, string Status)
		{
			if (!m_provider.IsEnabled())
				return true;

			return m_provider.TemplateSSM_DATA(ref SSM_DATA, IP, LastCheck, Status);
		}
		
    }

    internal partial class EventProviderVersionTwo : EventProvider
    {

        internal EventProviderVersionTwo(Guid id)
            : base(id)
        { }

        /// <summary>
        /// Fixed 16-byte layout: the pointer is always 64 bits at offset 0, then the size at offset
        /// 8 and a reserved int at offset 12, on any platform.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        private struct EventData
        {
            [FieldOffset(0)]
            internal UInt64 DataPointer;
            [FieldOffset(8)]
            internal UInt32 Size;
            [FieldOffset(12)]
            internal int Reserved; 
        }

    }
}
