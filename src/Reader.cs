/*
 * Implements the host side of the reader link. Command wrappers pass argument lists to Protocol,
 * which packs them into bytes and wraps them in a binary frame: STX, station ID, length, payload,
 * XOR checksum, ETX. Protocol then writes the frame and reads back and checks the reply frame.
 * Subclasses supply only the transport through the abstract Open, Close, Read, Write and timeout
 * members. Protocol throws unless IsOpen, so Open must come first. Timeouts are in milliseconds
 * and are set by DefaultSettings in the constructor.
 */
using System;
using System.Text;

namespace Dalsavan.RFID.HF
{
public enum CommunicationProtocols
{
Binary,
Ascii
}

    /// <summary>
    /// Base class for all Readersubclasses
    /// </summary>
public abstract class Reader : IDisposable,IReader
{
	internal const byte STX                = 0x02;
	internal const byte ETX                = 0x03;
	internal const byte ESC                = 0x1b;
 	/// <summary>
 	/// Second byte of every sent frame and part of its checksum; 0xff by default.
 	/// </summary>
 	internal byte StationID = 0xff;

    private bool _debugActivated;
    private int _commandShortTimeout;
    private int _commandMediumTimeout;
    private int _commandLongTimeout;
    private CommunicationProtocols _communicationProtocol;
    private bool _isSleeping;

    public abstract bool IsOpen { get; }
    public abstract int BytesToRead { get; }
    public abstract int ReadTimeout {get; set;}
    public abstract void Open();
    public abstract void Close();
    protected abstract int Read(byte[] buffer, int offset, int count);
    protected abstract void Write(byte[] buffer, int offset, int count);
    public abstract string[] GetPortNames();

    protected Reader()
    {
        DefaultSettings();
    }

