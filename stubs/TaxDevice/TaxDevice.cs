// Stand-in for the tax signing device's network service, which can't be had here. It listens on
// 127.0.0.1 only and answers one request a connection, printing a line for each, in the protocol
// of cTAXCLIENT.GetSign. Command 2 signs: the reply is the SHA-1 of the data in hex, a ';' and the
// data. QUERY_SEIRA looks the request's string id (a receipt's file name) up in the journal file:
// a line per document, its name, a tab and its 23-character series record.
// Usage: TaxDevice journal_file [port]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace com.bratanix
{
    public static class TaxDevice
    {
        const int CMD_SIGN = 2;
        const int ERR_NOT_FOUND = 100001;
        const int ERR_UNKNOWN_COMMAND = 100002;

        static readonly Encoding enc = Encoding.GetEncoding(1253);

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Syntax: TaxDevice journal_file [port]");
                return 1;
            }
            int port = args.Length >= 2 ? int.Parse(args[1]) : 20100;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:{0}, journal {1}", port, args[0]);
            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                {
                    try { Serve(client.GetStream(), args[0]); }
                    catch (IOException e) { Console.WriteLine("Error: {0}", e.Message); }
                }
            }
        }

        static void Serve(Stream s, string journal)
        {
            byte[] header = Read(s, 64);
            int cmd = ToInt(header, 0);
            string id = enc.GetString(header, 8, 48).TrimEnd('\0');
            byte[] data = Read(s, ToInt(header, 4));
            int status = 0;
            string reply = null;
            if (cmd == CMD_SIGN)
            {
                using (var sha = SHA1.Create())
                    reply = string.Concat(sha.ComputeHash(data).Select(b => b.ToString("X2"))) + ";" + enc.GetString(data);
            }
            else if (cmd == (int)MaiCommands.QUERY_SEIRA)
            {
                reply = File.ReadLines(journal).Select(l => l.Split('\t')).Where(f => f.Length == 2 && f[0] == id)
                    .Select(f => f[1]).FirstOrDefault();
                if (reply == null) status = ERR_NOT_FOUND;
            }
            else status = ERR_UNKNOWN_COMMAND;
            Console.WriteLine("{0} \"{1}\" station {2} request {3}: status {4}", cmd == CMD_SIGN ? "SIGN" : cmd == (int)MaiCommands.QUERY_SEIRA ? "QUERY_SEIRA" : cmd.ToString(),
                id, ToInt(header, 56), ToInt(header, 60), status);

            var answer = new MemoryStream();
            answer.Write(ToBytes(status), 0, 4);
            if (status == 0)
            {
                byte[] r = enc.GetBytes(reply);
                answer.Write(ToBytes(r.Length), 0, 4);
                answer.Write(r, 0, r.Length);
            }
            s.Write(answer.ToArray(), 0, (int)answer.Length);
        }

        static byte[] Read(Stream s, int count)
        {
            var buf = new byte[count];
            for (int got = 0, n; got < count; got += n)
                if ((n = s.Read(buf, got, count - got)) == 0) throw new IOException("connection closed before the whole request");
            return buf;
        }

        static int ToInt(byte[] b, int at) => IPAddress.NetworkToHostOrder(BitConverter.ToInt32(b, at));

        static byte[] ToBytes(int v) => BitConverter.GetBytes(IPAddress.HostToNetworkOrder(v));
    }
}
