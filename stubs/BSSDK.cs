// Stand-in for the terminal SDK (class BSSDK over its native Windows library) and for the
// terminals it serves. Neither can be had here, so this file plays both: the server listens with
// TCP, and each client that connects is a terminal that speaks text lines (see README.md). It
// holds only the members that SupremaServer calls. Where the real SDK is at hand, its own class
// replaces this file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SupremaServer
{
    /// <summary>
    /// Stand-in for the terminal SDK. A terminal is a TCP client whose first line is
    /// "deviceID deviceType MAC firmware"; the device record it gets here holds its users, log,
    /// configs, schedules, groups and the cards and scans it is waiting to hand on.
    /// </summary>
    public class BSSDK
    {
        public const int BS_SUCCESS = 0;
        public const int BS_ERR_NOT_FOUND = -2;
        const int BS_ERROR = -1;
        const int TEMPLATE_SIZE = 384;
        const int WAIT_SECONDS = 5;

        public delegate int BS_ConnectionProc(int handle, uint deviceID, int deviceType, int connectionType, int functionType, string ipAddress);
        public delegate int BS_DisconnectedProc(int handle, uint deviceID, int deviceType, int connectionType, int functionType, string ipAddress);
        public delegate int BS_RequestStartProc(int handle, uint deviceID, int deviceType, int connectionType, int functionType, string ipAddress);
        public delegate int BS_LogProc(int handle, uint deviceID, int deviceType, int connectionType, IntPtr data);
        public delegate int BS_ImageLogProc(int handle, uint deviceID, int deviceType, int connectionType, IntPtr data, int dataLen);
        public delegate int BS_RequestUserInfoProc(int handle, uint deviceID, int deviceType, int connectionType, int idType, uint ID, uint customID, IntPtr userHdr);
        public delegate int BS_RequestMatchingProc(int handle, uint deviceID, int deviceType, int connectionType, int matchingType, uint ID, IntPtr templateData, IntPtr userHdr, ref int isDuress);

        #region Structures

        [StructLayout(LayoutKind.Sequential)]
        public struct BEUserHdr
        {
            public uint userID;
            public ushort numOfFinger;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public ushort[] fingerChecksum;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] isDuress;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public byte[] password;
            public ushort adminLevel;
            public ushort securityLevel;
            public byte cardFlag;
            public byte opMode;
            public uint cardID;
            public byte cardCustomID;
            public byte cardVersion;
            public byte disabled;
            public byte dualMode;
            public uint accessGroupMask;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BSUserHdrEx
        {
            public uint ID;
            public ushort adminLevel;
            public ushort securityLevel;
            public ushort numOfFinger;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
            public byte[] name;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
            public byte[] department;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public byte[] password;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
            public ushort[] checksum;
            public byte duressMask;
            public byte authMode;
            public byte authLimitCount;
            public byte timedAntiPassback;
            public byte bypassCard;
            public byte disabled;
            public byte customID;
            public byte version;
            public uint cardID;
            public uint accessGroupMask;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BSLogRecord
        {
            public byte eventType;
            public byte subEvent;
            public ushort tnaEvent;
            public int eventTime;
            public uint userID;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BSLogRecordEx
        {
            public int eventTime;
            public uint userID;
            public byte eventType;
            public ushort tnaEvent;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BSImageLogHdr
        {
            public uint deviceID;
            public byte eventType;
            public int eventTime;
            public int imageSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BSTimeCodeElemEx
        {
            public ushort startTime;
            public ushort endTime;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BSTimeCodeEx
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
            public BSTimeCodeElemEx[] codeElement;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BSTimeScheduleEx
        {
            public int scheduleID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] name;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public int[] holiday;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
            public BSTimeCodeEx[] timeCode;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public int[] reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BSAccessGroupEx
        {
            public int groupID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] name;
            public int numOfReader;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public uint[] readerID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public int[] scheduleID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public int[] reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BESysInfoData
        {
            public uint ID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] macAddr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] firmwareVer;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BESysInfoDataBLN
        {
            public uint ID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] macAddr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] firmwareVer;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BSSysInfoConfig
        {
            public uint ID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] macAddr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] firmwareVer;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BEConfigData
        {
            public bool useDHCP;
            public bool useServer;
            public bool synchTime;
            public uint ipAddr;
            public uint gateway;
            public uint subnetMask;
            public uint serverIpAddr;
            public int port;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BEConfigDataBLN
        {
            public bool useDHCP;
            public bool useServer;
            public bool synchTime;
            public uint ipAddr;
            public uint gateway;
            public uint subnetMask;
            public uint serverIpAddr;
            public int port;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BSIPConfig
        {
            public bool useDHCP;
            public bool useServer;
            public bool syncTimeWithServer;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] ipAddr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] gateway;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] subnetMask;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] serverIP;
            public uint port;
            public uint serverPort;
        }

        #endregion

        #region Server

        static BS_ConnectionProc connectedCallback;
        static BS_DisconnectedProc disconnectedCallback;
        static BS_RequestStartProc requestStartedCallback;
        static BS_LogProc logCallback;
        static BS_ImageLogProc imageLogCallback;
        static BS_RequestUserInfoProc requestUserInfoCallback;
        static BS_RequestMatchingProc requestMatchingCallback;

        static readonly Dictionary<int, Device> devices = new Dictionary<int, Device>();
        static TcpListener server;
        static int serverPort;
        static int lastHandle;

        /// <summary>
        /// Keeps the delegate that is called when a terminal has sent its first line.
        /// </summary>
        public static int BS_SetConnectedCallback(BS_ConnectionProc callback, bool useFunctionLock, bool autoResponse)
        {
            // useFunctionLock and autoResponse are ignored here, as are the same flags of the
            // other callback setters. The real class passes its arguments on to its native
            // library.
            connectedCallback = callback;
            return BS_SUCCESS;
        }

        /// <summary>
        /// Keeps the delegate that is called when a terminal's connection has closed.
        /// </summary>
        public static int BS_SetDisconnectedCallback(BS_DisconnectedProc callback, bool useFunctionLock)
        {
            disconnectedCallback = callback;
            return BS_SUCCESS;
        }

        /// <summary>
        /// Keeps the delegate that BS_StartRequest calls.
        /// </summary>
        public static int BS_SetRequestStartedCallback(BS_RequestStartProc callback, bool useFunctionLock, bool autoResponse)
        {
            requestStartedCallback = callback;
            return BS_SUCCESS;
        }

        /// <summary>
        /// Keeps the delegate that gets each "log" line of a terminal.
        /// </summary>
        public static int BS_SetLogCallback(BS_LogProc callback, bool useFunctionLock, bool autoResponse)
        {
            logCallback = callback;
            return BS_SUCCESS;
        }

        /// <summary>
        /// Keeps the delegate that gets each "image" line of a terminal.
        /// </summary>
        public static int BS_SetImageLogCallback(BS_ImageLogProc callback, bool useFunctionLock, bool autoResponse)
        {
            imageLogCallback = callback;
            return BS_SUCCESS;
        }

        /// <summary>
        /// Keeps the delegate that answers each "userinfo" line of a terminal.
        /// </summary>
        public static int BS_SetRequestUserInfoCallback(BS_RequestUserInfoProc callback, bool useFunctionLock)
        {
            requestUserInfoCallback = callback;
            return BS_SUCCESS;
        }

        /// <summary>
        /// Keeps the delegate that answers each "match" line of a terminal.
        /// </summary>
        public static int BS_SetRequestMatchingCallback(BS_RequestMatchingProc callback, bool useFunctionLock)
        {
            requestMatchingCallback = callback;
            return BS_SUCCESS;
        }

        /// <summary>
        /// Every call here runs to its end before it returns, whatever the flag.
        /// </summary>
        public static int BS_SetSynchronousOperation(bool synchronous)
        {
            return BS_SUCCESS;
        }

        /// <summary>
        /// Listens with TCP on port on all IPv4 addresses. The SSL arguments are not played.
        /// </summary>
        public static int BS_StartServerApp(int port, int maxConnection, string sslProgram, string sslPassword, int option)
        {
            // maxConnection only sets the listen backlog here and option is ignored, while the
            // real class hands every argument to its native library.
            TcpListener listener = new TcpListener(IPAddress.Any, port);
            try
            {
                listener.Start(maxConnection);
            }
            catch (SocketException)
            {
                return BS_ERROR;
            }
            lock (devices)
            {
                server = listener;
                serverPort = port;
            }
            new Thread(() => Accept(listener)) { IsBackground = true }.Start();
            return BS_SUCCESS;
        }

        /// <summary>
        /// Stops listening and closes every terminal's connection.
        /// </summary>
        public static int BS_StopServerApp()
        {
            lock (devices)
            {
                server?.Stop();
                server = null;
                foreach (Device device in devices.Values)
                {
                    device.Close();
                }
            }
            return BS_SUCCESS;
        }

        /// <summary>
        /// Calls the request-started callback for the terminal.
        /// </summary>
        public static int BS_StartRequest(int handle, int deviceType, int port)
        {
            Device device = Find(handle);
            if (device == null)
            {
                return BS_ERROR;
            }
            // port is ignored here, while the real class passes it to its native library.
            return requestStartedCallback?.Invoke(handle, device.deviceID, device.deviceType, 0, 0, device.ip) ?? BS_ERROR;
        }

        static void Accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // The listener has stopped.
            }
        }

        /// <summary>
        /// Reads one terminal's lines until its connection closes.
        /// </summary>
        static void Serve(TcpClient client)
        {
            Device device = null;
            try
            {
                StreamReader reader = new StreamReader(client.GetStream());
                string line = reader.ReadLine();
                if (line == null)
                {
                    return;
                }
                device = new Device(client, Words(line));
                lock (devices)
                {
                    device.handle = ++lastHandle;
                    devices[device.handle] = device;
                }
                connectedCallback?.Invoke(device.handle, device.deviceID, device.deviceType, 0, 0, device.ip);
                while ((line = reader.ReadLine()) != null)
                {
                    try
                    {
                        device.Receive(Words(line));
                    }
                    catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is OverflowException)
                    {
                        // A malformed line is skipped.
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is FormatException || e is IndexOutOfRangeException || e is OverflowException)
            {
                // The connection broke, or the first line was malformed.
            }
            finally
            {
                client.Close();
                if (device != null)
                {
                    lock (devices)
                    {
                        devices.Remove(device.handle);
                    }
                    disconnectedCallback?.Invoke(device.handle, device.deviceID, device.deviceType, 0, 0, device.ip);
                }
            }
        }

        static string[] Words(string line)
        {
            return line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }

        static Device Find(int handle)
        {
            lock (devices)
            {
                Device device;
                devices.TryGetValue(handle, out device);
                return device;
            }
        }

        /// <summary>
        /// Returns the marshalled bytes of a structure.
        /// </summary>
        static byte[] Bytes(object structure)
        {
            byte[] bytes = new byte[Marshal.SizeOf(structure)];
            GCHandle pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            Marshal.StructureToPtr(structure, pin.AddrOfPinnedObject(), false);
            pin.Free();
            return bytes;
        }

        /// <summary>
        /// Hands the bytes to a callback as a pointer.
        /// </summary>
        static void Call(byte[] bytes, Action<IntPtr> callback)
        {
            GCHandle pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                callback(pin.AddrOfPinnedObject());
            }
            finally
            {
                pin.Free();
            }
        }

        /// <summary>
        /// The bytes in a zero-filled field of size bytes.
        /// </summary>
        static byte[] Field(byte[] bytes, int size)
        {
            byte[] field = new byte[size];
            Buffer.BlockCopy(bytes, 0, field, 0, Math.Min(bytes.Length, size));
            return field;
        }

        /// <summary>
        /// The text of a zero-filled field.
        /// </summary>
        static string Text(Encoding encoding, byte[] field)
        {
            return encoding.GetString(field).TrimEnd('\0');
        }

        /// <summary>
        /// An IPv4 address as the number that IPAddress.Address gives.
        /// </summary>
        static uint Number(string address)
        {
            return BitConverter.ToUInt32(IPAddress.Parse(address).GetAddressBytes(), 0);
        }

        #endregion

        #region Users

        /// <summary>
        /// Keeps a user of a BEUserHdr terminal with its templates, replacing any earlier one.
        /// </summary>
        public static int BS_EnrollUserBEPlus(int handle, IntPtr userHdr, byte[] templateData)
        {
            BEUserHdr header = Marshal.PtrToStructure<BEUserHdr>(userHdr);
            return Enroll(handle, header.userID, header.numOfFinger, header.accessGroupMask, userHdr, Marshal.SizeOf(header), templateData);
        }

        /// <summary>
        /// Keeps a user of a type 0 terminal with its templates, replacing any earlier one.
        /// </summary>
        public static int BS_EnrollUserEx(int handle, IntPtr userHdr, byte[] templateData)
        {
            BSUserHdrEx header = Marshal.PtrToStructure<BSUserHdrEx>(userHdr);
            return Enroll(handle, header.ID, header.numOfFinger, header.accessGroupMask, userHdr, Marshal.SizeOf(header), templateData);
        }

        static int Enroll(int handle, uint userID, ushort numOfFinger, uint accessGroupMask, IntPtr userHdr, int headerSize, byte[] templateData)
        {
            Device device = Find(handle);
            if (device == null)
            {
                return BS_ERROR;
            }
            User user = new User();
            user.header = new byte[headerSize];
            Marshal.Copy(userHdr, user.header, 0, headerSize);
            user.templates = new byte[numOfFinger * TEMPLATE_SIZE * 2];
            Buffer.BlockCopy(templateData, 0, user.templates, 0, Math.Min(templateData.Length, user.templates.Length));
            lock (device)
            {
                device.users[userID] = user;
            }
            return device.Send("user " + userID + " " + numOfFinger + " " + accessGroupMask.ToString("X8"));
        }

        /// <summary>
        /// Gives back the header and the templates of one user.
        /// </summary>
        public static int BS_GetUserBEPlus(int handle, uint ID, IntPtr userHdr, byte[] templateData)
        {
            Device device = Find(handle);
            if (device == null)
            {
                return BS_ERROR;
            }
            lock (device)
            {
                User user;
                if (!device.users.TryGetValue(ID, out user))
                {
                    return BS_ERR_NOT_FOUND;
                }
                Marshal.Copy(user.header, 0, userHdr, Math.Min(user.header.Length, Marshal.SizeOf(typeof(BEUserHdr))));
                Buffer.BlockCopy(user.templates, 0, templateData, 0, Math.Min(user.templates.Length, templateData.Length));
            }
            return BS_SUCCESS;
        }

        /// <summary>
        /// Writes the headers of at most numOfUser users back to back and sets numOfUser to their
        /// number.
        /// </summary>
        public static int BS_GetAllUserInfoBEPlus(int handle, IntPtr userHdr, ref int numOfUser)
        {
            Device device = Find(handle);
            if (device == null)
            {
                return BS_ERROR;
            }
            int size = Marshal.SizeOf(typeof(BEUserHdr));
            int count = 0;
            lock (device)
            {
                foreach (User user in device.users.Values.Take(numOfUser))
                {
                    Marshal.Copy(user.header, 0, userHdr + count * size, Math.Min(user.header.Length, size));
                    count++;
                }
            }
            numOfUser = count;
            return count == 0 ? BS_ERR_NOT_FOUND : BS_SUCCESS;
        }

        /// <summary>
        /// Counts the users and their fingers.
        /// </summary>
        public static int BS_GetUserDBInfo(int handle, ref int numOfUser, ref int numOfTemplate)
        {
            Device device = Find(handle);
            if (device == null)
            {
                return BS_ERROR;
            }
            lock (device)
            {
                numOfUser = device.users.Count;
                numOfTemplate = device.users.Values.Sum(user => user.templates.Length / (TEMPLATE_SIZE * 2));
            }
            return BS_SUCCESS;
        }

        public static int BS_DeleteUser(int handle, uint userID)
        {
            Device device = Find(handle);
            if (device == null)
            {
                return BS_ERROR;
            }
            lock (device)
            {
                return device.users.Remove(userID) ? BS_SUCCESS : BS_ERR_NOT_FOUND;
            }
        }

        public static int BS_DeleteAllUser(int handle)
        {
            Device device = Find(handle);
            if (device == null)
            {
                return BS_ERROR;
            }
            lock (device)
            {
                device.users.Clear();
            }
            return BS_SUCCESS;
        }

        #endregion

        #region Log

        public static int BS_GetLogCount(int handle, ref int numOfLog)
        {
            Device device = Find(handle);
            if (device == null)
            {
                return BS_ERROR;
            }
            lock (device)
            {
                numOfLog = device.log.Count;
            }
            return BS_SUCCESS;
        }

        /// <summary>
        /// Reads log records from the start, as many as one read gives. The time filter is not
        /// played: SupremaServer reads everything.
        /// </summary>
        public static int BS_ReadLog(int handle, int startTime, int endTime, ref int numOfLog, IntPtr logRecord)
        {
            return ReadLog(handle, true, ref numOfLog, logRecord);
        }

        /// <summary>
        /// Goes on reading where the last read stopped.
        /// </summary>
        public static int BS_ReadNextLog(int handle, int startTime, int endTime, ref int numOfLog, IntPtr logRecord)
        {
            // startTime and endTime are ignored here too, so a further read goes on over every
            // stored record. The parameters of the real class bound the read to that time range.
            return ReadLog(handle, false, ref numOfLog, logRecord);
        }

        static int ReadLog(int handle, bool fromStart, ref int numOfLog, IntPtr logRecord)
        {
            Device device = Find(handle);
            if (device == null)
            {
                return BS_ERROR;
            }
            int size = Marshal.SizeOf(typeof(BSLogRecord));
            int count = 0;
            lock (device)
            {
                if (fromStart)
                {
                    device.logIndex = 0;
                }
                int limit = device.deviceType == 0 ? 32768 : 8192;
                for (; count < limit && device.logIndex < device.log.Count; count++)
                {
                    Marshal.StructureToPtr(device.log[device.logIndex++], logRecord + count * size, false);
                }
            }
            numOfLog = count;
            return BS_SUCCESS;
        }

        /// <summary>
        /// Deletes the oldest numOfLog records, all of them for 0.
        /// </summary>
        public static int BS_DeleteLog(int handle, int numOfLog, ref int numOfDeletedLog)
        {
            Device device = Find(handle);
            if (device == null)
            {
                return BS_ERROR;
            }
            lock (device)
            {
                numOfDeletedLog = numOfLog == 0 ? device.log.Count : Math.Min(numOfLog, device.log.Count);
                device.log.RemoveRange(0, numOfDeletedLog);
                device.logIndex = 0;
            }
            return BS_SUCCESS;
        }

        #endregion

        #region Device

        public static int BS_SetTime(int handle, int timestamp)
        {
            Device device = Find(handle);
            if (device == null)
            {
                return BS_ERROR;
            }
            return device.Send("time " + timestamp);
        }

        public static int BS_DoorControl(int handle, int door, bool open)
        {
            Device device = Find(handle);
            if (device == null)
            {
                return BS_ERROR;
            }
            return device.Send("door " + door + (open ? " open" : " closed"));
        }

        /// <summary>
        /// Restarts the terminal: it is told so, and its connection closes.
        /// </summary>
        public static int BS_Reset(int handle)
        {
            Device device = Find(handle);
            if (device == null)
            {
                return BS_ERROR;
            }
            int result = device.Send("reset");
            device.Close();
            return result;
        }

        /// <summary>
        /// Reads a config. Until one is written, the terminal reports what it knows.
        /// </summary>
        public static int BS_ReadConfig(int handle, int configType, ref int size, IntPtr data)
        {
            Device device = Find(handle);
            if (device == null)
            {
                return BS_ERROR;
            }
            byte[] config;
            lock (device)
            {
                if (!device.configs.TryGetValue(configType, out config))
                {
                    object known = device.Known(configType);
                    if (known == null)
                    {
                        return BS_ERR_NOT_FOUND;
                    }
                    config = Bytes(known);
                }
            }
            Marshal.Copy(config, 0, data, config.Length);
            size = config.Length;
            return BS_SUCCESS;
        }

        public static int BS_WriteConfig(int handle, int configType, int size, IntPtr data)
        {
            Device device = Find(handle);
            if (device == null)
            {
                return BS_ERROR;
            }
            byte[] config = new byte[size];
            Marshal.Copy(data, config, 0, size);
            lock (device)
            {
                device.configs[configType] = config;
            }
            return BS_SUCCESS;
        }

        public static int BS_AddTimeScheduleEx(int handle, IntPtr schedule)
        {
            Device device = Find(handle);
            if (device == null)
            {
                return BS_ERROR;
            }
            BSTimeScheduleEx value = Marshal.PtrToStructure<BSTimeScheduleEx>(schedule);
            StringBuilder line = new StringBuilder("schedule " + value.scheduleID + " " + Text(Encoding.Default, value.name));
            for (int day = 0; day < value.timeCode.Length; day++)
            {
                foreach (BSTimeCodeElemEx element in value.timeCode[day].codeElement.Where(element => element.endTime != 0))
                {
                    line.Append(" " + day + ":" + element.startTime + "-" + element.endTime);
                }
            }
            lock (device)
            {
                device.schedules[value.scheduleID] = value;
            }
            return device.Send(line.ToString());
        }

        public static int BS_DeleteTimeScheduleEx(int handle, int scheduleID)
        {
            Device device = Find(handle);
            if (device == null)
            {
                return BS_ERROR;
            }
            lock (device)
            {
                return device.schedules.Remove(scheduleID) ? BS_SUCCESS : BS_ERR_NOT_FOUND;
            }
        }

        public static int BS_AddAccessGroupEx(int handle, IntPtr accessGroup)
        {
            Device device = Find(handle);
            if (device == null)
            {
                return BS_ERROR;
            }
            BSAccessGroupEx value = Marshal.PtrToStructure<BSAccessGroupEx>(accessGroup);
            lock (device)
            {
                device.groups[value.groupID] = value;
            }
            return device.Send("group " + value.groupID + " " + Text(Encoding.Unicode, value.name) + " "
                + string.Join(",", value.readerID.Take(value.numOfReader)) + " "
                + string.Join(",", value.scheduleID.Where(id => id != 0)));
        }

        public static int BS_DeleteAccessGroupEx(int handle, int groupID)
        {
            Device device = Find(handle);
            if (device == null)
            {
                return BS_ERROR;
            }
            lock (device)
            {
                return device.groups.Remove(groupID) ? BS_SUCCESS : BS_ERR_NOT_FOUND;
            }
        }

        /// <summary>
        /// Takes the oldest card held to the terminal, waiting up to five seconds for one.
        /// </summary>
        public static int BS_ReadCardIDEx(int handle, ref uint cardID, ref int customID)
        {
            Device device = Find(handle);
            uint[] card = device == null ? null : device.Take(device.cards);
            if (card == null)
            {
                return BS_ERROR;
            }
            cardID = card[0];
            customID = (int)card[1];
            return BS_SUCCESS;
        }

        /// <summary>
        /// Takes the oldest scan on the terminal's sensor, waiting up to five seconds for one.
        /// </summary>
        public static int BS_ScanTemplate(int handle, byte[] templateData)
        {
            Device device = Find(handle);
            byte[] scan = device == null ? null : device.Take(device.scans);
            if (scan == null)
            {
                return BS_ERROR;
            }
            Buffer.BlockCopy(scan, 0, templateData, 0, Math.Min(scan.Length, templateData.Length));
            return BS_SUCCESS;
        }

        #endregion

        class User
        {
            public byte[] header;
            public byte[] templates;
        }

        /// <summary>
        /// One connected terminal and what it holds. Its data is locked on the record itself.
        /// </summary>
        class Device
        {
            public int handle;
            public readonly uint deviceID;
            public readonly int deviceType;
            public readonly string ip;
            readonly string mac;
            readonly byte[] macAddr;
            readonly string firmware;
            readonly string serverIp;
            readonly Socket socket;
            readonly StreamWriter writer;

            public readonly SortedDictionary<uint, User> users = new SortedDictionary<uint, User>();
            public readonly List<BSLogRecord> log = new List<BSLogRecord>();
            public int logIndex;
            public readonly Dictionary<int, byte[]> configs = new Dictionary<int, byte[]>();
            public readonly Dictionary<int, BSTimeScheduleEx> schedules = new Dictionary<int, BSTimeScheduleEx>();
            public readonly Dictionary<int, BSAccessGroupEx> groups = new Dictionary<int, BSAccessGroupEx>();
            public readonly Queue<uint[]> cards = new Queue<uint[]>();
            public readonly Queue<byte[]> scans = new Queue<byte[]>();

            /// <summary>
            /// Takes the first line's words: deviceID, deviceType, MAC and firmware.
            /// </summary>
            public Device(TcpClient client, string[] words)
            {
                deviceID = uint.Parse(words[0]);
                deviceType = int.Parse(words[1]);
                mac = words[2];
                macAddr = mac.Split(':').Select(part => Convert.ToByte(part, 16)).ToArray();
                if (macAddr.Length != 6)
                {
                    throw new FormatException();
                }
                firmware = words[3];
                socket = client.Client;
                ip = ((IPEndPoint)socket.RemoteEndPoint).Address.ToString();
                serverIp = ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
                writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            }

            /// <summary>
            /// Shows a line to the terminal.
            /// </summary>
            public int Send(string line)
            {
                try
                {
                    lock (writer)
                    {
                        writer.WriteLine(line);
                    }
                    return BS_SUCCESS;
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    return BS_ERROR;
                }
            }

            /// <summary>
            /// Closes the connection; the terminal's reader then ends.
            /// </summary>
            public void Close()
            {
                try
                {
                    socket.Shutdown(SocketShutdown.Both);
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    // Already closed.
                }
            }

            /// <summary>
            /// Takes the oldest item of a queue, waiting up to five seconds for one.
            /// </summary>
            public T Take<T>(Queue<T> queue) where T : class
            {
                DateTime end = DateTime.UtcNow.AddSeconds(WAIT_SECONDS);
                lock (this)
                {
                    while (queue.Count == 0)
                    {
                        TimeSpan left = end - DateTime.UtcNow;
                        if (left <= TimeSpan.Zero)
                        {
                            return null;
                        }
                        Monitor.Wait(this, left);
                    }
                    return queue.Dequeue();
                }
            }

            /// <summary>
            /// Handles a line from the terminal after the first.
            /// </summary>
            public void Receive(string[] words)
            {
                switch (words[0])
                {
                    case "log":
                        BSLogRecord record = new BSLogRecord();
                        record.userID = uint.Parse(words[1]);
                        record.eventType = byte.Parse(words[2]);
                        record.eventTime = int.Parse(words[3]);
                        record.tnaEvent = ushort.Parse(words[4]);
                        lock (this)
                        {
                            log.Add(record);
                        }
                        object layout = record;
                        if (deviceType == 4 || deviceType == 5 || deviceType == 6 || deviceType == 10)
                        {
                            BSLogRecordEx recordEx = new BSLogRecordEx();
                            recordEx.userID = record.userID;
                            recordEx.eventType = record.eventType;
                            recordEx.eventTime = record.eventTime;
                            recordEx.tnaEvent = record.tnaEvent;
                            layout = recordEx;
                        }
                        Call(Bytes(layout), data => logCallback?.Invoke(handle, deviceID, deviceType, 0, data));
                        break;

                    case "image":
                        BSImageLogHdr header = new BSImageLogHdr();
                        header.deviceID = deviceID;
                        header.eventType = byte.Parse(words[1]);
                        header.eventTime = int.Parse(words[2]);
                        byte[] image = Convert.FromHexString(words.Length > 3 ? words[3] : "");
                        header.imageSize = image.Length;
                        byte[] bytes = Bytes(header).Concat(image).ToArray();
                        Call(bytes, data => imageLogCallback?.Invoke(handle, deviceID, deviceType, 0, data, bytes.Length));
                        break;

                    case "card":
                        uint[] card = new uint[] { uint.Parse(words[1]), uint.Parse(words[2]) };
                        lock (this)
                        {
                            cards.Enqueue(card);
                            Monitor.PulseAll(this);
                        }
                        break;

                    case "finger":
                        byte[] scan = Field(Convert.FromHexString(words[1]), TEMPLATE_SIZE);
                        lock (this)
                        {
                            scans.Enqueue(scan);
                            Monitor.PulseAll(this);
                        }
                        break;

                    case "userinfo":
                        uint ID = uint.Parse(words[1]);
                        int result = requestUserInfoCallback?.Invoke(handle, deviceID, deviceType, 0, 0, ID, 0, IntPtr.Zero) ?? BS_ERROR;
                        Send("userinfo " + ID + " " + result);
                        break;

                    case "match":
                        ID = uint.Parse(words[1]);
                        int isDuress = 0;
                        result = requestMatchingCallback?.Invoke(handle, deviceID, deviceType, 0, 0, ID, IntPtr.Zero, IntPtr.Zero, ref isDuress) ?? BS_ERROR;
                        Send("match " + ID + " " + result);
                        break;
                }
            }

            /// <summary>
            /// What the terminal knows of a config before one is written: its own IP and its
            /// server for the network configs, its ID, MAC and firmware for the system info.
            /// </summary>
            public object Known(int configType)
            {
                switch (configType)
                {
                    case 16:
                        BSIPConfig ipConfig = new BSIPConfig();
                        ipConfig.useServer = true;
                        ipConfig.ipAddr = Field(Encoding.ASCII.GetBytes(ip), 16);
                        ipConfig.gateway = new byte[16];
                        ipConfig.subnetMask = new byte[16];
                        ipConfig.serverIP = Field(Encoding.ASCII.GetBytes(serverIp), 16);
                        ipConfig.serverPort = (uint)serverPort;
                        return ipConfig;

                    // The BLN layouts of 112 and 113 are those of 80 and 81.
                    case 80:
                    case 112:
                        BEConfigData config = new BEConfigData();
                        config.useServer = true;
                        config.ipAddr = Number(ip);
                        config.serverIpAddr = Number(serverIp);
                        config.port = serverPort;
                        return config;

                    case 65:
                        BSSysInfoConfig sysInfoConfig = new BSSysInfoConfig();
                        sysInfoConfig.ID = deviceID;
                        sysInfoConfig.macAddr = Field(Encoding.ASCII.GetBytes(mac), 32);
                        sysInfoConfig.firmwareVer = Field(Encoding.ASCII.GetBytes(firmware), 32);
                        return sysInfoConfig;

                    case 81:
                    case 113:
                        BESysInfoData sysInfo = new BESysInfoData();
                        sysInfo.ID = deviceID;
                        sysInfo.macAddr = macAddr;
                        sysInfo.firmwareVer = Field(Encoding.ASCII.GetBytes(firmware), 16);
                        return sysInfo;
                }
                return null;
            }
        }
    }
}
