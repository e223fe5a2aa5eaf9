/*
 * Accepts SMTP connections on loopback port 25 on a background task, one client at a time, and
 * stores each message as a parsed MimeMessage in Received. It answers every command with 250 OK,
 * except DATA, which gets 354. It then reads lines up to a lone dot, removes the dot-stuffing and
 * hands the text to MimeKit. Dispose stops the listener, which makes the blocked accept throw and
 * ends the task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MimeKit;

namespace TELLADEX.Tests
{
    // A mail server on port 25 of this machine that keeps each message it is sent. netDumbster, the
    // served test server, drops every message with an attachment under Mono, whose attachments have no ContentId.
    public sealed class MailServer : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 25);
        public readonly List<MimeMessage> Received = new List<MimeMessage>();

        public MailServer()
        {
            listener.Start();
            Task.Run(() =>
            {
                try
                {
                    // One client is read to its end before the next is accepted.
                    while (true)
                    {
                        using (TcpClient client = listener.AcceptTcpClient())
                        {
                            Serve(client.GetStream());
                        }
                    }
                }
                catch (SocketException)
                {
                    // stopped
                }
            });
        }

        private void Serve(Stream stream)
        {
            StreamReader reader = new StreamReader(stream, Encoding.ASCII);
            StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
            writer.WriteLine("220 localhost");
            // A session ends on QUIT in any letter case, or when the client closes the stream.
            for (string line = reader.ReadLine(); line != null && line.ToUpperInvariant() != "QUIT"; line = reader.ReadLine())
            {
                if (line.ToUpperInvariant() == "DATA")
                {
                    writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                    StringBuilder data = new StringBuilder();
                    for (line = reader.ReadLine(); line != "."; line = reader.ReadLine())
                    {
                        // Undoes dot-stuffing: a sent "..x" is stored as ".x". Lines are rejoined
                        // with CRLF, as MimeKit expects.
                        data.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
                    }
                    // The message is stored before the 250 reply to DATA is written, so the
                    // sender's call returns only once Received holds it.
                    Received.Add(MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(data.ToString()))));
                }
                // EHLO, MAIL, RCPT and any other line all get this reply, with no extensions
                // advertised.
                writer.WriteLine("250 OK");
            }
            writer.WriteLine("221 Bye");
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