    public void Dispose()
    {
        Close();
    }
    /// <summary>
    /// A trailing int argument is the reply timeout in milliseconds, and 1000 is used if there is
    /// none. Every other argument is appended to the request: chars and ints as their low byte,
    /// strings as ASCII, byte arrays in full. For example, ('r', 'b', 5, 500) sends 72 62 05 and
    /// waits up to 500 ms. Requests longer than the 300-byte buffer throw.
    /// </summary>
    public byte[] Protocol(params object[] args) 
    {
        if (!IsOpen) throw new Exception("Reader is not open");
        byte[] sendBuffer = new byte[300];
        byte[] receiveBuffer = new byte[300];
        int protocolTimeout = 1000;
        int sendCnt = 0;
        for (int i = 0; i < args.Length; i++)
        {
            object o = args[i];
            // Only the last argument can be a timeout; an int anywhere else becomes one byte, so
            // 300 is sent as 0x2c.
            if (i == args.Length - 1 && o is int)
            {
                protocolTimeout = (int)o;
            }
            else if (o is char)
            {
                sendBuffer[sendCnt++] = (byte)((char)o);
            }
            else if (o is string)
            {
                Array.Copy(System.Text.Encoding.ASCII.GetBytes((string)o), 0, sendBuffer, sendCnt, ((string)o).Length);
                sendCnt += ((string)o).Length;
            }
            else if (o.GetType() == typeof(byte[]))
            {
                Array.Copy((byte[])o, 0, sendBuffer, sendCnt, ((byte[])o).Length);
                sendCnt += ((byte[])o).Length;
            }
            else if (o is byte)
            {
                sendBuffer[sendCnt++] = (byte)o;
            }
            else if (o is int)
            {
                sendBuffer[sendCnt++] = (byte)(int)o;
            }
            else throw new ArgumentException("unknown argument type in Protocol");
        }
        sendBuffer = Tool.Resize(sendBuffer, 0, sendCnt);
        if (CommunicationProtocol == CommunicationProtocols.Binary) 
        {
            bool expectResponse = true;
            if (sendBuffer.Length>0)
            {
                bool isSleepCommand;
                // The sleep command is exactly the two bytes 'd' 's', and it gets no reply.
                isSleepCommand= sendBuffer.Length == 2  && (sendBuffer[0] == 'd' && sendBuffer[1] == 's');
                if(_isSleeping) 
                {
                    // While asleep, a 'v' request is sent first to wake the reader. Its trailing 0
                    // is read as a zero timeout, so no reply is awaited, and the resulting
                    // TimeoutException is swallowed. A second sleep command is then dropped and an
                    // empty array returned without sending anything.
                    _isSleeping=false;
                    try 
                    {
                        Protocol('v',0);
                    }
                    catch (System.Exception)
                    {
                    } 
                    if(isSleepCommand) 
                    {
                        return new byte[0]; 
                    }
                }
                if(isSleepCommand)          
                {
                    expectResponse=false;
                    _isSleeping= true;
                }
                SendBinaryFrame(sendBuffer, sendBuffer.Length);
            }
            if (expectResponse)
            {
                // The payload is cut to its real length. Timeouts and frame errors come out of
                // ReceiveBinaryFrame as exceptions, not as an empty array.
                int rcvLength = ReceiveBinaryFrame(ref receiveBuffer, receiveBuffer.Length, protocolTimeout);
                receiveBuffer = Tool.Resize(receiveBuffer, 0, rcvLength);
            }
            else
            {
                receiveBuffer = new byte[0];
            }
        }
        return receiveBuffer;
    }
    /// <summary>
    /// reads all the bytes that are coming in, or until all are read
    /// </summary>
    /// <param name="buf"></param>
    /// <param name="offset"></param>
    /// <param name="buflen"></param>
    /// <param name="timeout">in millisecs</param>
    /// <returns></returns>
    private int Read(ref byte[] buf, int offset, int buflen, double timeout)
    {
        // buflen becomes an end index, so buf is filled from offset to offset+buflen, and the
        // return value counts only the new bytes.
        int rcvCnt = offset;
        buflen += offset;
        System.DateTime start = System.DateTime.Now;
        ReadTimeout = (int)timeout;//hold maximum
        // For example, 1500 ms becomes 1 s and 500 ms.
        TimeSpan duration = new TimeSpan(0, 0, 0, (int)(timeout / 1000), (int)(timeout % 1000));
        // Elapsed time is checked only between reads, so a read that starts just before the
        // deadline may still block for up to ReadTimeout. A timeout of 0 reads nothing.
        while (rcvCnt < buflen && (System.DateTime.Now - start).CompareTo(duration) < 0)
        {
            rcvCnt += Read(buf, rcvCnt, buflen - rcvCnt);
        }
        return rcvCnt - offset;
    }

    private void SendASCIIFrame(byte[] sbuf, int slen)
    {
        // ASCII framing sends the payload followed by CR LF and logs it as spaced hex without the
        // terminator.
        byte[] buf = new byte[300];
        byte[] CRLF = { 0x0d, 0x0a };
        if (!IsOpen)
            return; // File is not open
        Array.Copy(sbuf, 0, buf, 0, slen);
        Array.Copy(CRLF, 0, buf, slen, CRLF.Length);
        buf = Tool.Resize(buf, 0, slen + CRLF.Length);
        Write(buf, 0, buf.Length);
        string str = "Send: <" + Tool.ConvertHexArrayToHexString(Tool.Resize(buf, 0, slen), " ") + ">";
        FilePrint(str + "\n");
    }
    // Receive one Line (terminated with CRLF)
    private int ReceiveASCIIFrame(ref byte[] rbuf, double timeout)
    {
        byte[] buf = new byte[300];
        int count = Read(ref buf, 0, 256, timeout);
        // Read asks for 256 bytes, so it returns only after 256 bytes or the full timeout. A line
        // counts as valid if it is longer than two bytes with CR just before its last byte;
        // anything else yields 0. The two terminator bytes are stripped before copying into rbuf.
        if (count <= 2 || buf[count - 2] != 0x0d)
        {
            // incorrect ascii reply (too short or not terminated)
            count = 0;
        }
        else
        {
            string str = "Receive: <" + Tool.ConvertHexArrayToHexString(Tool.Resize(buf, 0, count), " ") + ">";
            FilePrint(str + "\n");
            count -= 2;
            for (int i = 0; i < count; i++)
            {
                rbuf[i] = buf[i];
            }
        }
        return count;

    }

