// Stands in for talmeTor's native IGC library (libIGC.so), which the classes in
// src/ call through DllImport("IGC"). Written from those declarations: it exports
// exactly the functions they declare. Every function returns 0, or the handle of a
// new exception object that the caller owns. Handles are small positive integers.
// The connection to Iguana uses the line-based wire format described in README.md.
#include <atomic>
#include <chrono>
#include <cstdio>
#include <cstring>
#include <ctime>
#include <map>
#include <memory>
#include <mutex>
#include <string>
#include <thread>
#include <utility>
#include <vector>
#include <cerrno>
#include <fcntl.h>
#include <netdb.h>
#include <poll.h>
#include <sys/socket.h>
#include <unistd.h>

#define API extern "C" __attribute__((visibility("default"))) int

namespace
{
   using Clock = std::chrono::steady_clock;

   struct Object
      {
      virtual ~Object() {}
      };

   struct ExceptionObject : Object
      {
      std::string Description;
      };

   struct Response : Object
      {
      std::vector<std::pair<int, std::string>> LogMessages;
      std::vector<std::pair<std::string, std::string>> LogValues;
      bool StopChannel = false, StopChannelErrorFlag = false;
      std::string StopChannelReason;
      };

   struct MessageReceivedResponse : Response
      {
      bool MessageProcessed = false, ResendMessage = false;
      unsigned ResendMessageDelay = 0;
      };

   struct MessageRequestResponse : Response
      {
      std::string OutboundMessage, MessageId;
      bool MessageIsError = false;
      };

   enum { ByPlugin = 1, ByIguana = 2, ByError = 4 };

   struct MessageProcessor : Object
      {
      int StubHandle = 0;
      void (*OnMessageReceived)(int, const char*, int) = nullptr;
      void (*OnMessageResubmitPreview)(int, const char*, int) = nullptr;
      void (*OnMessageRequest)(int, int) = nullptr;
      void (*OnMessageRequestCompleted)(int, const char*, bool) = nullptr;
      void (*OnShutdownRequest)(int) = nullptr;
      void (*OnDisconnect)(int, int, const char*) = nullptr;
      unsigned ConnectTimeout = 5000;
      std::mutex Lock;                 // guards Socket, Connected and Generation
      int Socket = -1;
      bool Connected = false;
      unsigned Generation = 0;
      std::atomic<bool> Destroyed{false};
      std::thread Reader;
      std::mutex DebugLock;
      FILE* Debug = nullptr;

      ~MessageProcessor()
         {
         if (Reader.joinable())
            Reader.detach();
         if (Debug)
            fclose(Debug);
         }
      };

   std::mutex TableLock;
   std::map<int, std::shared_ptr<Object>> Table;
   int NextHandle = 1;

   int Add(std::shared_ptr<Object> Item)
      {
      std::lock_guard<std::mutex> Guard(TableLock);
      Table[NextHandle] = Item;
      return NextHandle++;
      }

   bool Remove(int Handle)
      {
      std::lock_guard<std::mutex> Guard(TableLock);
      return Table.erase(Handle) == 1;
      }

   template <class T> std::shared_ptr<T> Find(int Handle)
      {
      std::lock_guard<std::mutex> Guard(TableLock);
      auto Found = Table.find(Handle);
      return Found == Table.end() ? nullptr : std::dynamic_pointer_cast<T>(Found->second);
      }

   int Fail(const std::string& Description)
      {
      auto Item = std::make_shared<ExceptionObject>();
      Item->Description = Description;
      return Add(Item);
      }

   std::string Text(const char* Value)
      {
      return Value ? Value : "";
      }

   void Trace(MessageProcessor& Processor, const std::string& Line)
      {
      std::lock_guard<std::mutex> Guard(Processor.DebugLock);
      if (!Processor.Debug)
         return;
      char Stamp[32];
      time_t Now = time(nullptr);
      struct tm Parts;
      strftime(Stamp, sizeof Stamp, "%Y-%m-%d %H:%M:%S", gmtime_r(&Now, &Parts));
      fprintf(Processor.Debug, "%s %s\n", Stamp, Line.c_str());
      fflush(Processor.Debug);
      }

