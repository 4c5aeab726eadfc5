/*
 * Tests cTAXCLIENT.GetSign against a TaxListener. They check how a Model5 reply is split into
 * signature and text, that a nonzero server status is returned unchanged, and that a port with no
 * listener gives -4.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace com.bratanix.Tests {
  public class cTAXCLIENTTests {
    [Fact]
    public void GetSignSplitsAModel5ReplyAtTheFirstSemicolon() {
      string sent = null;
      using (var service = new TaxListener((cmd, id, data) => { sent = data; return Tuple.Create(0, "ABCDEF;hello;world"); })) {
        var client = new cTAXCLIENT { CompleteHost = "127.0.0.1:" + service.Port, Model5 = true, TimeOut = 5000 };
        Assert.Equal(0, client.GetSign("Γεια"));
        Assert.Equal("Γεια", sent);
        Assert.Equal("ABCDEF", client.sigBufStr);
        // Only the first semicolon splits the reply, so later semicolons stay in the text.
        Assert.Equal("hello;world", client.outBufStr);
      }
    }

    [Fact]
    public void GetSignReturnsTheServerStatusOrMinus4WhenNothingListens() {
      using (var service = new TaxListener((cmd, id, data) => Tuple.Create(100005, (string)null)))
        Assert.Equal(100005, new cTAXCLIENT { CompleteHost = "127.0.0.1:" + service.Port, TimeOut = 5000 }.GetSign("x"));

      var free = new TcpListener(IPAddress.Loopback, 0);
      free.Start();
      int port = ((IPEndPoint)free.LocalEndpoint).Port;
      // Stopping the listener leaves a port with nothing listening on it.
      free.Stop();
      Assert.Equal(-4, new cTAXCLIENT { CompleteHost = "127.0.0.1:" + port }.GetSign("x"));
    }
  }
}
