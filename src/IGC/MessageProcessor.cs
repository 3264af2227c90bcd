/*
 * Wraps a native message processor from the IGC library: it connects to a host by port and client
 * id, and turns native callbacks into managed events. Each constructor registers six private
 * callback delegates with the native object and keeps them in fields. Each callback wraps its
 * native arguments, for instance a response handle as a non-owning MessageReceivedResponse, and
 * then invokes whatever handlers the matching event holds at that moment. If no handler is
 * attached when a callback arrives, nothing is invoked. Native calls returning nonzero have that
 * result wrapped as an owned native Exception and thrown.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace talmeTor.IGC
{
   public class MessageProcessor
      {


      [DllImport("IGC", CharSet = CharSet.Ansi)]
      private static extern Int32 IGCmessageProcessorCreate(Int32 StubHandle, out IntPtr Handle);

      [DllImport("IGC", CharSet = CharSet.Ansi)]
      private static extern Int32 IGCmessageProcessorDestroy(Int32 Handle);

      [DllImport("IGC", CharSet = CharSet.Ansi)]
      private static extern Int32 IGCmessageProcessorconnect(Int32 Handle,String Host, Int32 Port,String ClientID);

      [DllImport("IGC", CharSet = CharSet.Ansi)]
      private static extern Int32 IGCmessageProcessordisconnect(Int32 Handle);

      [DllImport("IGC", CharSet = CharSet.Ansi)]
      private static extern Int32 IGCmessageProcessorsetDebugFileName(Int32 Handle, String FileName); 

      /// <summary>
      /// Native-facing signature: the third argument is the raw handle of a response object, which
      /// is wrapped before the public handlers see it.
      /// </summary>
      private delegate void IGCmessageProcessorOnMessageReceivedCallback(Int32 StubHandle, String Message, Int32 MessageResponse);
      /// <summary>
      /// Handlers receive the message text and a response wrapper whose properties they can set.
      /// </summary>
      public delegate void IGCmessageProcessorOnMessageReceived(Object sender, EventArgs e, String Message, MessageReceivedResponse MessageResponse);

      [DllImport("IGC", CharSet = CharSet.Ansi)]
      private static extern Int32 IGCmessageProcessorSetOnMessageReceived(Int32 Handle, IGCmessageProcessorOnMessageReceivedCallback Callback);

      /// <summary>
      /// Combined multicast list for OnMessageReceived; null until the first handler is added.
      /// </summary>
      private IGCmessageProcessorOnMessageReceived MessageReceivedHandlers;

      private delegate void IGCmessageProcessorOnMessageResubmitPreviewCallback(Int32 StubHandle, String Message, Int32 MessageResponse);
      public delegate void IGCmessageProcessorOnMessageResubmitPreview(Object sender, EventArgs e, String Message, MessageReceivedResponse MessageResponse);

      [DllImport("IGC", CharSet = CharSet.Ansi)]
      private static extern Int32 IGCmessageProcessorSetOnMessageResubmitPreview(Int32 Handle, IGCmessageProcessorOnMessageResubmitPreviewCallback Callback);

      private IGCmessageProcessorOnMessageResubmitPreview MessageResubmitPreviewHandlers;

      /// <summary>
      /// No message text comes with this callback, only the response handle, which is wrapped as a
      /// MessageRequestResponse.
      /// </summary>
      private delegate void IGCmessageProcessorOnMessageRequestCallback(Int32 StubHandle, Int32 MessageResponse);
      public delegate void IGCmessageProcessorOnMessageRequest(Object sender, EventArgs e, MessageRequestResponse MessageResponse);

      [DllImport("IGC", CharSet = CharSet.Ansi)]
      private static extern Int32 IGCmessageProcessorSetOnMessageRequest(Int32 Handle, IGCmessageProcessorOnMessageRequestCallback Callback);

      private IGCmessageProcessorOnMessageRequest MessageRequestHandlers;

      /// <summary>
      /// The marshalling attributes read MessageId as an ANSI string pointer and the success flag
      /// as a single byte.
      /// </summary>
      private delegate void IGCmessageProcessorOnMessageRequestCompletedCallback(Int32 StubHandle, [MarshalAs(UnmanagedType.LPStr),In] String MessageId, [MarshalAs(UnmanagedType.I1),In] Boolean MessageSucceeded);
      public delegate void IGCmessageProcessorOnMessageRequestCompleted(Object sender, EventArgs e, String MessageId, bool MessageSucceeded);

      [DllImport("IGC", CharSet = CharSet.Ansi)]
      private static extern Int32 IGCmessageProcessorSetOnMessageRequestCompleted(Int32 Handle, IGCmessageProcessorOnMessageRequestCompletedCallback Callback);

      private IGCmessageProcessorOnMessageRequestCompleted MessageRequestCompletedHandlers;

      /// <summary>
      /// Bit flags, so several reasons can be reported together; All is 7 and is used to mask out
      /// bits no member defines.
      /// </summary>
      public enum IGCdisconnectReasonFlags
         {
         None = 0,
         ByPlugin = 1 << 0,
         ByIguana = 1 << 1,
         ByError = 1 << 2,
         All = ByPlugin | ByIguana | ByError
         }

      /// <summary>
      /// ReasonCode arrives as a raw integer and is masked to the defined flags before handlers see
      /// it.
      /// </summary>
      private delegate void IGCmessageProcessorOnDisconnectCallback(Int32 StubHandle, Int32 ReasonCode, String ReasonDescription);
      public delegate void IGCmessageProcessorOnDisconnect(Object sender, EventArgs e, IGCdisconnectReasonFlags ReasonFlags, String ReasonDescription);

      [DllImport("IGC", CharSet = CharSet.Ansi)]
      private static extern Int32 IGCmessageProcessorSetOnDisconnect(Int32 Handle, IGCmessageProcessorOnDisconnectCallback Callback);

      private IGCmessageProcessorOnDisconnect DisconnectHandlers;

      /// <summary>
      /// Native shutdown callback carries nothing beyond the stub handle.
      /// </summary>
      private delegate void IGCmessageProcessorOnShutdownRequestCallback(Int32 StubHandle);
      [Obsolete("OnShutdownRequest has been superseded by OnDisconnect.")]
      public delegate void IGCmessageProcessorOnShutdownRequest(Object sender, EventArgs e);

      [DllImport("IGC", CharSet = CharSet.Ansi)]
      private static extern Int32 IGCmessageProcessorSetOnShutdownRequest(Int32 Handle, IGCmessageProcessorOnShutdownRequestCallback Callback);

      private IGCmessageProcessorOnShutdownRequest ShutdownRequestHandlers;

      [DllImport("IGC", CharSet = CharSet.Ansi)]
      private static extern Int32 IGCmessageProcessorSetConnectTimeout(Int32 Handle, UInt32 Timeout); 

      [DllImport("IGC", CharSet = CharSet.Ansi)]
      private static extern Int32 IGCmessageProcessorGetConnectTimeout(Int32 Handle, out UInt32 Timeout); 

      /// <summary>
      /// Native object handle, narrowed from IntPtr to Int32 when created here; IsOwner decides
      /// whether the finalizer destroys the native object.
      /// </summary>
      private Int32 Handle;
      private Boolean IsOwner;

      /// <summary>
      /// Delegates handed to native code are held in these fields for the wrapper's lifetime, so
      /// the garbage collector cannot collect them while native code may still call through them.
      /// </summary>
      private IGCmessageProcessorOnMessageReceivedCallback OnMessageReceivedCallback;
      private IGCmessageProcessorOnMessageResubmitPreviewCallback OnMessageResubmitPreviewCallback;
      private IGCmessageProcessorOnMessageRequestCallback OnMessageRequestCallback;
      private IGCmessageProcessorOnMessageRequestCompletedCallback OnMessageRequestCompletedCallback;
      private IGCmessageProcessorOnShutdownRequestCallback OnShutdownRequestCallback;
      private IGCmessageProcessorOnDisconnectCallback OnDisconnectCallback;



      /// <summary>
      /// Runs once before first use of the type; throwing here surfaces as a
      /// TypeInitializationException on every later use. Major versions below 4 fail, and so does
      /// 4.0 with a revision under 17000: 4.0.30319.42000 passes, 4.0.30319.1 fails, and any 4.x
      /// with Minor above 0 passes.
      /// </summary>
      static MessageProcessor()
         {
            if (System.Environment.Version.Major<4 || (System.Environment.Version.Major==4 && System.Environment.Version.Minor<=0 && System.Environment.Version.Revision<17000)) {
               throw new System.Exception("The .NET runtime version "+ System.Environment.Version.ToString()+" is not supported. Please contact talmeTor for an updated version.");
            }
         }
      public MessageProcessor()
         {
         IsOwner = true;
         IntPtr Temp;
         // Creates a new native processor that this wrapper owns and destroys in its finalizer.
         IGCmessageProcessorCreate(0, out Temp);
         Handle = (Int32)Temp;

         // Same six registrations as the adopting constructor below; keep both lists in step when
         // adding a callback.
         OnMessageReceivedCallback = new IGCmessageProcessorOnMessageReceivedCallback(OnMessageReceivedCallbackImpl);
         IGCmessageProcessorSetOnMessageReceived(Handle, OnMessageReceivedCallback);

         OnMessageResubmitPreviewCallback = new IGCmessageProcessorOnMessageResubmitPreviewCallback(OnMessageResubmitPreviewCallbackImpl);
         IGCmessageProcessorSetOnMessageResubmitPreview(Handle, OnMessageResubmitPreviewCallback);

         OnMessageRequestCallback = new IGCmessageProcessorOnMessageRequestCallback(OnMessageRequestCallbackImpl);
         IGCmessageProcessorSetOnMessageRequest(Handle, OnMessageRequestCallback);

         OnMessageRequestCompletedCallback = new IGCmessageProcessorOnMessageRequestCompletedCallback(OnMessageRequestCompletedCallbackImpl);
         IGCmessageProcessorSetOnMessageRequestCompleted(Handle, OnMessageRequestCompletedCallback);

         OnShutdownRequestCallback = new IGCmessageProcessorOnShutdownRequestCallback(OnShutdownRequestCallbackImpl);
         IGCmessageProcessorSetOnShutdownRequest(Handle, OnShutdownRequestCallback);

         OnDisconnectCallback = new IGCmessageProcessorOnDisconnectCallback(OnDisconnectCallbackImpl);
         IGCmessageProcessorSetOnDisconnect(Handle, OnDisconnectCallback);
         }

      /// <summary>
      /// Adopts an existing native processor; with iIsOwner false the finalizer leaves it alive,
      /// but this wrapper's callbacks are still registered on it.
      /// </summary>
      public MessageProcessor(Int32 InternalHandle, Boolean iIsOwner)
         {
         IsOwner = iIsOwner;
         Handle = InternalHandle;
         OnMessageReceivedCallback = new IGCmessageProcessorOnMessageReceivedCallback(OnMessageReceivedCallbackImpl);
         IGCmessageProcessorSetOnMessageReceived(Handle, OnMessageReceivedCallback);

         OnMessageResubmitPreviewCallback = new IGCmessageProcessorOnMessageResubmitPreviewCallback(OnMessageResubmitPreviewCallbackImpl);
         IGCmessageProcessorSetOnMessageResubmitPreview(Handle, OnMessageResubmitPreviewCallback);

         OnMessageRequestCallback = new IGCmessageProcessorOnMessageRequestCallback(OnMessageRequestCallbackImpl);
         IGCmessageProcessorSetOnMessageRequest(Handle, OnMessageRequestCallback);

         OnMessageRequestCompletedCallback = new IGCmessageProcessorOnMessageRequestCompletedCallback(OnMessageRequestCompletedCallbackImpl);
         IGCmessageProcessorSetOnMessageRequestCompleted(Handle, OnMessageRequestCompletedCallback);

         OnShutdownRequestCallback = new IGCmessageProcessorOnShutdownRequestCallback(OnShutdownRequestCallbackImpl);
         IGCmessageProcessorSetOnShutdownRequest(Handle, OnShutdownRequestCallback);

         OnDisconnectCallback = new IGCmessageProcessorOnDisconnectCallback(OnDisconnectCallbackImpl);
         IGCmessageProcessorSetOnDisconnect(Handle, OnDisconnectCallback);
         }

      /// <summary>
      /// Only owned processors are destroyed here; one adopted with iIsOwner false is left alone.
      /// </summary>
      ~MessageProcessor()
         {
         if (IsOwner)
            IGCmessageProcessorDestroy(Handle);
         }

      /// <summary>
      /// Reads and writes the native connect timeout directly; nothing is cached in this wrapper.
      /// </summary>
      public UInt32 ConnectTimeout
         {
         get
            {
            UInt32 Timeout;
            IGCmessageProcessorGetConnectTimeout(Handle, out Timeout);
            GC.KeepAlive(this);
            return Timeout;
            }
         set
            {
            IGCmessageProcessorSetConnectTimeout(Handle, value);
            GC.KeepAlive(this);
            }
         }
        
      /// <summary>
      /// Builds the client id from the channel and component type: "ADT" with "source" gives
      /// "ADT.source1", with "destination" gives "ADT.dest1". The comparison is case-sensitive, so
      /// "Source" or any other value throws an Exception with its Description set, before any
      /// native connect is attempted.
      /// </summary>
      public void connect(String Host, Int32 Port, String ChannelName, String ComponentType)
      {
          String ClientId;
          if ( ComponentType == "source" ) {
              ClientId = ChannelName + ".source1";
          } else if (ComponentType == "destination" ) {
               ClientId = ChannelName + ".dest1";
          }
           else {
                      Exception e = new Exception();
                      e.Description = "Invalid ComponentType";
                      throw e;
          }
          // A nonzero result is taken as the handle of a native exception and wrapped as owned, so
          // that wrapper's finalizer releases it.
          Int32 res = IGCmessageProcessorconnect(Handle, Host, Port, ClientId);
          if (res != 0)
              {
              Exception e = new Exception(res, true);
              throw e;
              }
              // Keeps the wrapper reachable until the native connect has returned, so the
              // finalizer cannot destroy the handle mid-call.
              GC.KeepAlive( this );   
      }


      /// <summary>
      /// Passes ClientID to the native connect unchanged, without the channel and component naming
      /// of the overload above.
      /// </summary>
      [Obsolete("connect( Host, Port, ClientID ) has been superseded by connect( Host, Port, Channel, Component ).")]
      public void connect(String Host, Int32 Port, String ClientID)
          {
          Int32 res = IGCmessageProcessorconnect(Handle, Host, Port, ClientID);
          if (res != 0)
              {
              Exception e = new Exception(res, true);
              throw e;
              }
          GC.KeepAlive(this);   
          }
       
      /// <summary>
      /// Same result handling as connect: nonzero is thrown as an owned native Exception.
      /// </summary>
      public void disconnect()
      {
          Int32 res = IGCmessageProcessordisconnect(Handle);
          if (res != 0)
              {
              Exception e = new Exception(res, true);
              throw e;
              }
      GC.KeepAlive(this);   
      }

      /// <summary>
      /// Hands FileName to the native side unchanged; failures surface as an owned native
      /// Exception.
      /// </summary>
      public void setDebugFileName(String FileName)
          {
          Int32 res = IGCmessageProcessorsetDebugFileName(Handle, FileName);
          if (res != 0)
              {
              Exception e = new Exception(res, true);
              throw e;
              }
          GC.KeepAlive(this);
          }                    

      public event IGCmessageProcessorOnMessageReceived OnMessageReceived
          {
          // Synchronized accessors lock on this instance, so concurrent add and remove calls do
          // not lose updates to the combined delegate; every event below uses the same pattern.
          [MethodImpl(MethodImplOptions.Synchronized)]
          add
              {
              MessageReceivedHandlers = (IGCmessageProcessorOnMessageReceived)System.Delegate.Combine(MessageReceivedHandlers, value);
              }
          [MethodImpl(MethodImplOptions.Synchronized)]
          remove
              {
              MessageReceivedHandlers = (IGCmessageProcessorOnMessageReceived)System.Delegate.Remove(MessageReceivedHandlers, value);
              }
          }

      public event IGCmessageProcessorOnMessageResubmitPreview OnMessageResubmitPreview
          {
          [MethodImpl(MethodImplOptions.Synchronized)]
          add
              {
              MessageResubmitPreviewHandlers = (IGCmessageProcessorOnMessageResubmitPreview)System.Delegate.Combine(MessageResubmitPreviewHandlers, value);
              }
          [MethodImpl(MethodImplOptions.Synchronized)]
          remove
              {
              MessageResubmitPreviewHandlers = (IGCmessageProcessorOnMessageResubmitPreview)System.Delegate.Remove(MessageResubmitPreviewHandlers, value);
              }
          }
          
      public event IGCmessageProcessorOnMessageRequest OnMessageRequest
          {
          [MethodImpl(MethodImplOptions.Synchronized)]
          add
              {
              MessageRequestHandlers = (IGCmessageProcessorOnMessageRequest)System.Delegate.Combine(MessageRequestHandlers, value);
              }
          [MethodImpl(MethodImplOptions.Synchronized)]
          remove
              {
              MessageRequestHandlers = (IGCmessageProcessorOnMessageRequest)System.Delegate.Remove(MessageRequestHandlers, value);
              }
          }
      public event IGCmessageProcessorOnMessageRequestCompleted OnMessageRequestCompleted
          {
          [MethodImpl(MethodImplOptions.Synchronized)]
          add
              {
              MessageRequestCompletedHandlers = (IGCmessageProcessorOnMessageRequestCompleted)System.Delegate.Combine(MessageRequestCompletedHandlers, value);
              }
          [MethodImpl(MethodImplOptions.Synchronized)]
          remove
              {
              MessageRequestCompletedHandlers = (IGCmessageProcessorOnMessageRequestCompleted)System.Delegate.Remove(MessageRequestCompletedHandlers, value);
              }
          }
      /// <summary>
      /// Tests a single bit, so it still holds when several reasons are set: 5 (ByPlugin|ByError)
      /// gives true here and from isDisconnectByError.
      /// </summary>
      public static bool isDisconnectByPlugin (IGCdisconnectReasonFlags ReasonFlags)
      {
        return (ReasonFlags & IGCdisconnectReasonFlags.ByPlugin) == IGCdisconnectReasonFlags.ByPlugin; 
      }
      public static bool isDisconnectByIguana (IGCdisconnectReasonFlags ReasonFlags)
      {
        return (ReasonFlags & IGCdisconnectReasonFlags.ByIguana) == IGCdisconnectReasonFlags.ByIguana;  
      }
      public static bool isDisconnectByError (IGCdisconnectReasonFlags ReasonFlags)
      {
        return (ReasonFlags & IGCdisconnectReasonFlags.ByError ) == IGCdisconnectReasonFlags.ByError ;
      }
      public event IGCmessageProcessorOnDisconnect OnDisconnect
          {
          [MethodImpl(MethodImplOptions.Synchronized)]
          add
              {
              DisconnectHandlers = (IGCmessageProcessorOnDisconnect)System.Delegate.Combine(DisconnectHandlers, value);
              }
          [MethodImpl(MethodImplOptions.Synchronized)]
          remove
              {
              DisconnectHandlers = (IGCmessageProcessorOnDisconnect)System.Delegate.Remove(DisconnectHandlers, value);
              }
          }
      
      /// <summary>
      /// Obsolete, but both constructors still register its native callback, so handlers attached
      /// here still run.
      /// </summary>
      [Obsolete("OnShutdownRequest has been superseded by OnDisconnect.")]
      public event IGCmessageProcessorOnShutdownRequest OnShutdownRequest
          {
          [MethodImpl(MethodImplOptions.Synchronized)]
          add
              {
              ShutdownRequestHandlers = (IGCmessageProcessorOnShutdownRequest)System.Delegate.Combine(ShutdownRequestHandlers, value);
              }
          [MethodImpl(MethodImplOptions.Synchronized)]
          remove
              {
              ShutdownRequestHandlers = (IGCmessageProcessorOnShutdownRequest)System.Delegate.Remove(ShutdownRequestHandlers, value);
              }
         }
     
      /// <summary>
      /// Wraps the native response handle without ownership, so this wrapper never destroys it;
      /// handlers record their decision on that wrapper, and its setters write straight into the
      /// native object.
      /// </summary>
      private void OnMessageReceivedCallbackImpl(Int32 StubHandle, String Message, Int32 MessageResponse)
         {
         MessageReceivedResponse MessageResponse2 = new MessageReceivedResponse(MessageResponse, false);
         // The null check skips the call when no handler is attached.
         if (null != MessageReceivedHandlers)
            MessageReceivedHandlers(this, new EventArgs(), Message, MessageResponse2);
         // Keeps this processor reachable until every handler has returned.
         GC.KeepAlive(this);
         }

      /// <summary>
      /// Resubmit previews use the same response type and wrapping as received messages.
      /// </summary>
      private void OnMessageResubmitPreviewCallbackImpl(Int32 StubHandle, String Message, Int32 MessageResponse)
         {
         MessageReceivedResponse MessageResponse2 = new MessageReceivedResponse(MessageResponse, false);
         
         if (null != MessageResubmitPreviewHandlers)
            MessageResubmitPreviewHandlers(this, new EventArgs(), Message, MessageResponse2);
         GC.KeepAlive(this);
         }

      /// <summary>
      /// The request response is wrapped the same way, without ownership.
      /// </summary>
      private void OnMessageRequestCallbackImpl(Int32 StubHandle, Int32 MessageResponse)
         {
         MessageRequestResponse MessageResponse2 = new MessageRequestResponse(MessageResponse, false);         
         if (null != MessageRequestHandlers)
            MessageRequestHandlers(this, new EventArgs(), MessageResponse2);
         GC.KeepAlive(this);
         }

      /// <summary>
      /// Forwards the id and flag as marshalled; no wrapper object is needed here.
      /// </summary>
      private void OnMessageRequestCompletedCallbackImpl(Int32 StubHandle, [MarshalAs(UnmanagedType.LPStr),In] String MessageId, [MarshalAs(UnmanagedType.I1),In] Boolean MessageSucceeded)
       {        
       if (null != MessageRequestCompletedHandlers)
          MessageRequestCompletedHandlers(this, new EventArgs(), MessageId, MessageSucceeded);
     GC.KeepAlive(this);
       }

      private void OnShutdownRequestCallbackImpl(Int32 StubHandle)
         {         
         if (null != ShutdownRequestHandlers)
            ShutdownRequestHandlers(this, new EventArgs());
         GC.KeepAlive(this);
         }

      /// <summary>
      /// Masks to the defined flags before casting: a raw 13 (8+4+1) becomes 5, ByPlugin|ByError,
      /// so handlers never see undefined bits. Masking only happens when a handler exists.
      /// </summary>
      private void OnDisconnectCallbackImpl(Int32 StubHandle, Int32 ReasonFlags, String ReasonDescription)
         {
         if (null != DisconnectHandlers)
            {
            IGCdisconnectReasonFlags Reason = (IGCdisconnectReasonFlags)(ReasonFlags & (int)IGCdisconnectReasonFlags.All);
            DisconnectHandlers(this, new EventArgs(), Reason, ReasonDescription);
            }
         GC.KeepAlive(this);
         }
      }


   }
