/*
 * Connects a MessageProcessor to Iguana for one channel, as source or destination, and keeps the
 * process alive until the connection ends. As destination, each delivered or resubmit-previewed
 * message is printed and marked processed. As source, the files named on the command line are
 * offered one at a time, and a file leaves the list only when Iguana reports its completion as
 * succeeded. The OnDisconnect handler picks the exit code and sets the event that Main waits on
 * after connect returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace talmeTor.IGC.Example
{
   // A plugin for one channel of Iguana: ExamplePlugin HOST PORT CHANNEL source|destination [FILE...]
   public class Program
      {
      public static Int32 Main(String[] Args)
         {
         if (Args.Length < 4)
            {
            Console.Error.WriteLine("usage: ExamplePlugin HOST PORT CHANNEL source|destination [FILE...]");
            return 2;
            }
         // Args[4..] holds the files after the fourth argument, so with exactly four arguments the
         // list starts empty and nothing is ever offered.
         List<String> Waiting = new List<String>(Args[4..]);
         ManualResetEvent Disconnected = new ManualResetEvent(false);
         Int32 ExitCode = 0;
         MessageProcessor Processor = new MessageProcessor();

         // As destination: Iguana hands over each message.
         Processor.OnMessageReceived += (Sender, e, Message, Response) => Receive("message", Message, Response);
         Processor.OnMessageResubmitPreview += (Sender, e, Message, Response) => Receive("resubmit preview", Message, Response);

         // As source: Iguana asks for the next message; none set means none is waiting.
         Processor.OnMessageRequest += (Sender, e, Response) =>
            {
            if (Waiting.Count == 0)
               return;
            // Only the head of the list is offered, and it stays there until a successful
            // completion, so a failed message is offered again on the next request.
            Response.OutboundMessage = File.ReadAllText(Waiting[0]);
            Response.MessageId = Path.GetFileName(Waiting[0]);
            Console.WriteLine("offering " + Response.MessageId);
            };
         Processor.OnMessageRequestCompleted += (Sender, e, MessageId, Succeeded) =>
            {
            Console.WriteLine(MessageId + (Succeeded ? " completed" : " failed, to be offered again"));
            if (Succeeded)
               Waiting.RemoveAll(Name => Path.GetFileName(Name) == MessageId);
            };

         Processor.OnDisconnect += (Sender, e, Reason, Description) =>
            {
            String By = MessageProcessor.isDisconnectByPlugin(Reason) ? "the plugin"
                      : MessageProcessor.isDisconnectByIguana(Reason) ? "Iguana" : "an error";
            Console.WriteLine("disconnected by " + By + ": " + Description);
            // Only an error disconnect gives exit code 1; a disconnect by the plugin or by Iguana
            // gives 0.
            ExitCode = MessageProcessor.isDisconnectByError(Reason) ? 1 : 0;
            Disconnected.Set();
            };

         try
            {
            // Only talmeTor.IGC.Exception is caught here; a port that is not a number throws from
            // Int32.Parse before connect is called.
            Processor.connect(Args[0], Int32.Parse(Args[1]), Args[2], Args[3]);
            }
         catch (talmeTor.IGC.Exception e)
            {
            Console.Error.WriteLine("cannot connect: " + e.Description);
            return 1;
            }
         Disconnected.WaitOne();
         // This keeps Processor reachable until the wait has ended, so the garbage collector
         // cannot reclaim it while Main is blocked.
         GC.KeepAlive(Processor);
         return ExitCode;
         }

      private static void Receive(String Kind, String Message, MessageReceivedResponse Response)
         {
         // HL7 ends its segments with carriage returns, so they are turned into newlines to print
         // one segment per line.
         Console.WriteLine(Kind + ":\n" + Message.Replace('\r', '\n'));
         Response.MessageProcessed = true;
         Response.addLogMessage(IGClogMessageType.Info, "printed by the example plugin");
         }
      }
}