   // One frame a line; fields separated by tabs; \ newline CR tab escaped inside a field.
   std::string Frame(const std::vector<std::string>& Fields)
      {
      std::string Line;
      for (const std::string& Field : Fields)
         {
         if (&Field != &Fields[0])
            Line += '\t';
         for (char C : Field)
            {
            const char* Escaped = strchr("\\\n\r\t", C);
            if (C && Escaped)
               Line += std::string("\\") + "\\nrt"[Escaped - "\\\n\r\t"];
            else
               Line += C;
            }
         }
      return Line;
      }

   std::vector<std::string> Fields(const std::string& Line)
      {
      std::vector<std::string> Result(1);
      for (size_t i = 0; i < Line.size(); i++)
         {
         if (Line[i] == '\t')
            Result.emplace_back();
         else if (Line[i] == '\\' && i + 1 < Line.size())
            {
            const char* Code = strchr("\\nrt", Line[++i]);
            Result.back() += Code ? "\\\n\r\t"[Code - "\\nrt"] : Line[i];
            }
         else
            Result.back() += Line[i];
         }
      return Result;
      }

   bool Send(MessageProcessor& Processor, int Socket, const std::string& Frames)
      {
      for (size_t Start = 0, End; Start < Frames.size(); Start = End + 1)
         Trace(Processor, "sent " + Frames.substr(Start, (End = Frames.find('\n', Start)) - Start));
      for (size_t Done = 0; Done < Frames.size(); )
         {
         ssize_t Count = send(Socket, Frames.data() + Done, Frames.size() - Done, MSG_NOSIGNAL);
         if (Count <= 0)
            return false;
         Done += Count;
         }
      return true;
      }

   struct LineReader
      {
      int Socket;
      std::string Buffer;

      // "" with Line set, else why no line came; without a deadline it waits for ever.
      std::string Read(std::string& Line, const Clock::time_point* Deadline)
         {
         size_t End;
         while ((End = Buffer.find('\n')) == std::string::npos)
            {
            if (Deadline)
               {
               pollfd Wait = { Socket, POLLIN, 0 };
               auto Left = std::chrono::duration_cast<std::chrono::milliseconds>(*Deadline - Clock::now()).count();
               if (Left <= 0 || poll(&Wait, 1, (int)Left) == 0)
                  return "timeout";
               }
            char Chunk[4096];
            ssize_t Count = recv(Socket, Chunk, sizeof Chunk, 0);
            if (Count == 0)
               return "connection closed by Iguana";
            if (Count < 0)
               return strerror(errno);
            Buffer.append(Chunk, Count);
            }
         Line = Buffer.substr(0, End);
         Buffer.erase(0, End + 1);
         return "";
         }
      };

   std::string Flag(bool Value)
      {
      return Value ? "1" : "0";
      }

   std::string Logs(const Response& Reply)
      {
      std::string Frames;
      for (auto& Message : Reply.LogMessages)
         Frames += Frame({ "LOG", std::to_string(Message.first), Message.second }) + "\n";
      for (auto& Value : Reply.LogValues)
         Frames += Frame({ "VALUE", Value.first, Value.second }) + "\n";
      return Frames;
      }

   // Raises the handler with a new response object, then builds the reply from it.
   template <class T, class Handler> std::shared_ptr<T> Respond(Handler Raise)
      {
      auto Reply = std::make_shared<T>();
      int Handle = Add(Reply);
      Raise(Handle);
      Remove(Handle);
      return Reply;
      }

