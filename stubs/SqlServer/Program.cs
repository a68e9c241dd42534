// Stand-in for SQL Server, not a database: it answers the TDS PRELOGIN and LOGIN7 messages that
// SqlConnection.Open() sends, so that HostprocFilter can open its application database here.
// Usage: SqlServer <port> <user> <password>. It listens on 127.0.0.1 and accepts only that login;
// any other gets the login-failed error that a real server sends. It serves no queries.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace CydeRex.Stubs
{
    internal class Program
    {
        const byte Prelogin = 0x12;
        const byte Login7 = 0x10;
        const byte Reply = 0x04;

        static string _user = null;
        static string _password = null;

        static void Main(string[] args)
        {
            _user = args[1];
            _password = args[2];
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on {0}", listener.LocalEndpoint);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        if (type == Prelogin)
                            Send(stream, PreloginReply());
                        else if (type == Login7)
                            Send(stream, LoginReply(message));
                    }
                }
                catch (IOException)
                {
                    // The client went away; its connection ends here.
                }
            }
        }

        /// <summary>
        /// Reads one message, which may span several packets, and returns its payload, or null when
        /// the client has closed the connection.
        /// </summary>
        static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream payload = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadExactly(stream, header))
                    return null;
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadExactly(stream, body))
                    return null;
                payload.Write(body, 0, body.Length);
            }
            while ((header[1] & 0x01) == 0);
            return payload.ToArray();
        }

        static bool ReadExactly(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }

        static void Send(Stream stream, byte[] payload)
        {
            int length = payload.Length + 8;
            byte[] header = { Reply, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 };
            stream.Write(header, 0, header.Length);
            stream.Write(payload, 0, payload.Length);
        }

        static byte[] PreloginReply()
        {
            // Five option entries and the terminator take 26 bytes; the option data follows.
            return new byte[]
            {
                0x00, 0, 26, 0, 6,      // VERSION
                0x01, 0, 32, 0, 1,      // ENCRYPTION
                0x02, 0, 33, 0, 1,      // INSTOPT
                0x03, 0, 34, 0, 0,      // THREADID
                0x04, 0, 34, 0, 1,      // MARS
                0xFF,
                0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00,
                0x02,                   // encryption not supported
                0x00,
                0x00
            };
        }

        static byte[] LoginReply(byte[] login)
        {
            string user = LoginString(login, 40, false);
            string password = LoginString(login, 44, true);
            MemoryStream reply = new MemoryStream();
            BinaryWriter w = new BinaryWriter(reply);
            if (user == _user && password == _password)
            {
                Console.WriteLine("login accepted for '{0}'", user);
                byte[] program = Encoding.Unicode.GetBytes("SqlServer");
                w.Write((byte)0xAD);
                w.Write((ushort)(1 + 4 + 1 + program.Length + 4));
                w.Write((byte)0x01);
                w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                w.Write((byte)(program.Length / 2));
                w.Write(program);
                w.Write(new byte[] { 1, 0, 0, 0 });
                WriteDone(w, 0x0000);
            }
            else
            {
                Console.WriteLine("login refused for '{0}'", user);
                byte[] text = Encoding.Unicode.GetBytes($"Login failed for user '{user}'.");
                byte[] server = Encoding.Unicode.GetBytes("SqlServer");
                w.Write((byte)0xAA);
                w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
                w.Write(18456);
                w.Write((byte)1);
                w.Write((byte)14);
                w.Write((ushort)(text.Length / 2));
                w.Write(text);
                w.Write((byte)(server.Length / 2));
                w.Write(server);
                w.Write((byte)0);
                w.Write(1);
                WriteDone(w, 0x0002);
            }
            return reply.ToArray();
        }

        static void WriteDone(BinaryWriter w, ushort status)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(0L);
        }

        /// <summary>
        /// Reads the UTF-16LE string whose offset and length in characters stand at position pos of
        /// the LOGIN7 payload. A password's bytes were nibble-swapped and XORed with 0xA5.
        /// </summary>
        static string LoginString(byte[] login, int pos, bool password)
        {
            int offset = BitConverter.ToUInt16(login, pos);
            byte[] bytes = new byte[BitConverter.ToUInt16(login, pos + 2) * 2];
            Array.Copy(login, offset, bytes, 0, bytes.Length);
            if (password)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    int b = bytes[i] ^ 0xA5;
                    bytes[i] = (byte)((b << 4 | b >> 4) & 0xFF);
                }
            }
            return Encoding.Unicode.GetString(bytes);
        }
    }
}
