/*
 * Wraps a native response object whose settings are named for message processing, stopping the
 * channel with an error flag and reason, and resending after a delay, and which also collects log
 * messages and key/value log values. Every property reads or writes the native object directly and
 * nothing is cached in the wrapper. Each accessor keeps the wrapper alive until its native call
 * returns. The log methods throw an owned native Exception on a nonzero result.
 */
using System;
using System.Runtime.InteropServices;

namespace talmeTor.IGC
{
    public class MessageReceivedResponse
    {
        /// <summary>
        /// The default constructor passes stub handle 0 here to get a new native object.
        /// </summary>
        [DllImport("IGC", CharSet = CharSet.Ansi)]
        private static extern Int32 IGCmessageReceivedResponseCreate(
            Int32 StubHandle,
            out IntPtr Handle);

        [DllImport("IGC", CharSet = CharSet.Ansi)]
        private static extern Int32 IGCmessageReceivedResponseDestroy(
            Int32 Handle);

        [DllImport("IGC", CharSet = CharSet.Ansi)]
        private static extern Int32 IGCmessageReceivedResponseSetMessageProcessed(
            Int32 Handle,
            Boolean MessageProcessed);

        /// <summary>
        /// The out flag is marshalled as a single byte; every Boolean getter in this class uses the
        /// same form.
        /// </summary>
        [DllImport("IGC", CharSet = CharSet.Ansi)]
        private static extern Int32 IGCmessageReceivedResponseGetMessageProcessed(
            Int32 Handle,
            [MarshalAsAttribute(UnmanagedType.I1)] out Boolean MessageProcessed);

        [DllImport("IGC", CharSet = CharSet.Ansi)]
        private static extern Int32 IGCmessageReceivedResponseSetStopChannel(
            Int32 Handle,
            Boolean StopChannel);

        [DllImport("IGC", CharSet = CharSet.Ansi)]
        private static extern Int32 IGCmessageReceivedResponseGetStopChannel(
            Int32 Handle,
            [MarshalAsAttribute(UnmanagedType.I1)] out Boolean StopChannel);

        [DllImport("IGC", CharSet = CharSet.Ansi)]
        private static extern Int32 IGCmessageReceivedResponseSetStopChannelErrorFlag(
            Int32 Handle,
            Boolean StopChannelErrorFlag);

        [DllImport("IGC", CharSet = CharSet.Ansi)]
        private static extern Int32 IGCmessageReceivedResponseGetStopChannelErrorFlag(
            Int32 Handle,
            [MarshalAsAttribute(UnmanagedType.I1)] out Boolean StopChannelErrorFlag);

        [DllImport("IGC", CharSet = CharSet.Ansi)]
        private static extern Int32 IGCmessageReceivedResponseSetStopChannelReason(
            Int32 Handle,
            [MarshalAsAttribute(UnmanagedType.LPStr), In] String StopChannelReason);

        /// <summary>
        /// Receives a pointer to a native ANSI string, which the property getter copies into a
        /// managed string.
        /// </summary>
        [DllImport("IGC", CharSet = CharSet.Ansi)]
        private static extern unsafe Int32 IGCmessageReceivedResponseGetStopChannelReason(
            Int32 Handle,
            sbyte** StopChannelReason);

        [DllImport("IGC", CharSet = CharSet.Ansi)]
        private static extern Int32 IGCmessageReceivedResponseSetResendMessage(
            Int32 Handle,
            Boolean ResendMessage);

        [DllImport("IGC", CharSet = CharSet.Ansi)]
        private static extern Int32 IGCmessageReceivedResponseGetResendMessage(
            Int32 Handle,
            [MarshalAsAttribute(UnmanagedType.I1)] out Boolean ResendMessage);

        [DllImport("IGC", CharSet = CharSet.Ansi)]
        private static extern Int32 IGCmessageReceivedResponseSetResendMessageDelay(
            Int32 Handle,
            UInt32 ResendMessageDelay);

        [DllImport("IGC", CharSet = CharSet.Ansi)]
        private static extern Int32 IGCmessageReceivedResponseGetResendMessageDelay(
            Int32 Handle,
            out UInt32 ResendMessageDelay);

        /// <summary>
        /// LogMessageType receives the integer value of an IGClogMessageType.
        /// </summary>
        [DllImport("IGC", CharSet = CharSet.Ansi)]
        private static extern Int32 IGCmessageReceivedResponseAddLogMessage(
            Int32 Handle,
            Int32 LogMessageType,
            String LogMessage);

        [DllImport("IGC", CharSet = CharSet.Ansi)]
        private static extern Int32 IGCmessageReceivedResponseAddLogValue(
            Int32 Handle,
            String LogKey,
            String LogValue);

        [DllImport("IGC", CharSet = CharSet.Ansi)]
        private static extern Int32 IGCmessageReceivedResponseRemoveLogValue(
            Int32 Handle,
            String LogKey);

        [DllImport("IGC", CharSet = CharSet.Ansi)]
        private static extern unsafe Int32 IGCmessageReceivedResponselogValue(
            Int32 Handle,
            String LogKey,
            sbyte** pLogValue);

        /// <summary>
        /// Native object handle; IsOwner decides whether the finalizer destroys it.
        /// </summary>
        private Int32 Handle;
        private Boolean IsOwner;