        private void SendBinaryFrame(byte[] sbuf, int slen)
        {
        try
        {
            byte[] buf = new byte[300];
            buf[0] = STX;
            buf[1] = StationID;
            // The BCC covers station ID, length and payload. With the default station ID, a
            // one-byte 'v' request gives 02 FF 01 76 88 03. The length byte is the low byte of
            // slen.
            buf[2] = (byte)slen;
            Array.Copy(sbuf, 0, buf, 3, slen);
            buf[slen + 3] = Bcc(buf, 1, slen + 2);
            buf[slen + 4] = ETX;
            Write(buf, 0, slen + 5);
        }
        catch(Exception e)
        {
            // Any failure, including a payload too long for the 300-byte buffer, surfaces as a
            // generic Communication error wrapping the cause.
            throw new Exception("Communication error", e);
        }
        }
        private int ReceiveBinaryFrame(ref byte[] rbuf, int rlen,  double timeout)
        {
            try
            {
                byte[] buf = new byte[300];
                // The reply is read in three steps: one byte that must be STX, then station ID and
                // length, then the payload plus BCC and ETX.
                int count = Read(ref buf, 0, 1, timeout);
                if (count == 0)
                {
                    throw new TimeoutException("Timeout");
                }
                if (buf[0] != STX)
                {
                    throw new Exception("Wrong STX");
                }
                count += Read(ref buf, count, 2, timeout);
                if (buf[2] > rlen)
                {
                    throw new Exception("Payload bigger than receive buffer");
                }
                if (buf[2] == 0)
                {
                    // A length byte of 0 stands for a 256-byte payload, so 258 further bytes are
                    // requested.
                    count += Read(ref buf, count, 256 + 2, timeout);
                }
                else
                {
                    count += Read(ref buf, count, buf[2] + 2, timeout);
                }
                // A 256-byte payload frame is 261 bytes: STX, station ID, length, 256 payload
                // bytes, BCC and ETX.
                if (buf[2] == 0 && count >= 261)
                {
                    if (buf[count - 1] != ETX)
                    {
                        throw new Exception("Wrong ETX");
                    }
                    if (buf[count - 2] != Bcc(buf, 1, count - 3))
                    {
                        throw new Exception("Wrong checksum");
                    }
                    count = buf[2];
                    if (buf[2] == 0)
                    {
                        count = 256;
                    }
                    for (int i = 0; i < count; i++)
                    {
                        rbuf[i] = buf[i + 3];
                    }
                    return count;
                }
                else if (count >= 5 + buf[2])
                {
                    if (buf[count - 1] != ETX)
                    {
                        throw new Exception("Wrong ETX");
                    }
                    if (buf[count - 2] != Bcc(buf, 1, count - 3))
                    {
                        throw new Exception("Wrong checksum");
                    }
                    count = buf[2];
                    for (int i = 0; i < count; i++)
                    {
                        rbuf[i] = buf[i + 3];
                    }
                    return count;
                }
                else
                {
                    throw new Exception("Insufficient tailsize");
                }
            }
            catch (TimeoutException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new Exception("Communication error", e);
            }
        }
        private byte Bcc(byte[] data, int start, int length)
        {
            // Rejects a range running past the end of data; otherwise XORs length bytes from
            // start, for example 0xFF ^ 0x01 ^ 0x76 = 0x88.
            if (data.Length - start < length)
            {
                throw new InvalidOperationException("BCC length not valid");
            }
            byte bcc = 0;
            for (int i = 0; i < length; i++)
            {
                bcc ^= data[i + start];
            }
            return bcc;
        }
        public bool DebugActivated
        {
            get
            {
                return _debugActivated;
            }
            set
            {
                _debugActivated = value;
            }
        }
        public void FilePrint(string s)
        {
            // Nothing is written unless DebugActivated is set. The text is appended to debug.txt
            // in the working directory, and any I/O error is swallowed.
            if (!DebugActivated) return;
            try 
            {
                if (s == null)
                {
                    return;
                }
                System.IO.TextWriter stream = new System.IO.StreamWriter("debug.txt", true);
                int p = -1;
                // A \r is inserted in front of each \n, and p is moved past the shifted \n so it
                // is not found again: "a\nb" becomes "a\r\nb".
                while((p = s.IndexOf("\n", p + 1, StringComparison.Ordinal))>=0)
                {
                    s = s.Insert(p, "\r");
                    p++;
                }
                stream.Write(s);
                stream.Close();
            }
            catch (Exception)
            {
            }
        }
        public int CommandShortTimeout
        {
            get
            {
                return _commandShortTimeout;
            }
            set
            {
                _commandShortTimeout = value;
            }
        }
        public int CommandMediumTimeout
        {
            get
            {
                return _commandMediumTimeout;
            }
            set
            {
                _commandMediumTimeout = value;
            }
        }
        public int CommandLongTimeout
        {
            get
            {
                return _commandLongTimeout;
            }
            set
            {
                _commandLongTimeout = value;
            }
        }
        public CommunicationProtocols CommunicationProtocol
        {
            get
            {
                return _communicationProtocol;
            }
            set
            {
                _communicationProtocol = value;
            }
        }

