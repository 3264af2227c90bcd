/*
 * Wraps a native IGC message request/response object in a managed class, reaching it through an
 * integer handle. Each property and method calls one exported IGC function with that handle and
 * converts returned null-terminated byte strings into managed strings. The log methods turn any
 * nonzero native result into a thrown Exception. Whether the finalizer destroys the native object
 * depends on the ownership flag, and each call ends with GC.KeepAlive so finalization cannot run
 * while the handle is in use.
 */
using System;
using System.Runtime.InteropServices;

namespace talmeTor.IGC
{
	/// <summary>
	/// addLogMessage sends the severity as its underlying int, so Nil is 0 and Warning is 4.
	/// Reordering the members changes the values the native side receives.
	/// </summary>
	public enum IGClogMessageType
	{ 
		Nil,
		Error,
		Info,
		Debug,
		Warning
	}

	public class MessageRequestResponse
	{
		/// <summary>
		/// Native object id, either returned by IGCmessageRequestResponseCreate or supplied by the
		/// caller. Every extern call passes it back.
		/// </summary>
		private int Handle;
        /// <summary>
        /// When true, the finalizer destroys the native object. A wrapper built over a borrowed
        /// handle leaves the object alive.
        /// </summary>
        private bool IsOwner;

		[System.Runtime.InteropServices.DllImport("IGC")]
		private static extern int IGCmessageRequestResponseCreate(int StubHandle, out IntPtr Handle);

		[System.Runtime.InteropServices.DllImport("IGC")]
		private static extern int IGCmessageRequestResponseDestroy(int Handle);

		[System.Runtime.InteropServices.DllImport("IGC")]
		private static extern int IGCmessageRequestResponseSetOutboundMessage(int Handle, [System.Runtime.InteropServices.In] [MarshalAs(UnmanagedType.LPStr)] string OutboundMessage);

		[System.Runtime.InteropServices.DllImport("IGC")]
		private static extern unsafe int IGCmessageRequestResponseGetOutboundMessage(int Handle, sbyte** OutboundMessage);

		[System.Runtime.InteropServices.DllImport("IGC")]
		private static extern int IGCmessageRequestResponseSetMessageIsError(int Handle, bool MessageIsError);

		[System.Runtime.InteropServices.DllImport("IGC")]
		private static extern int IGCmessageRequestResponseGetMessageIsError(int Handle, [MarshalAs(UnmanagedType.I1)] out bool MessageIsError);

		[System.Runtime.InteropServices.DllImport("IGC")]
		private static extern int IGCmessageRequestResponseSetMessageId(int Handle, [System.Runtime.InteropServices.In] [MarshalAs(UnmanagedType.LPStr)] string MessageId);

		[System.Runtime.InteropServices.DllImport("IGC")]
		private static extern unsafe int IGCmessageRequestResponseGetMessageId(int Handle, sbyte** MessageId);

		[System.Runtime.InteropServices.DllImport("IGC")]
		private static extern int IGCmessageRequestResponseSetStopChannel(int Handle, bool StopChannel);

		[System.Runtime.InteropServices.DllImport("IGC")]
		private static extern int IGCmessageRequestResponseGetStopChannel(int Handle, [MarshalAs(UnmanagedType.I1)] out bool StopChannel);

		[System.Runtime.InteropServices.DllImport("IGC")]
		private static extern int IGCmessageRequestResponseSetStopChannelErrorFlag(int Handle, bool StopChannelErrorFlag);

		[System.Runtime.InteropServices.DllImport("IGC")]
		private static extern int IGCmessageRequestResponseGetStopChannelErrorFlag(int Handle, [MarshalAs(UnmanagedType.I1)] out bool StopChannelErrorFlag);

		[System.Runtime.InteropServices.DllImport("IGC")]
		private static extern int IGCmessageRequestResponseSetStopChannelReason(int Handle, string StopChannelReason);

		[System.Runtime.InteropServices.DllImport("IGC")]
		private static extern unsafe int IGCmessageRequestResponseGetStopChannelReason(int Handle, sbyte** StopChannelReason);

		[System.Runtime.InteropServices.DllImport("IGC")]
		private static extern int IGCmessageRequestResponseAddLogMessage(int Handle, int LogMessageType, string LogMessage);

		[System.Runtime.InteropServices.DllImport("IGC")]
		private static extern int IGCmessageRequestResponseAddLogValue(int Handle, string LogKey, string LogValue);

		[System.Runtime.InteropServices.DllImport("IGC")]
		private static extern int IGCmessageRequestResponseRemoveLogValue(int Handle, string LogKey);

		[System.Runtime.InteropServices.DllImport("IGC")]
		private static extern unsafe int IGCmessageRequestResponselogValue(int Handle, string LogKey, sbyte** pLogValue);


			public 		MessageRequestResponse()
            {
                IsOwner = true;
				IntPtr iHandle;
				// Creates a fresh native object with 0 as the stub handle. The pointer-sized
				// result is then stored as an int.
				IGCmessageRequestResponseCreate(0, out iHandle);
				Handle = (int)iHandle;
			}
			
			/// <summary>
			/// Wraps an existing handle without creating anything. Pass iIsOwner true only for the
			/// one wrapper that is meant to destroy it.
			/// </summary>
			public 		MessageRequestResponse(Int32 InternalHandle, bool iIsOwner)
			{
                IsOwner = iIsOwner;
				Handle = InternalHandle;
			}
			
