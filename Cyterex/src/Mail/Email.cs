using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace Cyterex.Mail
{
    /***************************************************************************
     * Email class:
     *  This class holds the raw data of an email message and determines its
     *  sender from the Return-Path header.
     **************************************************************************/
    public class Email : IDisposable
    {

        private byte[] m_RawData;
        private string m_Sender;
        private bool m_Disposed = false;

        public Email(byte[] rawData)
        {
            m_RawData = rawData;

            // can we get the sender?
            char[] separator = { '\n' };
            string[] lines;
            Match msgMatch;

            // Only the first 4096 bytes are decoded, so a Return-Path header further down is not
            // seen. Math.Min keeps short messages in range. An empty message yields one empty line
            // and the fallback sender.
            string rawHeaders = Encoding.ASCII.GetString(m_RawData, 0, Math.Min(4096, m_RawData.Length));
            // Splitting on '\n' alone leaves a trailing '\r' on each line. The Trim in the check
            // below removes it.
            lines = rawHeaders.Split(separator);
            foreach (string line in lines)
            {
                // The comparison is case-insensitive and ignores leading whitespace. Only the
                // first Return-Path line counts, because of the break below.
                if (line.Trim().ToUpper().StartsWith("RETURN-PATH"))
                {
                    msgMatch = Regex.Match(line, @"(<)(.*@.*)(>)");
                    if (msgMatch.Success)
                    {
                        m_Sender = msgMatch.Value;
                    }
                    else
                    {
                        // A Return-Path header with no bracketed address also falls back to the
                        // default sender.
                        m_Sender = "MAILER-DAEMON@localhost";
                    }
                    break;
                }
            }
            // This covers messages with no Return-Path line, so Sender is never null after
            // construction.
            if (m_Sender == null)
            {
                m_Sender = "MAILER-DAEMON@localhost";
            }


        }

        #region Public Properties

        /// <summary>
        /// Raw email contents of the email
        /// </summary>
        public byte[] RawData
        {
            get
            {
                return m_RawData;
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Class-destructor.
        /// </summary>
        ~Email()
        {
            // We are in the finalization phase, so we want to explicitly disallow the disposal of managed classes.
            Dispose(false);
        }
        public string Sender
        {
            get
            {
                return m_Sender;
            }
        }
        /// <summary>
        /// Dispose of the objects allocated by the class.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this); // Take this object off the finalization queue to prevent finalization code for this object from executing a second time.
        }

        /// <summary>
        /// Dispose of the objects allocated by the class.
        /// </summary>
        /// <param name="disposeManagedResources">Should managed resources be disposed of? (Val: true - Yes / false - No)</param>
        protected virtual void Dispose(bool disposeManagedResources)
        {
            if (!m_Disposed)
            {
                if (disposeManagedResources)
                {
                    // Only the managed buffer is released. After Dispose, RawData returns null.
                    m_RawData = null;
                }
                // Indicate that the instance has been disposed.
                m_Disposed = true;
            }
        }

        #endregion
    }


    /***************************************************************************
     * POP3Server class:
     *  handles all communication with a given POP3 server.
     **************************************************************************/
    public class POP3Server
    {

        // POP3 state variables
        private TcpClient m_Connection;
        private Stream m_ServerStream;
        private string m_Hostname;
        private string m_APOP_Timestamp;
        private int m_Port;
        private POP3State m_Status;
        private int m_timeout;
        private string lastError;

        #region Public Properties

        /// <summary>
        /// The current status of the connection
        /// </summary>
        public POP3State State
        {
            get
            {
                return m_Status;
            }
        }

        /// <summary>
        /// The last reported error from the class (usually accompanied by a boolean return of false from a public method)
        /// </summary>
        public string LastError
        {
            get
            {
                return lastError;
            }
        }

        #endregion


        #region Constructor
        /// <summary>
        /// Construct and setup POP3Server class
        /// </summary>
        /// <param name="hostname">
        /// Address of the server
        /// </param>
        /// <param name="port">
        /// Port number of the server POP3 service
        /// </param>
        /// <param name="timeout">
        /// Timeout, in seconds, to wait on actions before disconnecting
        /// </param>
        public POP3Server(string hostname, int port, int timeout)
        {
            m_Status = POP3State.Disconnected;
            m_Hostname = hostname;
            m_Port = port;
            // Seconds are converted to milliseconds, so 30 becomes 30000.
            m_timeout = timeout * 1000;
            lastError = String.Empty;
        }
        #endregion

        /// <summary>
        /// Connect to the stipulated POP3 server
        /// </summary>
        /// <returns>
        /// true on success / false on failure (call LastError to retrieve information)
        /// </returns>
        public bool Connect()
        {
            lastError = string.Empty;
            if (m_Status != POP3State.Disconnected)
            {
                lastError = "Attempting to connect while already connected - disconnect first.";
                return false;
            }
            try
            {
                try
                {
                    m_Connection = new TcpClient(m_Hostname, m_Port);
                    // The socket timeouts are the timeout passed to the constructor.
                    m_Connection.ReceiveTimeout = m_timeout;
                    m_Connection.SendTimeout = m_timeout;
                    m_ServerStream = m_Connection.GetStream();
                    m_Status = POP3State.Connected;
                }
                catch (Exception e)
                {
                    lastError = "Unable to connect: " + e.Message;
                    m_ServerStream = null;
                    m_Connection = null;
                    return false;
                }

                // The greeting is read as a single line. It must start with "+OK" before any
                // command is sent.
                string response = ReceiveString(false);
                if (!response.StartsWith("+OK"))
                {
                    try
                    {
                        Disconnect();
                    }
                    catch { }
                    lastError = "Error on connect message: " + response;
                    return false;
                }
                // The greeting is kept only for its APOP timestamp. A greeting without one
                // disables APOP later.
                m_Status = POP3State.Authorization;
                FindTimestamp(response);

                return true;
            }
            catch (Exception ex)
            {
                lastError = "Error while connecting: " + ex.Message;
                m_Status = POP3State.Error;
                return false;
            }
        }

        /// <summary>
        /// Parse the timestamp out of a string (for APOP usage)
        /// </summary>
        /// <param name="line">
        /// The string containing the timestamp
        /// </param>
        private void FindTimestamp(string line)
        {
            // The span runs from the first '<' to the first '>', brackets included. For "+OK ready
            // <123.456@host>" the timestamp is "<123.456@host>".
            int startpos = line.IndexOf("<");
            // The +1 turns a missing '>' (-1) into 0, which the check below rejects through endpos
            // < 1.
            int endpos = line.IndexOf(">") + 1;
            if (startpos < 0 || endpos < 1 || endpos < startpos)
            {
                // An empty timestamp is what Authenticate tests to refuse APOP.
                m_APOP_Timestamp = string.Empty;
                return;
            }
            m_APOP_Timestamp = line.Substring(startpos, endpos - startpos);
        }


        /// <summary>
        /// Authenticate against the server with the current username & password
        /// </summary>
        /// <returns>
        /// true on success / false on failure (call LastError to retrieve information)
        /// </returns>
        public bool Authenticate(string username, string password, bool useAPOP)
        {
            lastError = string.Empty;
            // Authentication is only allowed straight after a successful Connect. Any later state
            // must disconnect and reconnect first.
            if (m_Status != POP3State.Authorization)
            {
                lastError = "Attempting to authenticate while not connected or transaction stage has already begun.";
                return false;
            }
            string response;

            try
            {
                if (useAPOP)
                {
                    if (m_APOP_Timestamp == string.Empty)
                    {
                        lastError = "APOP requested, by server doesn't support APOP - the server did not supply a timestamp.";
                        return false;
                    }
                    MD5CryptoServiceProvider MD5 = new MD5CryptoServiceProvider();
                    // The digest covers the bracketed timestamp followed directly by the password,
                    // encoded as UTF-8.
                    byte[] target = MD5.ComputeHash(Encoding.UTF8.GetBytes(m_APOP_Timestamp + password));
                    SendString("APOP " + username + " " + APOP_MDString(target));
                    response = ReceiveString(false);
                    // "+OK" is accepted anywhere in the reply here, whereas the mailbox commands
                    // require it at the start.
                    if (response.IndexOf("+OK") < 0)
                    {
                        lastError = "Authentication failed with message: " + response;
                        // A rejected login leaves the state at Authorization, so another attempt
                        // can follow on the same connection.
                        return false;
                    }
                }
                else
                {
                    SendString("USER " + username);
                    response = ReceiveString(false);

                    if (response.IndexOf("+OK") < 0)
                    {
                        lastError = "Authentication failed with message: " + response;
                        return false;
                    }

                    // PASS is sent only after USER was accepted.
                    SendString("PASS " + password);
                    response = ReceiveString(false);
                    if (response.IndexOf("+OK") < 0)
                    {
                        lastError = "Authentication failed with message: " + response;
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                m_Status = POP3State.Error;
                lastError = e.Message;
                return false;
            }

            // Transaction is reached only when every step returned +OK. The mailbox methods
            // require this state.
            m_Status = POP3State.Transaction;
            return true;
        }

        /// <summary>
        /// Determines how many messages (email messages) there are on a POP3 server awaiting download.
        /// </summary>
        /// <returns>
        /// The number of messages on POP3 / -1 on failure (call LastError to retrieve information)
        /// </returns>
        public int GetMessageCount()
        {
            lastError = string.Empty;
            // Every mailbox command needs Transaction state. Any protocol failure below moves to
            // Error, which blocks further commands until Disconnect and Connect.
            if (m_Status != POP3State.Transaction)
            {
                lastError = "Attempting to access the mailbox when not in transaction mode.";
                return -1;
            }

            try
            {
                SendString("STAT");
                string response = ReceiveString(false);
                if (response.StartsWith("+OK"))
                {
                    // For "+OK 3 1200\r\n", startpos is 4 and endpos is 5, giving "3". Without a
                    // second space, endpos is -1, Substring throws, and the catch reports an
                    // invalid count.
                    int startpos = response.IndexOf(" ") + 1;
                    int endpos = response.IndexOf(" ", startpos);
                    try
                    {
                        int count = Convert.ToInt32(response.Substring(startpos, endpos - startpos));
                        if (count >= 0)
                        {
                            return count;
                        }
                        else
                        {
                            lastError = "Error, server returned invalid message count report: " + response;
                            m_Status = POP3State.Error;
                            return -1;
                        }
                    }
                    catch
                    {
                        lastError = "Error, server returned invalid message count report: " + response;
                        m_Status = POP3State.Error;
                        return -1;
                    }
                }
                else
                {
                    lastError = "Error, server returned unknown message count response: " + response;
                    m_Status = POP3State.Error;
                    return -1;
                }
            }
            catch (Exception e)
            {
                lastError = e.Message;
                m_Status = POP3State.Error;
                return -1;
            }
        }

        /// <summary>
        /// Retrieves the UID of a message on the POP3 server (convenient for checking whether or not to delete)
        /// </summary>
        /// <returns>
        /// The UID of the message / null on failure (call LastError to retrieve information)
        /// </returns>
        public string GetMessageID(int messagenumber)
        {
            lastError = string.Empty;
            if (m_Status != POP3State.Transaction)
            {
                lastError = "Attempting to access the mailbox when not in transaction mode.";
                return null;
            }

            try
            {
                SendString("UIDL " + messagenumber.ToString());
                string response = ReceiveString(false);
                if (response.StartsWith("+OK"))
                {
                    // Everything after the first space is returned. For "+OK 1 abc\r\n", the
                    // result is "1 abc\r\n", including the message number and the line ending.
                    int startpos = response.IndexOf(" ") + 1;
                    return response.Substring(startpos);
                }
                else
                {
                    lastError = "Error, server returned unknown UID of message response: " + response;
                    m_Status = POP3State.Error;
                    return null;
                }
            }
            catch (Exception e)
            {
                m_Status = POP3State.Error;
                lastError = e.Message;
                return null;
            }
        }

        /// <summary>
        /// Deletes an email from the account
        /// </summary>
        /// <returns>
        /// true on success / false on failure (call LastError to retrieve information)
        /// </returns>
        public bool DeleteMessage(int messagenumber)
        {
            lastError = string.Empty;
            if (m_Status != POP3State.Transaction)
            {
                lastError = "Attempting to access the mailbox when not in transaction mode.";
                return false;
            }

            try
            {
                // A failed DELE, like every other failure here, sets Error, so one refused delete
                // ends the session's mailbox access.
                SendString("DELE " + messagenumber.ToString());
                string response = ReceiveString(false);
                if (response.StartsWith("+OK"))
                {
                    return true;
                }
                else
                {
                    lastError = "Unable to delete message.  Response from server: " + response;
                    m_Status = POP3State.Error;
                    return false;
                }
            }
            catch (Exception e)
            {
                lastError = e.Message;
                m_Status = POP3State.Error;
                return false;
            }
        }

        /// <summary>
        /// Change a hash object and return the hex string representation of the object
        /// </summary>
        /// <param name="bytesToConvert">
        /// Bytearray of items to convert
        /// </param>
        /// <returns>
        /// The hash
        /// </returns>
        private string APOP_MDString(byte[] bytesToConvert)
        {
            string hash = String.Empty;
            int cycle = 0;
            for (cycle = 0; cycle < bytesToConvert.Length; cycle++)
            {
                // Each byte becomes two lowercase hex digits, so a 16-byte MD5 gives a
                // 32-character string.
                hash += bytesToConvert[cycle].ToString("x2");
            }
            return hash;
        }

        /// <summary>
        /// Disconnect from the current POP3 server
        /// </summary>
        /// <returns>
        /// true on success / false on failure (call LastError to retrieve information)
        /// </returns>
        public bool Disconnect()
        {
            lastError = string.Empty;
            if (m_Status == POP3State.Disconnected)
            { // already disconnected
                return true;
            }

            try
            {
                // QUIT is only sent while the server still expects commands. From Connected or
                // Error the stream is just closed.
                if (m_Status == POP3State.Authorization || m_Status == POP3State.Transaction)
                {
                    SendString("QUIT");
                    // The reply is read to consume it, and its content is ignored.
                    ReceiveString(false); // we don't care if this fails, we're leaving anyway.  Besides, some servers toast the connection and say ERR
                }
                try
                {
                    // Close errors are ignored, so the fields and state below are always reset on
                    // this path.
                    m_ServerStream.Close();
                }
                catch { }
                m_ServerStream = null;
                m_Connection = null;
                // Disconnected is the only state from which Connect succeeds, so this is the way
                // out of Error.
                m_Status = POP3State.Disconnected;
                return true;
            }
            catch (Exception e)
            {
                lastError = e.Message;
                try
                {
                    m_ServerStream.Close();
                }
                catch { }
                m_ServerStream = null;
                m_Connection = null;
                m_Status = POP3State.Error;
                return false;
            }
        }


        /// <summary>
        /// Get a full message from the POP3 server.
        /// </summary>
        /// <returns>
        /// The message requested / null on failure (call LastError to find out why)
        /// </returns>
        public Email GetMessage(int messagenumber)
        {
            lastError = string.Empty;
            if (m_Status != POP3State.Transaction)
            {
                lastError = "Attempting to access the mailbox when not in transaction mode.";
                return null;
            }

            try
            {
                SendString("RETR " + messagenumber.ToString());
                string response = ReceiveString(false);
                // A refused RETR returns null without changing the state, so other messages can
                // still be fetched.
                if (!response.StartsWith("+OK"))
                {
                    lastError = "Error, server returned unknown retrieval response: " + response;
                    return null;
                }

                // The +OK status line was already consumed by ReceiveString, so the stream now
                // holds only the message body.
                byte[] rawMessage = ReadMessage();
                if (rawMessage != null)
                {
                    return new Email(rawMessage);
                }
                else
                {
                    lastError = "Error reading data from server for RETR";
                    return null;
                }
            }
            catch (Exception e)
            {
                lastError = e.Message;
                m_Status = POP3State.Error;
                return null;
            }
        }


        /// <summary>
        /// Read string up to the first carriage-return/line-feed pair from current buffer.
        /// 
        /// Note: removes the pair from the network buffer; the pair is included in the string
        /// </summary>
        /// <returns>
        /// Forementioned string.
        /// </returns>
        private string ReceiveLine()
        {
            MemoryStream temp = new MemoryStream(8192);
            int data;
            byte[] endOfLine = new byte[2];

            // Bytes are read one at a time so that nothing past the line ending is consumed. Later
            // reads start exactly at the next line.
            while ((data = m_ServerStream.ReadByte()) >= 0)
            {
                temp.WriteByte((byte)data);
                // The CRLF check only starts once more than two bytes are buffered. At end of
                // stream, whatever was collected is returned, possibly empty.
                if (temp.Length > 2)
                {
                    temp.Seek(-2, SeekOrigin.End);
                    temp.Read(endOfLine, 0, 2);
                    if (Encoding.ASCII.GetString(endOfLine) == "\r\n")
                    {
                        break;
                    }
                }
            }
            // The returned string keeps its trailing "\r\n", so callers compare prefixes rather
            // than whole lines.
            return Encoding.ASCII.GetString(temp.ToArray());
        }

        /// <summary>
        /// Read data from server to next CR/LF or CR/LF.CR/LF,
        /// depending if we want multiple lines or not
        /// </summary>
        /// <param name="multiline">
        /// Boolean
        /// </param>
        /// <returns>
        /// System.String.
        /// </returns>
        private string ReceiveString(bool multiline)
        {
            if (m_Status == POP3State.Disconnected)
            {
                // Throwing here reaches the caller's catch, which records the message and sets
                // Error.
                throw new Exception("Attempting to send data to disconnected server.");
            }
            string returnVal;
            if (multiline)
            {
                StringBuilder temp = new StringBuilder();
                string line;
                do
                {
                    line = ReceiveLine();
                    temp.Append(line + "\r\n");
                } while (line != ".");
                returnVal = temp.ToString();
            }
            else
            {
                returnVal = ReceiveLine();
            }
            return returnVal;
        }

        /// <summary>
        /// Sends a command to the server
        /// </summary>
        /// <param name="command">
        /// String.
        /// </param>
        /// <returns>
        /// Bool.
        /// </returns>
        private bool SendString(string command)
        {
            if (m_Status == POP3State.Disconnected)
            {
                throw new Exception("Attempting to send data to disconnected server.");
            }
            // a command is a single line; line breaks inside it would inject further commands
            command = command.Replace("\r", "").Replace("\n", "");
            // Commands are sent as UTF-8, so non-ASCII user names or passwords go out as multibyte
            // sequences.
            byte[] cmd = Encoding.UTF8.GetBytes(command + "\r\n");
            m_ServerStream.Write(cmd, 0, cmd.Length);
            return true;
        }


        /// <summary>
        /// Handle the reading parts of email messages.  They may be complicated with attachments, included documents,
        /// images, sounds, etc.  Read it all here.
        /// </summary>
        /// <returns>
        /// The raw email message contents, including attachments uninterpreted
        /// </returns>
        private byte[] ReadMessage()
        {
            // This is checked again because the method reads raw stream data only valid after a
            // RETR.
            if (m_Status != POP3State.Transaction)
            {
                throw new Exception("You can't read messages without a transactional connection.");
            }
            MemoryStream data = new MemoryStream(65536);
            int bytesRead;
            int timeout = 0;
            byte[] buffer = new byte[8192];
            byte[] ending = new byte[5];


            do
            {
                // Reads are in 8 KB chunks. Bytes after the terminator in the same chunk would be
                // kept as part of the message.
                bytesRead = m_ServerStream.Read(buffer, 0, 8192);
                if (bytesRead > 0)
                {
                    // Only consecutive empty reads count toward the limit. Any data resets the
                    // counter.
                    timeout = 0;
                    data.Write(buffer, 0, bytesRead);
                    // The tail is sampled only once more than five bytes have arrived. Until then,
                    // ending stays all zeros and the loop continues.
                    if (data.Length > 5)
                    {
                        data.Seek(-5, SeekOrigin.End);
                        data.Read(ending, 0, 5);
                    }
                }
                else
                {
                    // we waited for a chunk to return, but nothing...
                    Thread.Sleep(100);
                    // Empty reads with 100 ms sleeps give roughly the timeout of silence before
                    // giving up with null.
                    if (++timeout > m_timeout / 100)
                    {
                        return null;
                    }
                }
            } while (Encoding.ASCII.GetString(ending) != "\r\n.\r\n");

            // See if there is a "+" or "-" character at the beginning of the message
            // If so, eat out to and including the next "\n" because its a status 
            // line from the RETR command...  We're not desperately interested in 
            // that from the results.
            byte[] plusminus = new byte[6];

            // A message of six bytes or fewer leaves plusminus zeroed, so no status line is
            // stripped.
            if (data.Length > 6)
            {
                // save timewasting by grabbing only what we need
                data.Seek(0, SeekOrigin.Begin);
                data.Read(plusminus, 0, 6);
            }

            string mime = Encoding.UTF8.GetString(plusminus).Trim().ToUpper();

            // its a status notice, toss it out!
            if (mime.StartsWith("+") || mime.StartsWith("-"))
            {
                int value;
                do
                {
                    // This reads up to and including the first LF (10). If none exists, it stops
                    // at end of data, leaving Position at the end.
                    value = data.ReadByte();
                } while (value != 10 && value != -1);
            }
            else
            {   // nope-- no +/-  start over at beginning.
                data.Seek(0, SeekOrigin.Begin);
            }
            // The 3 bytes dropped are the ".\r\n" of the terminator, so the message keeps its own
            // final CRLF. For "Hi\r\n.\r\n" (7 bytes from position 0), the result is "Hi\r\n" (4
            // bytes).
            byte[] returnVal = new byte[data.Length - 3 - data.Position];
            // toss out the last bit as well
            Array.Copy(data.ToArray(), data.Position, returnVal, 0, returnVal.Length);

            return returnVal;
        }
    }

    /***************************************************************************
     * SMTPServer class:
     *  handles all direct communication with a given SMTP server.  Sends email
     *  from a local client to a remote server
     **************************************************************************/
    public class SMTPServer
    {
        private TcpClient m_Connection;
        private Stream m_ServerStream;
        private string m_Hostname;
        private int m_Port;
        private SMTPStatus m_Status;
        private int m_timeout;
        private string lastError;

        #region Public Properties

        /// <summary>
        /// Current status of the connection
        /// </summary>
        public SMTPStatus Status
        {
            get
            {
                return m_Status;
            }
        }

        /// <summary>
        /// The last error reported from the class (usually accompanied by a boolean return of false)
        /// </summary>
        public string LastError
        {
            get
            {
                return lastError;
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Setup the SMTPServer class
        /// </summary>
        /// <param name="hostname">
        /// Address of the server
        /// </param>
        /// <param name="port">
        /// Port number of server's SMTP service
        /// </param>
        /// <param name="timeout">
        /// Timeout, in seconds, to wait for a response before disconnecting
        /// </param>
        public SMTPServer(string hostname, int port, int timeout)
        {
            m_Status = SMTPStatus.Disconnected;
            m_Hostname = hostname;
            m_Port = port;
            m_timeout = timeout * 1000;
            lastError = string.Empty;
        }
        #endregion

        /// <summary>
        /// Connect to a server and check the welcome message
        /// </summary>
        /// <returns>
        /// true on success / false on failure (call LastError to retrieve information)
        /// </returns>
        public bool Connect()
        {
            if (m_Status != SMTPStatus.Disconnected)
            {
                lastError = "Attempting to connect while already connected - disconnect first.";
                return false;
            }
            try
            {
                try
                {
                    m_Connection = new TcpClient(m_Hostname, m_Port);
                    // The timeouts are the constructor value.
                    m_Connection.ReceiveTimeout = m_timeout;
                    m_Connection.SendTimeout = m_timeout;
                    m_ServerStream = m_Connection.GetStream();
                    m_Status = SMTPStatus.Connected;
                }
                catch (Exception e)
                {
                    lastError = "Unable to connect: " + e.Message;
                    m_ServerStream = null;
                    m_Connection = null;
                    return false;
                }

                string response = ReadResponse();
                // The server must greet with 220 before HELO. Otherwise the connection is closed
                // and Disconnected is the final state.
                if (!response.StartsWith("220"))
                {
                    Disconnect();
                    lastError = "SMTP/ESMTP Connection error: " + response;
                    return false;
                }

                SendData("HELO " + Dns.GetHostName());
                response = ReadResponse();
                // If HELO is refused, EHLO is tried before giving up. Either one answering 250
                // counts as success.
                if (!response.StartsWith("250"))
                {
                    SendData("EHLO " + Dns.GetHostName());
                    response = ReadResponse();
                    if (!response.StartsWith("250"))
                    {
                        // Disconnect resets the state to Disconnected, so Error is set after it to
                        // leave the failure visible.
                        Disconnect();
                        lastError = "SMTP HELO command rejected: " + response;
                        m_Status = SMTPStatus.Error;
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                lastError = "Error while connecting: " + ex.Message;
                m_Status = SMTPStatus.Error;
                return false;
            }
        }

        /// <summary>
        /// Graceful shutdown
        /// </summary>
        /// <returns>
        /// true on success / false on failure (call LastError to retrieve information)
        /// </returns>
        public bool Disconnect()
        {
            lastError = string.Empty;
            if (m_Status == SMTPStatus.Disconnected)
            { // already disconnected
                return true;
            }
            // QUIT failures only record lastError. Cleanup below runs regardless, and the method
            // always returns true.
            try
            {
                SendData("QUIT");
                ReadResponse(); // we don't care if this fails, we're leaving anyway.  Besides, some servers toast the connection and say ERR
            }
            catch (Exception e)
            {
                lastError = "Error trying to QUIT: " + e.Message;
            }
            try
            {
                m_ServerStream.Close();
            }
            catch { }

            m_ServerStream = null;
            m_Connection = null;
            m_Status = SMTPStatus.Disconnected;
            return true;
        }

        /// <summary>
        /// Send an email to a SMTP server for delivery
        /// </summary>
        /// <returns>
        /// true on success / false on failure (call LastError to retrieve information)
        /// </returns>
        public bool SendMessage(Email message, string recipient)
        {
            lastError = string.Empty;
            // Sending requires Connected. After any Error-state failure, the caller must
            // Disconnect and Connect again.
            if (m_Status != SMTPStatus.Connected)
            {
                lastError = "Attempting to send data to disconnected server.";
                return false;
            }

            try
            {
                SendData("MAIL FROM: <" + message.Sender.Trim('<', '>') + ">");
                string response = ReadResponse();
                // A refused MAIL FROM or RCPT TO leaves the state Connected, so another message or
                // recipient can be tried.
                if (!response.StartsWith("250"))
                {
                    lastError = "Error sending 'MAIL FROM' command: " + response;
                    return false;
                }

                SendData("RCPT TO: " + recipient);
                response = ReadResponse();
                if (!response.StartsWith("250"))
                {
                    lastError = "Error sending 'RCPT TO' command (" + recipient + "): " + response;
                    return false;
                }

                SendData("DATA");
                response = ReadResponse();
                // Failures from DATA onward set Error, because the server may be mid-transaction.
                if (!response.StartsWith("354"))
                {
                    lastError = "Error sending 'DATA' command to server: " + response;
                    m_Status = SMTPStatus.Error;
                    return false;
                }

                // The raw bytes are sent unchanged, keeping their own line breaks. The byte
                // overload does not strip CR/LF.
                SendData(message.RawData);
                // This writes the end-of-data marker. The preceding CRLF separates it from a
                // message that does not end in one.
                SendData(Encoding.ASCII.GetBytes("\r\n.\r\n"));
                response = ReadResponse();
                if (!response.StartsWith("250"))
                {
                    lastError = "Error sending message text to server: " + response;
                    m_Status = SMTPStatus.Error;
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                lastError = "Error sending message: " + e.Message;
                m_Status = SMTPStatus.Error;
                return false;
            }
        }

        /// <summary>
        /// Read a response from the SMTP server
        /// </summary>
        /// <returns>
        /// null on error / a single-lined SMTP response on success
        /// </returns>
        private string ReadResponse()
        {
            // This returns null in any state other than Connected. The caller's StartsWith then
            // throws and lands in its catch.
            if (m_Status != SMTPStatus.Connected)
            {
                lastError = "Attempting to read data from disconnected server.";
                return null;
            }
            StringBuilder message = new StringBuilder();
            int bytesRead = 0;
            byte[] buffer = new byte[8192];

            try
            {
                // Only empty reads count down, at 100 ms each, for about the timeout.
                int maxCounter = m_timeout / 100;   // wait for a response
                bytesRead = m_ServerStream.Read(buffer, 0, 8192);
                message.Append(Encoding.ASCII.GetString(buffer, 0, bytesRead));
                while (!ReadComplete(message.ToString()) && maxCounter > 0)
                {
                    bytesRead = m_ServerStream.Read(buffer, 0, 8192);
                    if (bytesRead == 0)
                    {
                        maxCounter--;
                        System.Threading.Thread.Sleep(100);
                        continue;
                    }
                    message.Append(Encoding.ASCII.GetString(buffer, 0, bytesRead));
                }
                return message.ToString();		// we've got what we're looking for.
            }
            catch (Exception)
            {
                // Any read exception turns the status to Error, which blocks further sends.
                m_Status = SMTPStatus.Error;
                return null;
            }
        }


        /// <summary>
        /// Check if we've got at least one full string of data from SMTP server
        /// </summary>
        /// <returns>
        /// true/false.
        /// </returns>
        private bool ReadComplete(string data)
        {
            string[] lines;
            int cycle = 0;

            try
            {
                if (data.Length == 0)
                { // we didn't even get back a reply!
                    return false;
                }
                char[] sep = { '\n' };
                // Trim removes the final CRLF, so the last array element is the last reply line
                // received.
                lines = data.Trim().Split(sep);
                for (cycle = 0; cycle < lines.Length; cycle++)
                {
                    lines[cycle] = lines[cycle].TrimEnd('\r');
                }
                // The reply counts as incomplete while the last line is shorter than three
                // characters or is a continuation line: multi-line replies use "250-" on those.
                if (lines[lines.GetUpperBound(0)].Length < 3 || (lines[lines.GetUpperBound(0)].Length != 3 && lines[lines.GetUpperBound(0)].Substring(3, 1) == "-"))
                {
                    // we've got some more data coming, 250-mail.server.hostname.goes.here.com is just the opening line!
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                // Exceptions here are reported as incomplete, so ReadResponse keeps reading until
                // its counter runs out.
                lastError = "IsReadComplete() error: " + e.Message;
                return false;
            }
        }


        /// <summary>
        /// Sends data to the connected server as an ASCII string
        /// </summary>
        /// <param name="text">String Data</param>
        /// <returns>
        /// true on success / false on failure (call LastError to retrieve information)
        /// </returns>
        private bool SendData(string text)
        {
            if (m_Status != SMTPStatus.Connected)
            {
                lastError = "Attempting to send data to disconnected server.";
                throw new Exception("Attempting to send data to disconnected server.");
            }
            // a command is a single line; line breaks inside it would inject further commands
            text = text.Replace("\r", "").Replace("\n", "");
            byte[] data = Encoding.UTF8.GetBytes(text + "\r\n");
            m_ServerStream.Write(data, 0, data.Length);
            return true;
        }

        /// <summary>
        /// Sends data to the connected server as a byte array
        /// </summary>
        /// <param name="data">Data in byte form to send</param>
        /// <returns>
        /// true on success / false on failure (call LastError to retrieve information)
        /// </returns>
        private bool SendData(byte[] data)
        {
            if (m_Status != SMTPStatus.Connected)
            {
                lastError = "Attempting to send data to disconnected server.";
                throw new Exception("Attempting to send data to disconnected server.");
            }
            // No CR/LF filtering is done here. Only this overload can send multi-line data.
            m_ServerStream.Write(data, 0, data.Length);
            return true;
        }

    }

    #region enum: POP3State

    /// <summary>
    /// POP3 conversation status, states, whether we're disconnected, connected, half-authorized, authorized...
    /// </summary>
    public enum POP3State
    {
        /// <summary>
        /// Connected is only held between opening the socket and a +OK greeting. Update is never
        /// assigned by POP3Server.
        /// </summary>
        Disconnected,
        Connected,
        Authorization,
        Transaction,
        Update,
        Error,
    }
    #endregion

    #region enum: SMTPStatus

    /// <summary>
    /// SMTP Connectivity States
    /// </summary>
    public enum SMTPStatus
    {
        /// <summary>
        /// Error is set after protocol or I/O failures. Only Disconnect returns to Disconnected.
        /// </summary>
        Disconnected,
        Connected,
        Error
    };
    #endregion
}
