/*
 * Integration tests that run MessageProcessor against stubs/iguana.py, which a new python3 process
 * runs for each scenario on a port the operating system picks. Iguana reads that port from the
 * script's first output line and later collects the rest of its output and its exit code, so tests
 * can check what the script saw. Plugin records handler events into a locked list, and its Connect
 * blocks until OnDisconnect fires. As a result, every assertion on Events runs after the whole
 * session has ended. The scenarios cover destination delivery and replies, resubmit previews,
 * source requests and completions, who ended a connection, connect failures, resend and
 * stop-channel replies, and the debug trace file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace talmeTor.IGC.Tests
{
   // stubs/iguana.py, started on a free port for one plugin.
   public class Iguana : IDisposable
      {
      private Process Process;
      public Int32 Port;

      public Iguana(params String[] Arguments)
         {
         String Root = AppContext.BaseDirectory;
         // This walks up from the test output directory until it finds a directory that holds
         // stubs/iguana.py.
         while (!File.Exists(Path.Combine(Root, "stubs", "iguana.py")))
            Root = Path.GetDirectoryName(Root);
         ProcessStartInfo Start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
         Start.ArgumentList.Add(Path.Combine(Root, "stubs", "iguana.py"));
         Start.ArgumentList.Add("--port");
         // With port 0 the operating system picks a free port, and the script reports that port as
         // its first line of output.
         Start.ArgumentList.Add("0");
         foreach (String Argument in Arguments)
            Start.ArgumentList.Add(Argument);
         Process = Process.Start(Start);
         // This takes the field after the first colon, so a first line such as name:40123 gives
         // port 40123.
         Port = Int32.Parse(Process.StandardOutput.ReadLine().Split(':')[1]);
         }

      // All it printed after listening, once it has exited by itself.
      public String Output(Int32 ExitCode = 0)
         {
         // Reading starts before the exit wait, so a full stdout pipe cannot keep the child from
         // exiting. Because of &&, WaitForExit runs only if the read finished within 10 s.
         Task<String> Rest = Process.StandardOutput.ReadToEndAsync();
         Assert.True(Rest.Wait(10000) && Process.WaitForExit(10000), "the stand-in did not exit");
         // The default expects a clean exit. ConnectFailuresSayWhatWentWrong passes 1 because the
         // script exits that way after refusing a client.
         Assert.Equal(ExitCode, Process.ExitCode);
         return Rest.Result;
         }

      public void Kill()
         {
         Process.Kill();
         // Waiting for the exit ensures the socket is really gone before the plugin notices the
         // loss.
         Process.WaitForExit();
         }

      public void Dispose()
         {
         // Output and Kill already wait for the exit, so Dispose only kills a script that is still
         // running, for example after a failed assertion.
         if (!Process.HasExited)
            Process.Kill();
         }
      }

   // A MessageProcessor that records what it hears, in order.
   public class Plugin
      {
      public MessageProcessor Processor = new MessageProcessor();
      public List<String> Events = new List<String>();
      private ManualResetEventSlim Disconnected = new ManualResetEventSlim();

      public Plugin()
         {
         Processor.OnDisconnect += (Sender, e, Reason, Description) =>
            {
            Record(Reason + ": " + Description);
            Disconnected.Set();
            };
         }

      public void Record(String Event)
         {
         // Events is filled from handlers and also directly by test code, so every add takes the
         // same lock.
         lock (Events)
            Events.Add(Event);
         }

      public void Connect(Iguana Iguana, String ComponentType)
         {
         Processor.connect("127.0.0.1", Iguana.Port, "CH", ComponentType);
         // This blocks for up to 10 s until OnDisconnect fires. The Reset lets the same Plugin
         // connect again, as the disconnect test does four times.
         Assert.True(Disconnected.Wait(10000), "no disconnect");
         Disconnected.Reset();
         }
      }

   public class ConnectionTests
      {
      private static String Hl7(String Patient)
         {
         // The patient string appears both in the MSH segment and after "PID|1||", and each
         // segment ends in a carriage return.
         return "MSH|^~\\&|LAB|H1|||20261211||ADT^A01|" + Patient + "|P|2.5\rPID|1||" + Patient + "\r";
         }

      private static String MessageFile(String Content)
         {
         String Name = Path.GetTempFileName();
         File.WriteAllText(Name, Content);
         return Name;
         }

      [Fact]
      public void DestinationReceivesMessagesAndIguanaSeesTheReplies()
         {
         using Iguana Iguana = new Iguana("CH", MessageFile(Hl7("A")), MessageFile(Hl7("B")));
         Plugin Plugin = new Plugin();
         Plugin.Processor.OnMessageReceived += (Sender, e, Message, Response) =>
            {
            Plugin.Record("message " + Message);
            Response.MessageProcessed = true;
            Response.addLogMessage(IGClogMessageType.Info, "stored");
            Response.addLogMessage(IGClogMessageType.Warning, "no ward");
            // Skipping the 7 characters of "PID|1||" lands on the patient letter; for Hl7("A") one
            // character is taken, giving patient=A.
            Response.AddLogValue("patient", Message.Substring(Message.IndexOf("PID|1||") + 7, 1));
            };
         Plugin.Connect(Iguana, "destination");
         Assert.Equal(new[] { "message " + Hl7("A"), "message " + Hl7("B"), "ByIguana: channel stopped" }, Plugin.Events);
         String Output = Iguana.Output();
         Assert.Contains("reply RECEIVED processed=1 resend=0 delay=0 stop=0 stop_error=0 reason= logs=['Info: stored', 'Warning: no ward'] values=['patient=A']", Output);
         Assert.Contains("values=['patient=B']", Output);
         }

      [Fact]
      public void ResubmittedMessageRaisesResubmitPreview()
         {
         using Iguana Iguana = new Iguana("--resubmit", "CH", MessageFile(Hl7("A")));
         Plugin Plugin = new Plugin();
         // This handler exists so that a resubmitted message wrongly routed here would add
         // "message" to Events; the expected list holds only the preview.
         Plugin.Processor.OnMessageReceived += (Sender, e, Message, Response) => Plugin.Record("message");
         Plugin.Processor.OnMessageResubmitPreview += (Sender, e, Message, Response) =>
            {
            Plugin.Record("preview " + Message);
            Response.MessageProcessed = true;
            };
         Plugin.Connect(Iguana, "destination");
         Assert.Equal(new[] { "preview " + Hl7("A"), "ByIguana: channel stopped" }, Plugin.Events);
         Assert.Contains("sent RESUBMIT", Iguana.Output());
         }

      [Fact]
      public void SourceSuppliesMessagesAndHearsTheirCompletions()
         {
         using Iguana Iguana = new Iguana("CH");
         Plugin Plugin = new Plugin();
         Queue<String> Waiting = new Queue<String>(new[] { Hl7("A"), Hl7("B") });
         Plugin.Processor.OnMessageRequest += (Sender, e, Response) =>
            {
            if (Waiting.Count == 0)
               return;
            Response.OutboundMessage = Waiting.Dequeue();
            Response.MessageId = Waiting.Count == 1 ? "first" : "second";
            Response.MessageIsError = Waiting.Count == 0;
            Response.AddLogValue("left", Waiting.Count.ToString());
            };
         Plugin.Processor.OnMessageRequestCompleted += (Sender, e, MessageId, Succeeded) => Plugin.Record(MessageId + " " + Succeeded);
         Plugin.Connect(Iguana, "source");
         // The message marked as an error is the one whose completion comes back as failed,
         // matching "COMPLETED second 0" in the output.
         Assert.Equal(new[] { "first True", "second False", "ByIguana: channel stopped" }, Plugin.Events);
         String Output = Iguana.Output();
         Assert.Contains("message first: " + Hl7("A").Replace('\r', '\n'), Output);
         Assert.Contains("reply REQUESTED id=second is_error=1 stop=0 stop_error=0 reason= logs=[] values=['left=0']", Output);
         Assert.Contains("sent COMPLETED second 0", Output);
         Assert.Contains("reply REQUESTED id= is_error=0", Output);
         }

      [Fact]
      public void DisconnectSaysWhoEndedTheConnection()
         {
         Plugin Plugin = new Plugin();
         // This is declared before the handler so the lambda captures the variable itself and
         // kills whichever Iguana is current when "lost" arrives.
         Iguana Current = null;
         ManualResetEventSlim Received = new ManualResetEventSlim();
         Plugin.Processor.OnShutdownRequest += (Sender, e) => Plugin.Record("shutdown request");
         Plugin.Processor.OnMessageReceived += (Sender, e, Message, Response) =>
            {
            Plugin.Record(Message);
            if (Message == "wait")
               {
               // Asking for a resend after 1000 ms keeps the session open while the test thread
               // calls disconnect.
               Response.ResendMessage = true;
               Response.ResendMessageDelay = 1000;
               Received.Set();
               }
            else if (Message == "bye")
               Plugin.Processor.disconnect();
            else
               Current.Kill();
            };

         using (Current = new Iguana("CH", MessageFile("wait")))
            {
            // Connect blocks until the disconnect, so it runs on a task while this thread waits
            // for the "wait" message and then disconnects.
            Task Connected = Task.Run(() => Plugin.Connect(Current, "destination"));
            Assert.True(Received.Wait(10000));
            Plugin.Processor.disconnect();
            // The expected order puts the ByPlugin event before this entry, so OnDisconnect has
            // already fired by the time disconnect returns.
            Plugin.Record("disconnect returned");
            Connected.Wait();
            Assert.Contains("plugin disconnected", Current.Output());
            }
         // Exception here is talmeTor.IGC.Exception: lookup searches the enclosing talmeTor.IGC
         // namespace before the using System directive.
         Assert.Equal("not connected", Assert.Throws<Exception>(() => Plugin.Processor.disconnect()).Description);
         // Here disconnect is called from inside the message handler rather than from another
         // thread.
         using (Current = new Iguana("CH", MessageFile("bye")))
            {
            Plugin.Connect(Current, "destination");
            Assert.Contains("plugin disconnected", Current.Output());
            }
         // With no message files the script stops the channel, and OnShutdownRequest fires before
         // the ByIguana disconnect.
         using (Current = new Iguana("CH"))
            Plugin.Connect(Current, "destination");
         // "lost" takes the else branch, which kills the script mid-message. Only the start of the
         // resulting ByError text is checked.
         using (Current = new Iguana("CH", MessageFile("lost")))
            Plugin.Connect(Current, "destination");

         Assert.Equal(new[] { "wait", "ByPlugin: disconnected by the plugin", "disconnect returned",
                              "bye", "ByPlugin: disconnected by the plugin",
                              "shutdown request", "ByIguana: channel stopped",
                              "lost" }, Plugin.Events.GetRange(0, 8));
         Assert.StartsWith("ByError: connection lost: ", Plugin.Events[8]);
         }

      [Fact]
      public void ConnectFailuresSayWhatWentWrong()
         {
         MessageProcessor Processor = new MessageProcessor();
         // The unknown component type is rejected before any network use, so port 1 is never
         // contacted.
         Assert.Equal("Invalid ComponentType", Assert.Throws<Exception>(() => Processor.connect("127.0.0.1", 1, "CH", "sink")).Description);

         // A started listener accepts TCP connections into its backlog but never replies, so
         // connect runs into the 300 ms ConnectTimeout.
         TcpListener Silent = new TcpListener(IPAddress.Loopback, 0);
         Silent.Start();
         Int32 Port = ((IPEndPoint)Silent.LocalEndpoint).Port;
         Processor.ConnectTimeout = 300;
         Assert.Equal("no answer from Iguana at 127.0.0.1:" + Port + " within 300 ms", Assert.Throws<Exception>(() => Processor.connect("127.0.0.1", Port, "CH", "source")).Description);
         Silent.Stop();
         // Once the listener has stopped, the connection is refused outright, and that produces a
         // different message.
         Assert.Equal("nothing listening at 127.0.0.1:" + Port, Assert.Throws<Exception>(() => Processor.connect("127.0.0.1", Port, "CH", "source")).Description);

         using Iguana Iguana = new Iguana("CH");
         // The script refuses the unknown client id CH.other1 and then exits with code 1.
         Assert.Equal("refused by Iguana: unknown client id CH.other1", Assert.Throws<Exception>(() => Processor.connect("127.0.0.1", Iguana.Port, "CH.other1")).Description);
         Iguana.Output(1);
         }

      [Fact]
      public void IguanaResendsAndStopsTheChannelAsTheRepliesAsk()
         {
         using Iguana Iguana = new Iguana("CH", MessageFile("A"), MessageFile("B"), MessageFile("C"));
         Plugin Plugin = new Plugin();
         Plugin.Processor.OnMessageReceived += (Sender, e, Message, Response) =>
            {
            Plugin.Record(Message);
            // Events.Count is 1 after the first A, so that A is not processed and is resent after
            // 50 ms. The second A is processed. B stops the channel with an error, and C is never
            // delivered.
            Response.MessageProcessed = Plugin.Events.Count > 1;
            Response.ResendMessage = !Response.MessageProcessed;
            Response.ResendMessageDelay = 50;
            Response.StopChannel = Response.StopChannelErrorFlag = Message == "B";
            Response.StopChannelReason = "bad data";
            };
         Plugin.Connect(Iguana, "destination");
         Assert.Equal(new[] { "A", "A", "B", "ByIguana: bad data" }, Plugin.Events);
         String Output = Iguana.Output();
         Assert.Contains("resending in 50 ms", Output);
         Assert.Contains("plugin stops the channel with an error: bad data", Output);
         }

      [Fact]
      public void DebugFileTracesConnectFramesAndDisconnect()
         {
         Plugin Plugin = new Plugin();
         // setDebugFileName throws at once when the file cannot be opened, before any connection
         // exists.
         Assert.StartsWith("cannot open debug file '/no/such/dir/igc.log': ", Assert.Throws<Exception>(() => Plugin.Processor.setDebugFileName("/no/such/dir/igc.log")).Description);
         String Trace = Path.GetTempFileName();
         Plugin.Processor.setDebugFileName(Trace);
         Plugin.Processor.OnMessageReceived += (Sender, e, Message, Response) => Response.MessageProcessed = true;
         using Iguana Iguana = new Iguana("CH", MessageFile("A"));
         Plugin.Connect(Iguana, "destination");
         String Text = File.ReadAllText(Trace);
         // Frame fields in the trace are tab-separated, and an empty reason still leaves its
         // trailing tab.
         foreach (String Line in new[] { "sent HELLO\tCH.dest1", "received WELCOME", "connect 127.0.0.1:" + Iguana.Port + " as CH.dest1: connected",
                                         "received MESSAGE\tA", "sent RECEIVED\t1\t0\t0\t0\t0\t\n", "received SHUTDOWN\tchannel stopped",
                                         "disconnect by Iguana: channel stopped" })
            Assert.Contains(Line, Text);
         }
      }
}
