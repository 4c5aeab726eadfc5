/*
 * Sends a text to a TCP server to be signed and collects the reply. GetSign encodes the text,
 * sends a 64-byte big-endian header and then the text, reads a 4-byte status and a 4-byte length,
 * and then reads that many bytes. With Model5 the reply is split at the first ';' into signature
 * and output; otherwise all of it is output. Results are left in the output properties, which are
 * reset at the start of each call.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;

namespace com.bratanix {
  public class cTAXCLIENT
  {
    private const string DEF_STRINGID = "IMAGER1";
    
    #region INPROPS
    public string IP { get; set; }
    public int Port { get; set; } = 20100;
    public int TimeOut { get; set; }
    public int StationID { get; set; }
    public int RequestID { get; set; }
    public int Command { get; set; } = 2;
    public bool Model5 { get; set; }
    public string StrId { get; set; } = DEF_STRINGID;

    public string CompleteHost
    {
      get => $"{IP}:{Port}";
      set
      {
        // Split always returns at least one part, so IP is always set. A port that is missing or
        // not numeric leaves Port as it was; for example, "host:abc" changes only IP.
        var t = value.Split(':');
        if (t.Length < 1) throw new Exception("Invalid host string " + value);
        IP = t[0];
        if (t.Length >= 2 && int.TryParse(t[1], out int n)) Port = n;
      }
    }
    #endregion

    #region OUTPROPS
    public string outBufStr { get; private set; }
    public byte[] outBufBytes { get; private set; }
    public string sigBufStr { get; private set; }
    public byte[] sigBufBytes { get; private set; }
    #endregion
    
    /// <summary>
    /// Converts an int to 4 bytes in network (big-endian) order. For example, 2 becomes 00 00 00
    /// 02.
    /// </summary>
    internal static byte[] k(int b0) => BitConverter.GetBytes(IPAddress.HostToNetworkOrder(b0));

    /// <summary>
    /// return sign string
    /// 
    /// </summary>
    /// <param name="src">the string whose input needs to be signed</param>
    /// <returns>
    /// Zero success, 100000+ tax server error code, 
    /// -2 -->cannot create socket, 
    /// -3 -->cannot resolve host,  -4 -->cannot connect,
    /// -9 --> there is not enough data - either an error or overrun in the tcp/ip layer
    /// </returns>
    public int GetSign(string src)
    {
      Socket s = null;
      IPEndPoint remoteEndPoint;
      var e = Encoding.GetEncoding(1253);

      var sourceBytes = e.GetBytes(src);

      byte[] rbuf = new byte[1024];
      byte[] lbuf;
      byte[] hbuf = new byte[64];
      // Stays -9 until a status is read, so an exception before that returns -9, and the exception
      // message is placed in outBufStr.
      int retcode = -9;
      int expectlen = 0;
      ArrayList outdata = new ArrayList();
      outBufStr = "";
      outBufBytes = new byte[0];
      sigBufStr = "";
      sigBufBytes = new byte[0];
      try
      {
        IPAddress[] iPAddress = null;
        try { iPAddress = Dns.GetHostEntry(IP).AddressList; }
        catch { /* silent*/ }
        if (iPAddress == null || iPAddress.Length == 0) return -3;
        int rc;
        // Tries each resolved address in turn. Connect failures move on to the next one, and the
        // first connection sends the request and stops the loop.
        foreach (var t in iPAddress) {
          remoteEndPoint = new IPEndPoint(t, Port);
          try { s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp); }
          catch (Exception exc) { outBufStr = exc.Message; return -2; }
          try { s.Connect(remoteEndPoint); }
          catch (Exception exc) { outBufStr = exc.Message; s.Close(); continue; }
          if (!s.Connected) 
            s = null;
          else {
            if (TimeOut > 0)
              s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, TimeOut);

            // Header layout: command at offset 0, payload length at 4, StrId bytes from 8, station
            // at 56 and request id at 60. Unused bytes stay zero.
            var header = new List<KeyValuePair<byte[], int>>() {
              new KeyValuePair<byte[], int>(k(Command), 0),
              new KeyValuePair<byte[], int>(k(sourceBytes.Length), 4),
              new KeyValuePair<byte[], int>(e.GetBytes(StrId), 8),
              new KeyValuePair<byte[], int>(k(StationID), 56),
              new KeyValuePair<byte[], int>(k(RequestID), 60),
            };
            foreach (var kvp in header)
              Array.Copy(kvp.Key, 0, hbuf, kvp.Value, kvp.Key.Length);

            s.Send(hbuf, hbuf.Length, 0);
            s.Send(sourceBytes, sourceBytes.Length, 0);
            break;
          }
        }
        if (!s.Connected) return -4;

        lbuf = new byte[4];
        rc = s.Receive(lbuf, 4, 0);
        if (rc < 4) { s.FullClose(); return -9; }
        if (BitConverter.IsLittleEndian) Array.Reverse(lbuf, 0, 4);
        // Status word in big-endian order. Any nonzero value ends the call and is returned to the
        // caller as is.
        retcode = BitConverter.ToInt32(lbuf, 0);
        if (retcode != 0) { s.FullClose(); return retcode; }
        
        rc = s.Receive(lbuf, 4, 0);
        if (rc < 4) { s.FullClose(); return -9; }
        if (BitConverter.IsLittleEndian) Array.Reverse(lbuf, 0, 4);
        expectlen = BitConverter.ToInt32(lbuf, 0);
        // Reads until the announced byte count is consumed or the peer closes. A count still above
        // zero afterwards becomes -9.
        while (expectlen>0) {
          rc = s.Receive(rbuf, rbuf.Length, 0);
          if (rc == 0) break;
          expectlen -= rc;
          lbuf = new byte[rc];
          Array.Copy(rbuf, 0, lbuf, 0, rc);
          outdata.AddRange(lbuf);
        }
        s.FullClose();
      }
      catch (Exception ex) { outBufStr = ex.Message; s?.Close(); return retcode; }
      if (expectlen > 0) return -9;
      if (Model5)
      {
        // The signature is the bytes before the first ';' and the output is everything after it.
        // For example, "AB;CD" gives sigBufStr "AB" and outBufStr "CD", and a reply with no ';'
        // returns 100069.
        var idx = outdata.IndexOf((byte)';');
        if (idx < 0) return 100069;
        var ar = (byte[])outdata.ToArray(typeof(byte));
        sigBufBytes = new byte[idx];
        Array.Copy(ar, sigBufBytes, idx);
        sigBufStr = e.GetString(sigBufBytes);
        outBufBytes = new byte[outdata.Count - idx - 1];
        Array.Copy(ar, idx + 1, outBufBytes, 0, outdata.Count - idx - 1);
        outBufStr = e.GetString(outBufBytes);
      }
      else
      {
        outBufBytes = (byte[])outdata.ToArray(typeof(byte));
        outBufStr = e.GetString(outBufBytes);
      }
      return 0;
    }
  }
}
