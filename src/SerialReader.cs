/*
 * Connects Reader to a serial port from System.IO.Ports. The abstract transport members map
 * directly onto one SerialPort created in the constructor. Both Open overloads configure it for 8
 * data bits, no parity, one stop bit and no handshake before opening it.
 */
using System;

using System.IO.Ports; //Needs a reference to system.

namespace Dalsavan.RFID.HF
{
    public class SerialReader : Reader
    {
        private readonly SerialPort port;

        public SerialReader() 
        {
            port = new SerialPort();
        }

        ~SerialReader() 
        {
          // The port is closed and any exception discarded, since an exception escaping a
          // finalizer would end the process.
          try 
          {
            Close();
            Dispose();
          } 
          catch (Exception) 
          {
            
          }
        }

        public override string[] GetPortNames()
        {
            return SerialPort.GetPortNames();
        }

        public override bool IsOpen
        {
            get { return port.IsOpen; }
        }
        public override int BytesToRead
        {
            get { return port.BytesToRead; }
        }

        public override int ReadTimeout
        {
            get { return port.ReadTimeout; }
            set { port.ReadTimeout = value; }
        }

        public override void Open()
        {
            // Without arguments, the last name in the system's port list is used at 115200 baud;
            // if there are no ports at all, it throws.
            if (GetPortNames().Length == 0) throw new Exception("No port com found");
            port.Handshake = Handshake.None;
            port.Parity = Parity.None;
            port.StopBits = StopBits.One;
            port.DataBits = 8;
	    port.PortName = GetPortNames()[GetPortNames().Length-1];
            port.BaudRate = 115200;
            port.Open();
        }
        public void Open(String port, int speed)
        {
            this.port.Handshake = Handshake.None;
            this.port.Parity = Parity.None;
            this.port.StopBits = StopBits.One;
            this.port.DataBits = 8;
	    this.port.PortName = port;
            this.port.BaudRate = speed;
            this.port.Open();
        }

        public override void Close()
        {
            port.Close();
        }

        protected override int Read(byte[] buffer, int offset, int count)
        {
            // SerialPort.Read returns as soon as some bytes are available, possibly fewer than
            // count, and throws TimeoutException if none arrive within ReadTimeout.
            return port.Read(buffer, offset, count);
        }

        protected override void Write(byte[] buffer, int offset, int count)
        {
            port.Write(buffer, offset, count);
        }
    }
}
