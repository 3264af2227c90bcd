/*
 * Tests that log values on a MessageReceivedResponse act as a keyed map. Adding an existing key
 * replaces its value, and reading or removing a missing key throws an exception that names the key
 * in quotes. addLogMessage rejects message types outside the valid range, shown with Nil, numbered
 * 0, and with 5.
 */
using System;
using Xunit;

namespace talmeTor.IGC.Tests
{
   public class ResponseTests
      {
      [Fact]
      public void LogValuesAreAddedReplacedRemovedAndReadBack()
         {
         MessageReceivedResponse Response = new MessageReceivedResponse();
         String Value = null;
         Response.AddLogValue("patient", "1");
         Response.AddLogValue("ward", "W1");
         // A second AddLogValue for "patient" replaces 1 with 2 rather than adding another entry.
         Response.AddLogValue("patient", "2");
         Response.logValue("patient", ref Value);
         Assert.Equal("2", Value);

         Response.RemoveLogValue("patient");
         Assert.Contains("'patient'", Assert.Throws<Exception>(() => Response.logValue("patient", ref Value)).Description);
         Assert.Contains("'patient'", Assert.Throws<Exception>(() => Response.RemoveLogValue("patient")).Description);
         Response.logValue("ward", ref Value);
         Assert.Equal("W1", Value);

         // The error text includes the numeric type that was rejected.
         Assert.Contains("log message type 0", Assert.Throws<Exception>(() => Response.addLogMessage(IGClogMessageType.Nil, "none")).Description);
         Assert.Contains("log message type 5", Assert.Throws<Exception>(() => Response.addLogMessage((IGClogMessageType)5, "none")).Description);
         }
      }
}
