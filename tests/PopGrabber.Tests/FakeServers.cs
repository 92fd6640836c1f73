using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Cyterex.Tests
{
	/// <summary>
	/// A line-based server on 127.0.0.1 that serves one client at a time and records every line it receives.
	/// </summary>
	public abstract class FakeServer : IDisposable
	{
		/// <summary>
		/// Port 0 lets the system pick a free port; read it back through Port.
		/// </summary>
		private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		private readonly List<string> received = new List<string>();
		public string Greeting;

		protected FakeServer(string greeting)
		{
			Greeting = greeting;
			listener.Start();
			new Thread(AcceptLoop) { IsBackground = true }.Start();
		}

		public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

		public string[] Received { get { lock (received) return received.ToArray(); } }

		private void AcceptLoop()
		{
			try
			{
				while (true)
				{
					// Only one client is served at a time: the next is accepted only after this
					// one sends QUIT or disconnects.
					using (TcpClient client = listener.AcceptTcpClient())
					using (NetworkStream stream = client.GetStream())
					{
						StreamReader reader = new StreamReader(stream, Encoding.ASCII);
						StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
						writer.WriteLine(Greeting);
						string line;
						while ((line = reader.ReadLine()) != null)
						{
							lock (received) received.Add(line);
							// Answer may write lines itself; the string it returns is sent last,
							// ending in CRLF.
							writer.WriteLine(Answer(line, reader, writer));
							if (line == "QUIT") break;
						}
					}
				}
			}
			catch (SocketException) { }
			catch (ObjectDisposedException) { }
		}

		protected abstract string Answer(string command, StreamReader reader, StreamWriter writer);

		public void Dispose()
		{
			listener.Stop();
		}
	}

	/// <summary>
	/// Speaks POP3 with USER/PASS and APOP logins; its greeting carries an APOP timestamp.
	/// </summary>
	public sealed class FakePop3Server : FakeServer
	{
		public const string Timestamp = "<1896.697170952@fake.local>";
		private readonly Dictionary<string, string> passwords = new Dictionary<string, string>();
		private readonly Dictionary<string, string[]> mailboxes = new Dictionary<string, string[]>();
		private string user;
		private bool loggedIn;

		public FakePop3Server() : base("+OK fake POP3 ready " + Timestamp) { }

		public void AddMailbox(string name, string password, params string[] messages)
		{
			passwords[name] = password;
			mailboxes[name] = messages;
		}

		public static string Digest(string password)
		{
			// The APOP digest is the lowercase hex MD5 of the greeting's timestamp followed by the
			// password.
			byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(Timestamp + password));
			return string.Concat(hash.Select(b => b.ToString("x2")));
		}

		protected override string Answer(string command, StreamReader reader, StreamWriter writer)
		{
			string[] words = command.Split(' ');
			switch (words[0])
			{
				case "USER":
					user = words[1];
					loggedIn = false;
					return passwords.ContainsKey(user) ? "+OK" : "-ERR no such user";
				case "PASS":
					loggedIn = user != null && passwords[user] == words[1];
					return loggedIn ? "+OK logged in" : "-ERR wrong password";
				case "APOP":
					user = words[1];
					loggedIn = passwords.ContainsKey(user) && Digest(passwords[user]) == words[2];
					return loggedIn ? "+OK logged in" : "-ERR wrong digest";
				case "QUIT":
					loggedIn = false;
					return "+OK bye";
			}
			if (!loggedIn) return "-ERR not logged in";
			string[] messages = mailboxes[user];
			switch (words[0])
			{
				case "STAT":
					// The size counts characters: messages "ab" and "cde" give "+OK 2 5".
					return "+OK " + messages.Length + " " + messages.Sum(m => m.Length);
				case "RETR":
					return "+OK\r\n" + messages[int.Parse(words[1]) - 1] + "\r\n.";
				case "DELE":
					// The message is not removed, so it can still be retrieved.
					return "+OK deleted";
			}
			return "-ERR unknown command";
		}
	}

	/// <summary>
	/// Speaks SMTP and keeps each message received after DATA.
	/// </summary>
	public sealed class FakeSmtpServer : FakeServer
	{
		public readonly List<string> Messages = new List<string>();
		public string RcptReply = "250 OK";
		public string HeloReply = "250 OK";

		public FakeSmtpServer() : base("220 fake SMTP ready") { }

		protected override string Answer(string command, StreamReader reader, StreamWriter writer)
		{
			if (command.StartsWith("RCPT TO:")) return RcptReply;
			if (command.StartsWith("HELO")) return HeloReply;
			if (command.StartsWith("EHLO"))
			{
				// A multi-line reply, sent in two pieces.
				writer.Write("250-fake SMTP\r\n");
				// The pause makes the 250- line likely to arrive alone, so the client must keep
				// reading up to the 250 line.
				Thread.Sleep(200);
				return "250 HELP";
			}
			if (command == "QUIT") return "221 bye";
			if (command != "DATA") return "250 OK";

			writer.WriteLine("354 send the message");
			StringBuilder message = new StringBuilder();
			string line;
			// This stops at the lone dot or at disconnect. Each line is kept with CRLF after it,
			// and the dot is dropped.
			while ((line = reader.ReadLine()) != "." && line != null)
				message.Append(line).Append("\r\n");
			lock (Messages) Messages.Add(message.ToString());
			return "250 queued";
		}
	}
}