   void ReadFrames(std::shared_ptr<MessageProcessor> Processor, LineReader Reader, unsigned Generation)
      {
      MessageProcessor& P = *Processor;
      int Reason = ByError;
      std::string Description, Line;
      for (;;)
         {
         std::string Error = Reader.Read(Line, nullptr);
         if (!Error.empty())
            {
            Description = "connection lost: " + Error;
            break;
            }
         Trace(P, "received " + Line);
         std::vector<std::string> F = Fields(Line);
         bool Live = !P.Destroyed;
         std::string Reply;
         if ((F[0] == "MESSAGE" || F[0] == "RESUBMIT") && F.size() == 2)
            {
            auto Raise = F[0] == "MESSAGE" ? P.OnMessageReceived : P.OnMessageResubmitPreview;
            auto R = Respond<MessageReceivedResponse>([&](int Handle) { if (Raise && Live) Raise(P.StubHandle, F[1].c_str(), Handle); });
            Reply = Logs(*R) + Frame({ "RECEIVED", Flag(R->MessageProcessed), Flag(R->ResendMessage), std::to_string(R->ResendMessageDelay),
                                       Flag(R->StopChannel), Flag(R->StopChannelErrorFlag), R->StopChannelReason }) + "\n";
            }
         else if (F[0] == "REQUEST" && F.size() == 1)
            {
            auto R = Respond<MessageRequestResponse>([&](int Handle) { if (P.OnMessageRequest && Live) P.OnMessageRequest(P.StubHandle, Handle); });
            Reply = Logs(*R) + Frame({ "REQUESTED", R->OutboundMessage, R->MessageId, Flag(R->MessageIsError),
                                       Flag(R->StopChannel), Flag(R->StopChannelErrorFlag), R->StopChannelReason }) + "\n";
            }
         else if (F[0] == "COMPLETED" && F.size() == 3)
            {
            if (P.OnMessageRequestCompleted && Live)
               P.OnMessageRequestCompleted(P.StubHandle, F[1].c_str(), F[2] == "1");
            }
         else if (F[0] == "SHUTDOWN" && F.size() == 2)
            {
            if (P.OnShutdownRequest && Live)
               P.OnShutdownRequest(P.StubHandle);
            Reason = ByIguana;
            Description = F[1];
            break;
            }
         else
            {
            Description = "unreadable frame from Iguana: " + Line;
            break;
            }
         std::lock_guard<std::mutex> Guard(P.Lock);
         if (!P.Connected || P.Generation != Generation)
            break;
         if (!Reply.empty())
            Send(P, Reader.Socket, Reply);
         }
      bool Owner;
         {
         std::lock_guard<std::mutex> Guard(P.Lock);
         Owner = P.Connected && P.Generation == Generation;
         if (Owner)
            P.Connected = false;
         close(Reader.Socket);
         }
      if (!Owner)
         return;
      Trace(P, std::string(Reason == ByIguana ? "disconnect by Iguana: " : "disconnect on error: ") + Description);
      if (P.OnDisconnect && !P.Destroyed)
         P.OnDisconnect(P.StubHandle, Reason, Description.c_str());
      }

   // "" once connected and welcomed, else what went wrong.
   std::string Connect(std::shared_ptr<MessageProcessor> Processor, const std::string& Host, int Port, const std::string& ClientID)
      {
      MessageProcessor& P = *Processor;
         {
         std::lock_guard<std::mutex> Guard(P.Lock);
         if (P.Connected)
            return "already connected";
         }
      if (P.Reader.joinable())
         {
         if (P.Reader.get_id() == std::this_thread::get_id())
            P.Reader.detach();
         else
            P.Reader.join();
         }
      std::string Where = Host + ":" + std::to_string(Port);
      addrinfo Hints = {}, *Found;
      Hints.ai_socktype = SOCK_STREAM;
      int Status = getaddrinfo(Host.c_str(), std::to_string(Port).c_str(), &Hints, &Found);
      if (Status != 0)
         return "unknown host " + Host + ": " + gai_strerror(Status);
      Clock::time_point Deadline = Clock::now() + std::chrono::milliseconds(P.ConnectTimeout);
      std::string Error;
      int Socket = -1;
      for (addrinfo* Address = Found; Address && Socket < 0; Address = Address->ai_next)
         {
         Socket = socket(Address->ai_family, SOCK_STREAM | SOCK_CLOEXEC | SOCK_NONBLOCK, 0);
         int Code = 0;
         socklen_t Size = sizeof Code;
         pollfd Wait = { Socket, POLLOUT, 0 };
         auto Left = std::chrono::duration_cast<std::chrono::milliseconds>(Deadline - Clock::now()).count();
         if (connect(Socket, Address->ai_addr, Address->ai_addrlen) < 0)
            {
            if (errno != EINPROGRESS)
               Code = errno;
            else if (Left <= 0 || poll(&Wait, 1, (int)Left) == 0)
               Code = ETIMEDOUT;
            else
               getsockopt(Socket, SOL_SOCKET, SO_ERROR, &Code, &Size);
            }
         if (Code == 0)
            break;
         Error = Code == ECONNREFUSED ? "nothing listening at " + Where
               : Code == ETIMEDOUT ? "no answer from " + Where + " within " + std::to_string(P.ConnectTimeout) + " ms"
               : "cannot connect to " + Where + ": " + strerror(Code);
         close(Socket);
         Socket = -1;
         }
      freeaddrinfo(Found);
      if (Socket < 0)
         return Error;
      fcntl(Socket, F_SETFL, fcntl(Socket, F_GETFL) & ~O_NONBLOCK);
      LineReader Reader = { Socket, "" };
      std::string Answer;
      if (Send(P, Socket, Frame({ "HELLO", ClientID }) + "\n"))
         Error = Reader.Read(Answer, &Deadline);
      else
         Error = strerror(errno);
      if (Error.empty())
         Trace(P, "received " + Answer);
      std::vector<std::string> F = Fields(Answer);
      if (Error == "timeout")
         Error = "no answer from Iguana at " + Where + " within " + std::to_string(P.ConnectTimeout) + " ms";
      else if (!Error.empty())
         Error = "no answer from Iguana at " + Where + ": " + Error;
      else if (F[0] == "REFUSED" && F.size() == 2)
         Error = "refused by Iguana: " + F[1];
      else if (F[0] != "WELCOME")
         Error = "unexpected answer from Iguana: " + Answer;
      if (!Error.empty())
         {
         close(Socket);
         return Error;
         }
      std::lock_guard<std::mutex> Guard(P.Lock);
      P.Socket = Socket;
      P.Connected = true;
      P.Reader = std::thread(ReadFrames, Processor, std::move(Reader), ++P.Generation);
      return "";
      }

