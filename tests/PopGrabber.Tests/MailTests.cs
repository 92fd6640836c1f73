using System.Linq;
using System.Text;
using Cyterex.Mail;
using Cyterex.Validation;
using Xunit;

namespace Cyterex.Tests
{
	public class MailTests
	{
		[Fact]
		public void Pop3ServerLogsInWithApopThenCountsRetrievesAndDeletesMessages()
		{
			string message = "Subject: hello\r\n\r\nbody";
			using (FakePop3Server pop = new FakePop3Server())
			{
				pop.AddMailbox("alice", "secret", message);
				POP3Server server = new POP3Server("127.0.0.1", pop.Port, 10);

				Assert.True(server.Connect());
				Assert.True(server.Authenticate("alice", "secret", true));
				Assert.Equal(1, server.GetMessageCount());
				// The retrieved raw data carries an extra trailing CRLF after the message body, so
				// the expected text is the message plus "\r\n".
				Assert.Equal(message + "\r\n", Encoding.ASCII.GetString(server.GetMessage(1).RawData));
				Assert.True(server.DeleteMessage(1));
				Assert.True(server.Disconnect());

				// With APOP the client sends no USER or PASS. The fake server records every
				// command in order, and the digest is computed from the password by the fake
				// server's own helper.
				Assert.Equal(new[] { "APOP alice " + FakePop3Server.Digest("secret"), "STAT", "RETR 1", "DELE 1", "QUIT" }, pop.Received);
			}
		}

		[Fact]
		public void Pop3ServerRefusesGreetingLoginApopWithoutTimestampAndMailboxBeforeLogin()
		{
			using (FakePop3Server pop = new FakePop3Server())
			{
				pop.AddMailbox("alice", "secret");
				POP3Server server = new POP3Server("127.0.0.1", pop.Port, 10);
				Assert.True(server.Connect());
				// Asking for the count before login returns -1 and is refused in the client, since
				// STAT never reaches the server.
				Assert.Equal(-1, server.GetMessageCount());
				Assert.Contains("transaction", server.LastError);
				Assert.False(server.Authenticate("alice", "wrong", false));
				Assert.Contains("wrong password", server.LastError);
				Assert.True(server.Authenticate("alice", "secret", false));
				server.Disconnect();

				// Without a timestamp in the greeting there is nothing to build an APOP digest
				// from, so Authenticate must fail before sending APOP.
				pop.Greeting = "+OK no timestamp here";
				Assert.True(server.Connect());
				Assert.False(server.Authenticate("alice", "secret", true));
				Assert.Contains("timestamp", server.LastError);
				server.Disconnect();

				pop.Greeting = "-ERR busy";
				Assert.False(server.Connect());
				Assert.Contains("-ERR busy", server.LastError);
				// Neither the timestamp-less greeting nor the refused greeting may lead to an APOP
				// line, and no STAT may ever be sent.
				Assert.DoesNotContain(pop.Received, line => line.StartsWith("APOP") || line == "STAT");
			}
		}

		[Fact]
		public void SmtpServerReadsAMultiLineEhloReplyAndRefusesWhenTheServerRefusesItsGreetingOrTheRecipient()
		{
			using (FakeSmtpServer smtp = new FakeSmtpServer())
			{
				// A refused HELO must not stop delivery; the send still succeeds.
				smtp.HeloReply = "502 use EHLO";
				SMTPServer server = new SMTPServer("127.0.0.1", smtp.Port, 10);
				Assert.True(server.Connect());
				Assert.True(server.SendMessage(new Email(Encoding.ASCII.GetBytes("Subject: x\r\n\r\ny")), "alice@local"), server.LastError);
				server.Disconnect();

				smtp.RcptReply = "550 no such user";
				Assert.True(server.Connect());
				Assert.False(server.SendMessage(new Email(Encoding.ASCII.GetBytes("Subject: x\r\n\r\ny")), "nobody@local"));
				Assert.Contains("550 no such user", server.LastError);
				server.Disconnect();

				smtp.Greeting = "554 go away";
				Assert.False(server.Connect());
				Assert.Contains("554 go away", server.LastError);
				// Only the first message arrives, since a refused recipient or greeting delivers
				// nothing.
				Assert.Single(smtp.Messages);
			}
		}

		[Fact]
		public void EmailTakesItsSenderFromReturnPathOrFallsBackToMailerDaemon()
		{
			// The header name matches regardless of case, and the angle brackets stay in the
			// sender.
			Assert.Equal("<a@example.org>", new Email(Encoding.ASCII.GetBytes("Subject: s\r\nreturn-path: <a@example.org>\r\n\r\nx")).Sender);
			// A Return-Path value such as "nobody" is not taken as the sender; the fallback is
			// used instead.
			Assert.Equal("MAILER-DAEMON@localhost", new Email(Encoding.ASCII.GetBytes("Return-Path: nobody\r\n\r\nx")).Sender);
			Assert.Equal("MAILER-DAEMON@localhost", new Email(Encoding.ASCII.GetBytes("Subject: s\r\n\r\nx")).Sender);
		}

		[Fact]
		public void WebValidatorAcceptsWellFormedValuesAndRefusesOthers()
		{
			Assert.True(WebValidator.IsValidHost("192.0.2.10") && WebValidator.IsValidHost("2001:db8::1"));
			Assert.True(WebValidator.IsValidHost("mail.example.org") && WebValidator.IsValidHost("localhost"));
			Assert.False(WebValidator.IsValidHost("192.0.2") || WebValidator.IsValidHost("2001:db8:::1") || WebValidator.IsValidHost("mail..example.org"));
			Assert.True(WebValidator.IsValidUsername("john.doe_1-x"));
			Assert.False(WebValidator.IsValidUsername("john doe") || WebValidator.IsValidUsername(""));
			Assert.True(WebValidator.IsValidDomain("mail.example.org"));
			Assert.False(WebValidator.IsValidDomain("example.org/x"));
			Assert.True(WebValidator.IsValidEmailAddress("o'brien+tag@example.org"));
			Assert.False(WebValidator.IsValidEmailAddress("a@b@c") || WebValidator.IsValidEmailAddress("no-at-sign"));
			// A leading zero is accepted, while zero, negatives and decimals are refused.
			Assert.True(WebValidator.IsPositiveInteger("42") && WebValidator.IsPositiveInteger("01"));
			Assert.False(WebValidator.IsPositiveInteger("0") || WebValidator.IsPositiveInteger("-1") || WebValidator.IsPositiveInteger("1.5"));
			Assert.True(WebValidator.IsValidPassword(""));
		}
	}
}
