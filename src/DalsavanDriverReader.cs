/*
 * Drives an RFID reader through a stream driver device named "RFD<n>:" using coredll calls, where
 * n is the ConnectionType value under the registry key SOFTWARE\IxroVex\RFIDDevice. Construction
 * runs CheckInstallation, which checks the registry values, looks for the driver DLL under
 * \Windows and searches the device manager for the device, and throws if any check fails. Open
 * reads the number and opens a handle. Write sends a copy of the caller's slice and then waits,
 * longer for some commands. Reads collect one whole frame at a time into a queue (STX, two header
 * bytes, then a body ending in ETX), and Read and BytesToRead drain it; the driver is only read
 * again once the queue is empty.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;

namespace Dalsavan.RFID.HF
{
    public class DalsavanDriverReader : Reader
    {
        /// <summary>
        /// Subkey name appended to SOFTWARE\IxroVex\ by both GetConnectionNumber and
        /// CheckInstallation, so they always read the same key.
        /// </summary>
        private const string RFIDDeviceKey = "RFIDDevice";

        /// <summary>
        /// Marshalled to FindFirstDevice as its integer position, so the member order matters;
        /// SearchDevice uses only DeviceSearchByDeviceName.
        /// </summary>
        private enum DeviceSearchType
        {
            DeviceSearchByLegacyName,
            DeviceSearchByDeviceName,
            DeviceSearchByBusName,
            DeviceSearchByGuid,
            DeviceSearchByParent
        }

        /// <summary>
        /// Filled in by FindFirstDevice; SearchDevice sets dwSize from Marshal.SizeOf before the
        /// call, and the string fields are fixed-size character arrays inside the struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DEVMGR_DEVICE_INFORMATION
        {
            public uint dwSize;
            public IntPtr hDevice;
            public IntPtr hParentDevice;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 6)]
            public string szLegacyName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDeviceKey;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szBusName;
        }

        private const int INVALID_HANDLE_VALUE = -1;
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint GENERIC_EXECUTE = 0x20000000;
        private const uint GENERIC_ALL = 0x10000000;

        private const uint FILE_SHARE_READ = 0x00000001;  
        private const uint FILE_SHARE_WRITE = 0x00000002;  
        private const uint FILE_SHARE_DELETE = 0x00000004;  

        private const uint CREATE_NEW = 1;
        private const uint CREATE_ALWAYS = 2;
        private const uint OPEN_EXISTING = 3;  
        private const uint OPEN_ALWAYS = 4;
        private const uint TRUNCATE_EXISTING = 5;
        private const uint METHOD_BUFFERED = 0;
        private const uint METHOD_IN_DIRECT = 1;
        private const uint METHOD_OUT_DIRECT = 2;
        private const uint METHOD_NEITHER = 3;
        private const uint FILE_ANY_ACCESS = 0;
        private const uint FILE_SPECIAL_ACCESS = 0;
        private const uint FILE_READ_ACCESS = 0x0001;
        private const uint FILE_WRITE_ACCESS = 0x0002;

        [DllImport("coredll", EntryPoint="CreateFile", CharSet=CharSet.Auto, SetLastError=true)]
        private static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);
        [DllImport("coredll.dll", EntryPoint="CloseHandle")]
        private static extern bool CloseHandle(IntPtr hObject);
        [DllImport("coredll.dll", EntryPoint="WriteFile")]
        private static extern bool WriteFile(IntPtr hFile, byte[] lpBuffer, int nNumberOfBytesToWrite, ref int lpNumberOfBytesWritten, int lpOverlapped);
        [DllImport("coredll.dll", EntryPoint = "ReadFile")]
        private static extern bool ReadFile(IntPtr hFile, byte[] lpBuffer, int nNumberOfBytesToRead, ref int lpNumberOfBytesRead, int lpOverlapped);
        [DllImport("coredll.dll", EntryPoint="FindFirstDevice", SetLastError=true)]
        private static extern IntPtr FindFirstDevice(DeviceSearchType searchType, IntPtr searchParam, ref DEVMGR_DEVICE_INFORMATION pdi);
        [DllImport("coredll.dll", EntryPoint="FindClose")]
        private static extern bool FindClose(IntPtr hFindFile);
        [DllImport("coredll.dll", EntryPoint = "GetLastError", SetLastError = true)]
        private static extern int GetLastError();

        /// <summary>
        /// IntPtr.Zero means no handle is held, and CloseDriver relies on this to skip CloseHandle.
        /// </summary>
        private IntPtr _hDevice = IntPtr.Zero;
        private bool _isOpen = false;
        /// <summary>
        /// Holds at most one decoded frame, because ReadToBuffer only fills it when it is empty.
        /// </summary>
        private readonly Queue<byte> _readBuffer = new Queue<byte>(4096);
        /// <summary>
        /// Milliseconds. It bounds only the search for STX in ReadToBuffer.
        /// </summary>
        private uint _readTimeout = 1;
        /// <summary>
        /// Milliseconds slept after every successful WriteFile, before any command-specific extra
        /// delay.
        /// </summary>
        private int _waitingTimeAfterWrite = 1;

        /// <summary>
        /// Throws when the installation check fails, so an instance exists only if registry, DLL
        /// file and device were all found at that moment.
        /// </summary>
        public DalsavanDriverReader()
        {
            CheckInstallation();
        }

        /// <summary>
        /// Exceptions from Close are swallowed, since a finalizer has no caller to report them to.
        /// </summary>
        ~DalsavanDriverReader()
        {
            try
            {
                Close();
            }
            catch (Exception)
            {
            }
        }

        public override bool IsOpen
        {
            get { return _isOpen; }
        }

        /// <summary>
        /// When the queue is empty this performs a driver read and can block for the read timeout,
        /// so polling it is not free.
        /// </summary>
        public override int BytesToRead
        {
            get
            {
                ReadToBuffer();
                return _readBuffer.Count;
            }
        }

        public override int ReadTimeout
        {
            get { return (int)_readTimeout; }
            set { _readTimeout = (uint)value; }
        }

        /// <summary>
        /// The registry lookup runs before CreateFile, and either one can throw, so _isOpen becomes
        /// true only after both have succeeded.
        /// </summary>
        public override void Open()
        {
            int connectionNumber = GetConnectionNumber();
            OpenDriver(connectionNumber);
            _isOpen = true;
        }

        /// <summary>
        /// If CloseHandle fails, CloseDriver throws before _isOpen is cleared, and the handle is
        /// kept.
        /// </summary>
        public override void Close()
        {
            CloseDriver();
            _isOpen = false;
        }

        /// <summary>
        /// Builds the single port name from the registry, e.g. ConnectionType 2 gives "RFD2:". It
        /// throws when the value is 0 or missing.
        /// </summary>
        public override string[] GetPortNames()
        {
            return new[] {string.Format("RFD{0}:", GetConnectionNumber())};
        }

        /// <summary>
        /// Returns only what is left of the current frame. For example, with 7 bytes queued and
        /// count 10, it copies 7 and returns 7 without reading the next frame in the same call.
        /// </summary>
        protected override int Read(byte[] buffer, int offset, int count)
        {
            if (!_isOpen)
                throw new Exception("Reading: DalsavanDriver interface not open");

            ReadToBuffer();

            // Checked after ReadToBuffer, so a frame may already be queued when this throws, and
            // it stays queued for the next call.
            if (buffer.Length < offset + count)
                throw new IndexOutOfRangeException("The buffer is to small for the given offset and count");

            for (int i = offset; i < offset + count; i++)
            {
                if (_readBuffer.Count <= 0)
                    return i - offset;

                buffer[i] = _readBuffer.Dequeue();
            }

            return count;
        }
        
        protected override void Write(byte[] buffer, int offset, int count)
        {
            if (_isOpen)
            {
                // Copies the slice so that WriteFile gets a buffer that starts at offset and is
                // exactly count bytes long.
                byte[] writeBuffer = new byte[count];
                for (int i = 0; i < count; i++)
                    writeBuffer[i] = buffer[offset + i];

                int bytesWritten = 0;

                bool success = WriteFile(_hDevice, writeBuffer, count, ref bytesWritten, 0);
                if (!success)
                    throw new Exception("I2C error by writing data");

                Thread.Sleep(_waitingTimeAfterWrite);

                // Extra waits depend on bytes 3 and 4 of a frame of at least 6 bytes. For example,
                // 'w','e' there gives 1 + 40 = 41 ms in total with the default delay.
                if (writeBuffer.Length > 5)
                {
                    if (writeBuffer[3] == 'w' && writeBuffer[4] == 'e' || writeBuffer[3] == 'v' && writeBuffer[4] == 's' || writeBuffer[3] == 'n' && writeBuffer[4] == 'v')
                    {
                        Thread.Sleep(40); 
                    }
                }

                // Since && binds tighter than ||, this matches 'x' alone at byte 3, or '^'
                // followed by 'a', 's' or 'f'. It cannot match the same frame as the 40 ms check,
                // so at most one extra wait is added.
                if (writeBuffer.Length > 5 && (writeBuffer[3] == 'x' || writeBuffer[3] == '^' && writeBuffer[4] == 'a' || writeBuffer[3] == '^' && writeBuffer[4] == 's' || writeBuffer[3] == '^' && writeBuffer[4] == 'f'))
                {
                    Thread.Sleep(200);
                }
            }
            else
                throw new Exception("Writing: DalsavanDriver interface not open");
        }

        private void ReadToBuffer()
        {
            if(_readBuffer.Count != 0)
                return;

            // The elapsed time is measured only for the STX search; the header and body loops
            // below are bounded by try counts instead.
            DateTime start = DateTime.Now;

            byte[] dataBuffer = new byte[1];

            bool success;
            int readBytes = 0;

            // Splits milliseconds into seconds and milliseconds, e.g. 2500 gives 2 s plus 500 ms.
            TimeSpan timeout = new TimeSpan(0, 0, 0, (int)(_readTimeout / 1000), (int)(_readTimeout % 1000));

            // The first zero byte is retried at once, and later zero bytes sleep 1 ms each. Other
            // non-STX bytes are skipped with no sleep.
            bool firstZero = true;

            do
            {
                success = ReadFile(_hDevice, dataBuffer, dataBuffer.Length, ref readBytes, 0);
                if (!success)
                    throw new Exception("I2C error by reading STX data");

                if (dataBuffer[0] == 0)
                {
                    if (!firstZero)
                    {
                        Thread.Sleep(1);
                    }
                    else
                    {
                        firstZero = false;
                    }
                }
                if (dataBuffer[0] == STX)
                {
                    break;
                }
            } while ((DateTime.Now - start).CompareTo(timeout) < 0);

            // No start byte (STX) arrived before the timeout. The queue stays empty and the caller
            // sees 0 bytes.
            if (dataBuffer[0] != STX)
                return;

            // The second header byte is the body length. A zero there is retried up to 10 times, 1
            // ms apart, and then rejected.
            int tryCount = 0;

            do
            {
                dataBuffer = new byte[2];
                success = ReadFile(_hDevice, dataBuffer, dataBuffer.Length, ref readBytes, 0);
                if (!success)
                    throw new Exception(String.Format("I2C error by reading HEADER data (try: {0})", tryCount + 1));

                if (dataBuffer[1] == 0)
                    Thread.Sleep(1);

                tryCount++;
            } while (dataBuffer[1] == 0 && tryCount < 10);

            if (dataBuffer[1] == 0)
                throw new Exception("Wrong header data");

            tryCount = 0;
            // The body is the length plus 2 bytes, and its last byte must be the end marker ETX. A
            // length of 4 gives 6 body bytes.
            byte[] body = new byte[dataBuffer[1] + 2];

            // Each retry reads the whole body again into the same array, up to 10 tries 3 ms
            // apart, until its last byte is ETX.
            do
            {
                success = ReadFile(_hDevice, body, body.Length, ref readBytes, 0);
                if (!success)
                    throw new Exception(String.Format("I2C error by reading BODY data (try: {0})", tryCount + 1));

                if (body[body.Length - 1] != ETX)
                    Thread.Sleep(3);

                tryCount++;
            } while ((body[body.Length - 1] != ETX && tryCount < 10));

            if (body[body.Length - 1] != ETX)
                throw new Exception("Wrong ETX");

            // 1 STX byte + 2 header bytes + (length + 2) body bytes, so a length of 4 gives a
            // 9-byte frame: header at indexes 1–2, body at 3–8.
            byte[] frame = new byte[dataBuffer[1] + 5];

            frame[0] = STX;
            Array.Copy(dataBuffer, 0, frame, 1, dataBuffer.Length);
            Array.Copy(body, 0, frame, 3, body.Length);

            for (uint i = 0; i < frame.Length; i++)
            {
                _readBuffer.Enqueue(frame[i]);
            }
        }

        private void OpenDriver(int connectionNumber)
        {
            // Opens the port name with share mode 0 and GENERIC_EXECUTE access only.
            _hDevice = CreateFile(String.Format("RFD{0}:", connectionNumber), GENERIC_EXECUTE, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);

            if (_hDevice == (IntPtr)INVALID_HANDLE_VALUE)
                throw new Exception("Error opening");
        }

        /// <summary>
        /// Does nothing when no handle is held, so a second Close or the finalizer after Close
        /// makes no call.
        /// </summary>
        private void CloseDriver()
        {
            if (_hDevice == IntPtr.Zero)
                return;

            if (!CloseHandle(_hDevice))
                throw new Exception("Error closing");

            _hDevice = IntPtr.Zero;
        }

        /// <summary>
        /// Reads ConnectionType with 0 as the default, so a missing value and a stored 0 give the
        /// same error. It relies on the key that the constructor found.
        /// </summary>
        private int GetConnectionNumber()
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(string.Concat(@"SOFTWARE\IxroVex\", RFIDDeviceKey), writable:false))
            {
                int connectionNumber = (int)key.GetValue("ConnectionType", 0);
                if (connectionNumber == 0)
                    throw new Exception("Error getting connection number");

                return connectionNumber;
            }
        }

        /// <summary>
        /// Looks a device up by name without the trailing colon, e.g. "RFD2", and returns the
        /// hDevice of the first match. Error 0x12 is returned as IntPtr.Zero; any other failure
        /// throws.
        /// </summary>
        private IntPtr SearchDevice(string searchParamString)
        {
            var di = new DEVMGR_DEVICE_INFORMATION();
            di.dwSize = (uint)Marshal.SizeOf(di);

            // The BSTR is freed right after FindFirstDevice, and a successful search handle is
            // closed before returning, so nothing stays allocated.
            IntPtr pSearchParam = Marshal.StringToBSTR(searchParamString);

            GetLastError();
            IntPtr hSearch = FindFirstDevice(DeviceSearchType.DeviceSearchByDeviceName, pSearchParam, ref di);
            Marshal.FreeBSTR(pSearchParam);
            if (hSearch.ToInt32() == INVALID_HANDLE_VALUE)
            {
                int error = Marshal.GetLastWin32Error();
                if (error == 0x12)
                    return IntPtr.Zero;

                throw new Exception("Search failure! Error " + error + ".\r\nUse this template 'COM*' to search serial device.");
            }
            FindClose(hSearch);
            return di.hDevice;
        }

        /// <summary>
        /// Runs the full installation check, including the device search, and turns any exception
        /// into false.
        /// </summary>
        private bool IsInstalled
        {
            get
            {
                try
                {
                    CheckInstallation();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The checks run in order: the key exists, Name is present, ConnectionType casts to int,
        /// DllName exists under \Windows, and the device is found. The first one that fails throws.
        /// </summary>
        private void CheckInstallation()
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(string.Concat(@"SOFTWARE\IxroVex\", RFIDDeviceKey), writable: false))
            {
                if (key == null)
                    throw new Exception("Dalsavan RFID Driver is not installed");

                var name = (string)key.GetValue("Name");
                if (name == null)
                    throw new Exception("Dalsavan RFID Driver is not installed");

                var connectionNumber = (int)key.GetValue("ConnectionType");
                var dllName = (string)key.GetValue("DllName");

                if (!File.Exists(@"\Windows\" + dllName))
                    throw new Exception("Dalsavan RFID Driver is not installed");

                // Uses the device name without the colon, unlike the port name that OpenDriver
                // passes to CreateFile.
                if (SearchDevice(string.Format("RFD{0}", connectionNumber)) == IntPtr.Zero)
                    throw new Exception("Dalsavan RFID Driver is not activated");
            }
        }
    }
}