    public byte[] ReadEeprom(byte address) 
    {
        byte[] ret;
        ret = Protocol('r', 'e', address, CommandShortTimeout);
        if (ret.Length < 1) return new byte[0];
        return ret;
    }
    public byte[] WriteEeprom(byte address,byte value) 
    {
        byte[] ret;
        ret = Protocol('w', 'e', address, value, CommandLongTimeout);
        if (ret.Length < 1) return new byte[0];
        return ret;
    }
        /// <summary>
        /// The replies are discarded, and a 5 ms pause lies between field off and field on.
        /// </summary>
        public void FieldReset()
        {
            Protocol('p', 'o', 'f', 'f', CommandLongTimeout);
            System.Threading.Thread.Sleep(5);
            Protocol('p', 'o', 'n', CommandLongTimeout);
        }
    
    public byte[] FieldPowerOff() 
    {
        byte[] ret;
        ret = Protocol('p', 'o', 'f', 'f', CommandMediumTimeout);
        if (ret.Length < 1) return new byte[0];
        return ret;        
    }
    
    public byte[] FieldPowerOn() 
    {
        byte[] ret;
        ret = Protocol('p', 'o', 'n', CommandMediumTimeout);
        if (ret.Length < 1) return new byte[0];
        return ret;
    }
    
    public void Reset()
    {
        try
        {
            // A missing reply (TimeoutException) is ignored; other communication errors still
            // propagate.
            Protocol('x', CommandShortTimeout);
        }
        catch (TimeoutException)
        {
        }
    }
    
    /// <summary>
    /// Called from the Reader constructor, so every subclass starts in binary mode with 500, 1000
    /// and 2000 ms timeouts.
    /// </summary>
    public void DefaultSettings() 
    {
        CommunicationProtocol = CommunicationProtocols.Binary;
        CommandShortTimeout=500;
        CommandMediumTimeout=1000;
        CommandLongTimeout=2000;          
    }

    public string GetVersion() 
    {
        byte[] ret = Protocol('v', CommandMediumTimeout);
        // The reply payload is decoded as ASCII text; an empty reply gives an empty string.
        if (ret.Length < 1) return "";
        return System.Text.Encoding.ASCII.GetString(ret, 0, ret.Length);
    }
}
}
