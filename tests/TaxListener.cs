/*
 * Serves the test's tax requests on a background thread, one request per connection, until Dispose
 * stops the listener. Stopping it makes the blocked accept throw, which ends the thread. Header
 * integers are big-endian, and both the id and the data are read as Windows-1253.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace com.bratanix.Tests {
  /// <summary>
  /// A tax service of the test's own on a free loopback port: reads each request (64-byte header,
  /// then the data), records its string id and sends the status and reply that answer gives.
  /// </summary>
  sealed class TaxListener : IDisposable {
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    private readonly Func<int, string, string, Tuple<int, string>> answer;
    public readonly List<string> Ids = new List<string>();
    /// <summary>
    /// Port 0 lets the system choose a free port. The real port is known once Start has run, which
    /// the constructor does.
    /// </summary>
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public TaxListener(Func<int, string, string, Tuple<int, string>> answer) {
      this.answer = answer;
      listener.Start();
      new Thread(Run) { IsBackground = true }.Start();
    }

    private static byte[] Read(Stream s, int count) {
      var buf = new byte[count];
      // Loops because one read may return fewer bytes than asked for. A read of 0 means the client
      // closed before sending the whole request.
      for (int got = 0, n; got < count; got += n)
        if ((n = s.Read(buf, got, count - got)) == 0) throw new IOException("short request");
      return buf;
    }

    private void Run() {
      var e = Encoding.GetEncoding(1253);
      while (true) {
        TcpClient c;
        try { c = listener.AcceptTcpClient(); }
        catch { return; }
        using (c) {
          var s = c.GetStream();
          var h = Read(s, 64);
          // Header layout: the command at offset 0, the data length at 4 and the id in bytes 8 to
          // 55.
          Func<int, int> at = i => IPAddress.NetworkToHostOrder(BitConverter.ToInt32(h, i));
          Action<int> write = v => s.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(v)), 0, 4);
          string id = e.GetString(h, 8, 48).TrimEnd('\0');
          // Locked because the test thread reads Ids while this thread adds to it.
          lock (Ids) Ids.Add(id);
          var r = answer(at(0), id, e.GetString(Read(s, at(4))));
          var reply = e.GetBytes(r.Item2 ?? "");
          write(r.Item1);
          // A nonzero status is sent alone, with no length and no reply.
          if (r.Item1 != 0) continue;
          write(reply.Length);
          s.Write(reply, 0, reply.Length);
        }
      }
    }

    public void Dispose() => listener.Stop();
  }
}