   // Says BYE and closes; waits for the reader thread unless this is it.
   bool EndConnection(MessageProcessor& P)
      {
         {
         std::lock_guard<std::mutex> Guard(P.Lock);
         if (!P.Connected)
            return false;
         P.Connected = false;
         Send(P, P.Socket, "BYE\n");
         shutdown(P.Socket, SHUT_RDWR);
         }
      if (P.Reader.joinable() && P.Reader.get_id() != std::this_thread::get_id())
         P.Reader.join();
      return true;
      }
}

#define WITH(T, Handle) \
   auto Item = Find<T>(Handle); \
   if (!Item) \
      return Fail("invalid " #T " handle " + std::to_string(Handle));

#define OBJECT(Prefix, T) \
   API Prefix##Create(int StubHandle, intptr_t* Handle) { auto Made = std::make_shared<T>(); *Handle = Add(Made); return 0; } \
   API Prefix##Destroy(int Handle) { return Remove(Handle) ? 0 : Fail("invalid " #T " handle " + std::to_string(Handle)); }

#define VALUE(Prefix, T, Name, In, Out, Store) \
   API Prefix##Set##Name(int Handle, In Value) { WITH(T, Handle) Item->Name = Store; return 0; } \
   API Prefix##Get##Name(int Handle, Out* Value) { WITH(T, Handle) *Value = Item->Name; return 0; }

#define FLAG(Prefix, T, Name) VALUE(Prefix, T, Name, int, char, Value != 0)

#define STRING(Prefix, T, Name) \
   API Prefix##Set##Name(int Handle, const char* Value) { WITH(T, Handle) Item->Name = Text(Value); return 0; } \
   API Prefix##Get##Name(int Handle, const char** Value) { WITH(T, Handle) *Value = Item->Name.c_str(); return 0; }

#define LOGS(Prefix, T) \
   API Prefix##AddLogMessage(int Handle, int Type, const char* Message) \
      { \
      WITH(T, Handle) \
      if (Type < 1 || Type > 4) \
         return Fail("invalid log message type " + std::to_string(Type) + ": Error (1) to Warning (4) only"); \
      Item->LogMessages.emplace_back(Type, Text(Message)); \
      return 0; \
      } \
   API Prefix##AddLogValue(int Handle, const char* Key, const char* Value) \
      { \
      WITH(T, Handle) \
      for (auto& Pair : Item->LogValues) \
         if (Pair.first == Text(Key)) \
            return Pair.second = Text(Value), 0; \
      Item->LogValues.emplace_back(Text(Key), Text(Value)); \
      return 0; \
      } \
   API Prefix##RemoveLogValue(int Handle, const char* Key) \
      { \
      WITH(T, Handle) \
      for (auto Pair = Item->LogValues.begin(); Pair != Item->LogValues.end(); ++Pair) \
         if (Pair->first == Text(Key)) \
            return Item->LogValues.erase(Pair), 0; \
      return Fail("no log value with key '" + Text(Key) + "'"); \
      } \
   API Prefix##logValue(int Handle, const char* Key, const char** Value) \
      { \
      WITH(T, Handle) \
      for (auto& Pair : Item->LogValues) \
         if (Pair.first == Text(Key)) \
            return *Value = Pair.second.c_str(), 0; \
      return Fail("no log value with key '" + Text(Key) + "'"); \
      }

OBJECT(IGCexception, ExceptionObject)
STRING(IGCexception, ExceptionObject, Description)

OBJECT(IGCmessageReceivedResponse, MessageReceivedResponse)
FLAG(IGCmessageReceivedResponse, MessageReceivedResponse, MessageProcessed)
FLAG(IGCmessageReceivedResponse, MessageReceivedResponse, StopChannel)
FLAG(IGCmessageReceivedResponse, MessageReceivedResponse, StopChannelErrorFlag)
STRING(IGCmessageReceivedResponse, MessageReceivedResponse, StopChannelReason)
FLAG(IGCmessageReceivedResponse, MessageReceivedResponse, ResendMessage)
VALUE(IGCmessageReceivedResponse, MessageReceivedResponse, ResendMessageDelay, unsigned, unsigned, Value)
LOGS(IGCmessageReceivedResponse, MessageReceivedResponse)

OBJECT(IGCmessageRequestResponse, MessageRequestResponse)
STRING(IGCmessageRequestResponse, MessageRequestResponse, OutboundMessage)
FLAG(IGCmessageRequestResponse, MessageRequestResponse, MessageIsError)
STRING(IGCmessageRequestResponse, MessageRequestResponse, MessageId)
FLAG(IGCmessageRequestResponse, MessageRequestResponse, StopChannel)
FLAG(IGCmessageRequestResponse, MessageRequestResponse, StopChannelErrorFlag)
STRING(IGCmessageRequestResponse, MessageRequestResponse, StopChannelReason)
LOGS(IGCmessageRequestResponse, MessageRequestResponse)

API IGCmessageProcessorCreate(int StubHandle, intptr_t* Handle)
   {
   auto Made = std::make_shared<MessageProcessor>();
   Made->StubHandle = StubHandle;
   *Handle = Add(Made);
   return 0;
   }

API IGCmessageProcessorDestroy(int Handle)
   {
   WITH(MessageProcessor, Handle)
   Item->Destroyed = true;
   if (EndConnection(*Item))
      Trace(*Item, "disconnect: processor destroyed");
   Remove(Handle);
   return 0;
   }

#define CALLBACK(Name, ...) \
   API IGCmessageProcessorSet##Name(int Handle, void (*Callback)(__VA_ARGS__)) { WITH(MessageProcessor, Handle) Item->Name = Callback; return 0; }

CALLBACK(OnMessageReceived, int, const char*, int)
CALLBACK(OnMessageResubmitPreview, int, const char*, int)
CALLBACK(OnMessageRequest, int, int)
CALLBACK(OnMessageRequestCompleted, int, const char*, bool)
CALLBACK(OnShutdownRequest, int)
CALLBACK(OnDisconnect, int, int, const char*)
VALUE(IGCmessageProcessor, MessageProcessor, ConnectTimeout, unsigned, unsigned, Value)

API IGCmessageProcessorconnect(int Handle, const char* Host, int Port, const char* ClientID)
   {
   WITH(MessageProcessor, Handle)
   std::string Error = Connect(Item, Text(Host), Port, Text(ClientID));
   Trace(*Item, "connect " + Text(Host) + ":" + std::to_string(Port) + " as " + Text(ClientID) + ": " + (Error.empty() ? "connected" : Error));
   return Error.empty() ? 0 : Fail(Error);
   }

API IGCmessageProcessordisconnect(int Handle)
   {
   WITH(MessageProcessor, Handle)
   if (!EndConnection(*Item))
      return Fail("not connected");
   Trace(*Item, "disconnect by plugin");
   if (Item->OnDisconnect)
      Item->OnDisconnect(Item->StubHandle, ByPlugin, "disconnected by the plugin");
   return 0;
   }

API IGCmessageProcessorsetDebugFileName(int Handle, const char* FileName)
   {
   WITH(MessageProcessor, Handle)
   FILE* Opened = fopen(Text(FileName).c_str(), "a");
   if (!Opened)
      return Fail("cannot open debug file '" + Text(FileName) + "': " + strerror(errno));
   std::lock_guard<std::mutex> Guard(Item->DebugLock);
   if (Item->Debug)
      fclose(Item->Debug);
   Item->Debug = Opened;
   return 0;
   }