			~			MessageRequestResponse()
			{
                // Borrowed handles are skipped, so the native object outlives this wrapper.
                if (IsOwner)
                {
                    IGCmessageRequestResponseDestroy(Handle);
                }
			}
			
			public unsafe string		OutboundMessage
			{
				get
				{
					sbyte * OutboundMessage;
					// The native call stores a pointer to a null-terminated byte string, which new
					// string(sbyte*) decodes into a managed string.
					IGCmessageRequestResponseGetOutboundMessage(Handle, &OutboundMessage);
					string ret = new string(OutboundMessage);
	 				// Keeps this wrapper reachable until the native read and string conversion are
	 				// done, so the finalizer cannot destroy the handle mid-call.
	 				GC.KeepAlive(this);
					return ret;
				}

				set
				{
					IGCmessageRequestResponseSetOutboundMessage(Handle, value);
	 				GC.KeepAlive(this);
				}
			}
			
			[Obsolete("MessageIsError has been superseded by AddLogMessage")]
			public bool				MessageIsError
			{
				get
				{
					Boolean MessageIsError;
					IGCmessageRequestResponseGetMessageIsError(Handle, out MessageIsError);
	 				GC.KeepAlive(this);
					return MessageIsError;
				}

				set
				{
					IGCmessageRequestResponseSetMessageIsError(Handle, value);
	 				GC.KeepAlive(this);
				}
			}
			
			
			public unsafe string		MessageId
			{
				get
				{
					sbyte * MessageId;
					IGCmessageRequestResponseGetMessageId(Handle, &MessageId);
					// Uses the same pointer-to-string conversion as OutboundMessage.
					string ret = new string(MessageId);
	 				GC.KeepAlive(this);
					return ret;
				}

				set
				{
					IGCmessageRequestResponseSetMessageId(Handle, value);
	 				GC.KeepAlive(this);
				}
			}
			
			
			
			
			public bool				StopChannel
			{
				get
				{
					Boolean StopChannel;
					// Reads the value back as a one-byte bool, following the I1 marshalling on the
					// import.
					IGCmessageRequestResponseGetStopChannel(Handle, out StopChannel);
	 				GC.KeepAlive(this);
					return StopChannel;
				}

				set
				{
					IGCmessageRequestResponseSetStopChannel(Handle, value);
	 				GC.KeepAlive(this);
				}
			}
			
			
			public bool				StopChannelErrorFlag
			{
				get
				{
					Boolean StopChannelErrorFlag;
					IGCmessageRequestResponseGetStopChannelErrorFlag(Handle, out StopChannelErrorFlag);
	 				GC.KeepAlive(this);
					return StopChannelErrorFlag;
				}

				set
				{
					IGCmessageRequestResponseSetStopChannelErrorFlag(Handle, value);
	 				GC.KeepAlive(this);
				}
			}
			
			
			public unsafe string		StopChannelReason
			{
				get
				{
					sbyte * StopChannelReason;
					IGCmessageRequestResponseGetStopChannelReason(Handle, &StopChannelReason);
					// Uses the same pointer-to-string conversion as OutboundMessage.
					string ret = new string(StopChannelReason);
	 				GC.KeepAlive(this);
					return ret;
				}

				set
				{
					IGCmessageRequestResponseSetStopChannelReason(Handle, value);
	 				GC.KeepAlive(this);
				}
			}
			
			public void addLogMessage(IGClogMessageType LogMessageType, String LogMessage)
			{
				// The enum is cast to its number; for example, IGClogMessageType.Error is sent as
				// 1.
				int ret = IGCmessageRequestResponseAddLogMessage(Handle, (int)LogMessageType, LogMessage);
				// Any nonzero native result counts as failure and is raised as an Exception built
				// from that code. The KeepAlive below is then not reached.
				if (ret != 0)
				{
					Exception e = new Exception(ret, true);
					throw e;
				}
				GC.KeepAlive(this);
			}
			
			/// <summary>
			/// Stores a key/value pair in the native log values. A nonzero result throws, as in
			/// addLogMessage.
			/// </summary>
			public void AddLogValue(String LogKey, String LogValue)
			{
				int ret = IGCmessageRequestResponseAddLogValue(Handle, LogKey, LogValue);
				if (ret != 0)
				{
					Exception e = new Exception(ret, true);
					throw e;
				}
				GC.KeepAlive(this);
			}
			
			
			public void RemoveLogValue(String LogKey)
			{
				// Follows the same check-and-throw pattern for removing a key.
				int ret = IGCmessageRequestResponseRemoveLogValue(Handle, LogKey);
				if (ret != 0)
				{
					Exception e = new Exception(ret, true);
					throw e;
				}
				GC.KeepAlive(this);
			}
			
			/// <summary>
			/// Looks up LogKey in the native log values through a returned byte-string pointer.
			/// </summary>
			public unsafe void logValue(System.String LogKey, ref String LogValue)
			{
				sbyte * pLogValue;
				int ret = IGCmessageRequestResponselogValue(Handle, LogKey, &pLogValue);
				// On a nonzero result the Exception is thrown before the assignment below, so the
				// caller's LogValue stays unchanged.
				if (ret != 0)
				{
					Exception e = new Exception(ret, true);
					throw e;
				}
				LogValue = new string(pLogValue);
				GC.KeepAlive(this);
			}
			
	}
}