        /// <summary>
        /// Creates a fresh native response owned by this wrapper, so the finalizer destroys it;
        /// processor callbacks instead use the adopting constructor with ownership off.
        /// </summary>
        public MessageReceivedResponse()
        {
            IsOwner = true;
            IntPtr tempIntPtr;
            IGCmessageReceivedResponseCreate(0, out tempIntPtr);
            Handle = (Int32)tempIntPtr;
        }

        /// <summary>
        /// MessageProcessor callbacks call this with iIsOwner false, so a wrapper collected after
        /// the handler returns leaves the native response intact.
        /// </summary>
        public MessageReceivedResponse(Int32 InternalHandle, Boolean iIsOwner)
        {
            IsOwner = iIsOwner;
            Handle = InternalHandle;
        }

        ~MessageReceivedResponse()
        {
            if (IsOwner)
                IGCmessageReceivedResponseDestroy(Handle);
        }

        public Boolean MessageProcessed
        {
            get
            {
                Boolean tempBoolean;
                IGCmessageReceivedResponseGetMessageProcessed(Handle, out tempBoolean);
                GC.KeepAlive(this);
                return tempBoolean;
            }

            set
            {
                IGCmessageReceivedResponseSetMessageProcessed(Handle, value);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Like every property here, the value is stored in the native object as soon as the setter
        /// returns.
        /// </summary>
        public Boolean StopChannel
        {
            get
            {
                Boolean tempBoolean;
                IGCmessageReceivedResponseGetStopChannel(Handle, out tempBoolean);
                GC.KeepAlive(this);
                return tempBoolean;
            }

            set
            {
                IGCmessageReceivedResponseSetStopChannel(Handle, value);
                GC.KeepAlive(this);
            }
        }

        public Boolean StopChannelErrorFlag
        {
            get
            {
                Boolean tempBoolean;
                IGCmessageReceivedResponseGetStopChannelErrorFlag(Handle, out tempBoolean);
                GC.KeepAlive(this);
                return tempBoolean;
            }

            set
            {
                IGCmessageReceivedResponseSetStopChannelErrorFlag(Handle, value);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// The getter copies the native characters with the String(sbyte*) constructor, which reads
        /// up to the terminating zero byte using the system ANSI code page.
        /// </summary>
        public unsafe String StopChannelReason
        {
            get
            {
                sbyte* sbytePtr;
                IGCmessageReceivedResponseGetStopChannelReason(Handle, &sbytePtr);
                String temp = new String(sbytePtr);
                // KeepAlive comes after the copy, so the finalizer cannot destroy an owned native
                // object before the string is read.
                GC.KeepAlive(this);
                return temp;
            }

            set
            {
                IGCmessageReceivedResponseSetStopChannelReason(Handle, value);
                GC.KeepAlive(this);
            }
        }

        public Boolean ResendMessage
        {
            get
            {
                Boolean tempBoolean;
                IGCmessageReceivedResponseGetResendMessage(Handle, out tempBoolean);
                GC.KeepAlive(this);
                return tempBoolean;
            }

            set
            {
                IGCmessageReceivedResponseSetResendMessage(Handle, value);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Passed to and read from the native object unchanged; this wrapper sets no unit or range.
        /// </summary>
        public UInt32 ResendMessageDelay
        {
            get
            {
                UInt32 UintTemp;
                IGCmessageReceivedResponseGetResendMessageDelay(Handle, out UintTemp);
                GC.KeepAlive(this);
                return UintTemp;
            }

            set
            {
                IGCmessageReceivedResponseSetResendMessageDelay(Handle, value);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// The enum is passed as its integer value; a nonzero result is wrapped as an owned native
        /// Exception and thrown.
        /// </summary>
        public void addLogMessage(IGClogMessageType LogMessageType, String LogMessage)
        {
            Int32 res = IGCmessageReceivedResponseAddLogMessage(Handle, (int)LogMessageType, LogMessage);
            if (res != 0)
            {
                talmeTor.IGC.Exception e = new talmeTor.IGC.Exception(res, true);
                throw e;
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Adds a key/value entry to the native log values; RemoveLogValue takes the same key to
        /// drop it.
        /// </summary>
        public void AddLogValue(String LogKey, String LogValue)
        {
            Int32 res = IGCmessageReceivedResponseAddLogValue(Handle, LogKey, LogValue);
            if (res != 0)
            {
                talmeTor.IGC.Exception e = new talmeTor.IGC.Exception(res, true);
                throw e;
            }
            GC.KeepAlive(this);
        }

        public void RemoveLogValue(String LogKey)
        {
            Int32 res = IGCmessageReceivedResponseRemoveLogValue(Handle, LogKey);
            if (res != 0)
            {
                talmeTor.IGC.Exception e = new talmeTor.IGC.Exception(res, true);
                throw e;
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Looks up LogKey on the native side and copies the returned ANSI string into LogValue. On
        /// a nonzero result the exception is thrown before LogValue is assigned, so the caller's
        /// value stays as it was.
        /// </summary>
        public unsafe void logValue(String LogKey, ref String LogValue)
        {
            sbyte* pLogValue;
            Int32 res = IGCmessageReceivedResponselogValue(Handle, LogKey, &pLogValue);
            if (res != 0)
            {
                talmeTor.IGC.Exception e = new talmeTor.IGC.Exception(res, true);
                throw e;
            }
            LogValue = new String(pLogValue);
            GC.KeepAlive(this);
        }
    }
}
