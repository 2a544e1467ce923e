/*
 * Hosts a device server through the BSSDK native library and offers operations on devices
 * addressed by their IP. startService registers the SDK callbacks and starts the server.
 * ConnectedProc and RequestStartProc then record each device's handle, type and ID in
 * devicesConnected, and DisconnectedProc removes the entry when that same handle goes away. The
 * device operations look the IP up with getHandle, fail early on an unknown IP, and choose struct
 * layouts and SDK calls by device type. LogProc filters pushed log records and raises OnLogEvent
 * with the IP that getIp finds.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Data;
using AccessUtils;

using System.Timers;
using System.IO.Ports;
using System.Threading;
using System.Diagnostics;
using System.Collections;
using SupremaServer;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net;

namespace SupremaServer
{
    /// <summary>
    /// All device state lives in this instance's devicesConnected table. startService binds the SDK
    /// callbacks to this instance's methods, so the instance that calls startService is the one
    /// whose table gets filled and whose OnLogEvent subscribers see device logs.
    /// </summary>
    public class SupremaServer
    {
        #region Fields

        /// <summary>
        /// Bytes in one fingerprint scan as BS_ScanTemplate fills it. Together with NUMBER_OF_SCANS
        /// this gives the 768-byte block (384 × 2) that every template buffer in this class uses
        /// per finger.
        /// </summary>
        const int            TEMPLATE_SIZE     = 384;
        /// <summary>
        /// Number of scans StartEnroll takes per finger. It is also the cap PerformSetUserInfo puts
        /// on numberOfFingers, which keeps the finger index inside the two-entry fingerChecksum
        /// array.
        /// </summary>
        const int            NUMBER_OF_SCANS   = 2;
        /// <summary>
        /// Prefix of the access group names that SetGroupTZ builds as prefix, underscore and group
        /// ID.
        /// </summary>
        const string         ACCESS_GROUP_NAME = "AccessGroup";
        /// <summary>
        /// Prefix of the schedule names that SetTZInfo builds as prefix, underscore and schedule
        /// number.
        /// </summary>
        const string         ACCESS_TZ_NAME    = "AccessTZ";
        
        /// <summary>
        /// These flags are passed to the callback registrations in startService. The constructor
        /// sets them again to the same values as their initializers.
        /// </summary>
        bool                 m_UseFunctionLock   = false;
        bool                 m_UseAutoResponse   = true;
        /// <summary>
        /// Handed to BS_SetSynchronousOperation in startService.
        /// </summary>
        bool                 m_UseLock           = false;

        /// <summary>
        /// Each delegate handed to the SDK is kept in a field so the garbage collector cannot
        /// reclaim it while native code still holds its function pointer. A delegate held only in a
        /// local would become collectable once startService returned.
        /// </summary>
        BSSDK.BS_ConnectionProc          fnCallbackConnected        = null;
        BSSDK.BS_DisconnectedProc        fnCallbackDisconnected     = null;
        BSSDK.BS_RequestStartProc        fnCallbackRequestStart     = null;
        BSSDK.BS_LogProc                 fnCallbackLog              = null;
        BSSDK.BS_ImageLogProc            fnCallbackImageLog         = null;
        BSSDK.BS_RequestMatchingProc     fnCallbackRequestMatching  = null;
        BSSDK.BS_RequestUserInfoProc     fnCallbackRequestUserInfo  = null;

        /// <summary>
        /// Last system-info and network-config structs read from a device, one pair per device
        /// family. ReadSystemInfo and ReadConfig overwrite them for any device of that family, and
        /// SetConfigurations starts from what they hold.
        /// </summary>
        BSSDK.BESysInfoData              m_SysInfoBEPlus;
        BSSDK.BEConfigData               m_ConfigBEPlus;
        BSSDK.BESysInfoDataBLN           m_SysInfoBLN;
        BSSDK.BEConfigDataBLN            m_ConfigBLN;
        BSSDK.BSSysInfoConfig            m_SysInfoBST;
        BSSDK.BSIPConfig                 m_ConfigBST;

        // Creates the event delegate, event and the event invoker
        // The delegate is like a function pointer to the event handler(s)
        public event LogEventHandler OnLogEvent;

        /// <summary>
        /// Listening port given to BS_StartServerApp and passed again to BS_StartRequest for each
        /// device that connects.
        /// </summary>
        private int m_Port = 1471;
        /// <summary>
        /// Passed together with m_Port to BS_StartServerApp.
        /// </summary>
        private int m_Connections = 128;
        /// <summary>
        /// Maps a device's IP address to its latest handle, device type and ID. An IP appears at
        /// most once, so a reconnect from the same IP replaces the earlier entry.
        /// </summary>
        private Dictionary<string, DevicesValues> devicesConnected = new Dictionary<string, DevicesValues>();

        /// <summary>
        /// True only after BS_StartServerApp succeeds; stopService sets it back to false.
        /// </summary>
        public bool startServer = false;
        #endregion
        public SupremaServer()
        {
            m_UseFunctionLock = false;
            m_UseAutoResponse = true;
            m_UseLock = false;
        }
        protected void UserVerify(object sender, LogEventArgs events)
        {
            // Call the Event Handler
            OnLogEvent(sender, events);
        }

        /// <summary>
        /// Registers all seven SDK callbacks and sets the synchronous-operation mode before
        /// starting the server, so the handlers are in place before any device can connect. It
        /// returns true and sets startServer only when BS_StartServerApp reports BS_SUCCESS. Any
        /// other code is logged and gives false.
        /// </summary>
        public bool startService()
        {
            fnCallbackConnected = new BSSDK.BS_ConnectionProc(this.ConnectedProc);
            BSSDK.BS_SetConnectedCallback(fnCallbackConnected, m_UseFunctionLock, m_UseAutoResponse);

            fnCallbackDisconnected = new BSSDK.BS_DisconnectedProc(this.DisconnectedProc);
            BSSDK.BS_SetDisconnectedCallback(fnCallbackDisconnected, m_UseFunctionLock);

            fnCallbackRequestStart = new BSSDK.BS_RequestStartProc(this.RequestStartProc);
            BSSDK.BS_SetRequestStartedCallback(fnCallbackRequestStart, m_UseFunctionLock, m_UseAutoResponse);

            fnCallbackLog = new BSSDK.BS_LogProc(this.LogProc);
            BSSDK.BS_SetLogCallback(fnCallbackLog, m_UseFunctionLock, m_UseAutoResponse);

            fnCallbackImageLog = new BSSDK.BS_ImageLogProc(this.ImageLogProc);
            BSSDK.BS_SetImageLogCallback(fnCallbackImageLog, m_UseFunctionLock, m_UseAutoResponse);

            fnCallbackRequestUserInfo = new BSSDK.BS_RequestUserInfoProc(this.RequestUserInfoProc);
            BSSDK.BS_SetRequestUserInfoCallback(fnCallbackRequestUserInfo, m_UseFunctionLock);

            fnCallbackRequestMatching = new BSSDK.BS_RequestMatchingProc(this.RequestMatchingProc);
            BSSDK.BS_SetRequestMatchingCallback(fnCallbackRequestMatching, m_UseFunctionLock);

            BSSDK.BS_SetSynchronousOperation(m_UseLock);

            LogMessage("Start service in port: " + m_Port);
            int result = BSSDK.BS_StartServerApp(m_Port, m_Connections, @"C:\OpenSSL\bin\openssl.exe", "12345678", 100);
            if (result == BSSDK.BS_SUCCESS)
            {
                LogMessage("Start service success");
                startServer = true;
                return true;
            }
            else
            {
                LogMessage("Start service error: " + result);
                startServer = false;
                return false;
            }
        }

        /// <summary>
        /// Clears startServer before stopping the SDK server. This method does not touch
        /// devicesConnected itself.
        /// </summary>
        public void stopService()
        {
            startServer = false;
            BSSDK.BS_StopServerApp();
        }

        /// <summary>
        /// Messages that come with an exception go to the AccessUtils logger at error level. Plain
        /// messages go at debug level.
        /// </summary>
        protected void LogMessage(string message, Exception ex)
        {
            AccessUtils.AccessUtils.Log.Error(message, ex);
        }

        protected void LogMessage(string message)
        {
            AccessUtils.AccessUtils.Log.Debug(message);
        }

        /// <summary>
        /// The SDK calls this when a device connects. The entry for ipAddress is stored or replaced
        /// so that later calls by IP use this handle. BS_StartRequest is then called for the handle
        /// with the server port, and BS_SUCCESS is returned whatever that call gives.
        /// </summary>
        public int ConnectedProc(int handle, uint deviceID, int deviceType, int connectionType, int functionType, string ipAddress)
        {
            LogMessage("New device connected, ipAddress: " + ipAddress + ", deviceID: " + deviceID + ", deviceType: " + deviceType + ", handle: " + handle);

            // Save information
            if (devicesConnected.ContainsKey(ipAddress))
            {
                devicesConnected[ipAddress] = new DevicesValues(handle, deviceType, deviceID);
            }
            else
            {
                devicesConnected.Add(ipAddress, new DevicesValues(handle, deviceType, deviceID));
            }

            BSSDK.BS_StartRequest(handle, deviceType, m_Port);
            return BSSDK.BS_SUCCESS;
        }

        /// <summary>
        /// Removes the IP's entry only when the stored handle equals the disconnecting one. If a
        /// device reconnected and a new handle was already stored for that IP, a late disconnect
        /// for the old handle leaves the new entry in place.
        /// </summary>
        public int DisconnectedProc(int handle, uint deviceID, int deviceType, int connectionType, int functionType, string ipAddress)
        {
            LogMessage("Device disconnected, ipAddress: " + ipAddress + ", deviceID: " + deviceID + ", deviceType: " + deviceType + ", handle: " + handle);
            if (devicesConnected.ContainsKey(ipAddress))
            {
                if (devicesConnected[ipAddress].handle == handle)
                {
                    devicesConnected.Remove(ipAddress);
                }
            }
            return BSSDK.BS_SUCCESS;
        }

        /// <summary>
        /// Stores the device the same way ConnectedProc does, then sets its clock. The 99 passed to
        /// SetDeviceTime lies outside the -12..12 range, so the device receives the server's local
        /// clock unchanged.
        /// </summary>
        public int RequestStartProc(int handle, uint deviceID, int deviceType, int connectionType, int functionType, string ipAddress)
        {
            LogMessage("Request start proc, ipAddress: " + ipAddress + ", deviceID: " + deviceID + ", deviceType: " + deviceType + ", handle: " + handle);

            // Save information
            if (devicesConnected.ContainsKey(ipAddress))
            {
                devicesConnected[ipAddress] = new DevicesValues(handle, deviceType, deviceID);
            }
            else
            {
                devicesConnected.Add(ipAddress, new DevicesValues(handle, deviceType, deviceID));
            }

            SetDeviceTime(ipAddress, 99);
            return BSSDK.BS_SUCCESS;
        }

        /// <summary>
        /// Handles each log record the SDK pushes. The device type decides how the native pointer
        /// is read: types 10, 6, 4 and 5 use the BSLogRecordEx layout, and all other types use
        /// BSLogRecord. Only some event types reach OnLogEvent. The IP sent with them is the one
        /// getIp finds for this handle and type, or "-1" when none is stored.
        /// </summary>
        public int LogProc(int handle, uint deviceID, int deviceType, int connectionType, IntPtr data)
        {
            switch (deviceType)
            {
                case 10:
                case 6:
                case 4:
                case 5:
                    BSSDK.BSLogRecordEx log = (BSSDK.BSLogRecordEx)Marshal.PtrToStructure(data, typeof(BSSDK.BSLogRecordEx));
                    string ip = getIp(new DevicesValues(handle, deviceType, deviceID));
                    // eventTime counts seconds from the start of 1970 and becomes a DateTime with
                    // no time-zone kind. For example, 86400 gives midnight of the second day. The
                    // value is the device's own clock, which SetDeviceTime may have shifted to
                    // another offset.
                    DateTime dt = new DateTime(1970, 1, 1).AddSeconds(log.eventTime);
                    // In the Ex layout only event type 55 is forwarded. There is no user-ID check
                    // and no log line on this path.
                    if (Convert.ToInt32(log.eventType) == 55)
                    {
                        OnLogEvent.Invoke(this, new LogEventArgs(deviceID, ip, Convert.ToInt32(log.userID), Convert.ToInt32(log.eventType), dt, log.tnaEvent));
                    }
                    break;
                default:
                    BSSDK.BSLogRecord log2 = (BSSDK.BSLogRecord)Marshal.PtrToStructure(data, typeof(BSSDK.BSLogRecord));
                    string ip2 = getIp(new DevicesValues(handle, deviceType, deviceID));
                    DateTime dt2 = new DateTime(1970, 1, 1).AddSeconds(log2.eventTime);
                    // In the plain layout a record is forwarded only when userID is positive and
                    // the event type is one of 55, 109, 99, 39, 110, 98 or 120. GetGeneralLogData
                    // keeps the same set when it reads stored logs.
                    if (log2.userID > 0 && (Convert.ToInt32(log2.eventType) == 55 || Convert.ToInt32(log2.eventType) == 109 ||
                        Convert.ToInt32(log2.eventType) == 99 || Convert.ToInt32(log2.eventType) == 39 ||
                        Convert.ToInt32(log2.eventType) == 110 || Convert.ToInt32(log2.eventType) == 98 ||
                        Convert.ToInt32(log2.eventType) == 120))
                    {
                        LogMessage("Log event " + Convert.ToInt32(log2.eventType) +": ip: " + ip2 + ", userID: " + log2.userID + ", eventType: " + log2.eventType + ", eventTime: " + dt2.ToString("yyyy-MM-dd HH:mm:ss") + ", tnaEvent:" + log2.tnaEvent  + ", subEvent:" + log2.subEvent );
                        OnLogEvent.Invoke(this, new LogEventArgs(deviceID, ip2, Convert.ToInt32(log2.userID), Convert.ToInt32(log2.eventType), dt2, log2.tnaEvent));
                    }
                    break;
            }
            return BSSDK.BS_SUCCESS;
        }
        
        /// <summary>
        /// Saves the image carried by an image-log record as a JPEG file. Only device types 10, 6,
        /// 4 and 5 are handled; other types are logged and otherwise ignored. The method returns
        /// BS_SUCCESS whenever it returns, including after rejecting the data or failing to write
        /// it.
        /// </summary>
        public int ImageLogProc(int handle, uint deviceID, int deviceType, int connectionType, IntPtr data, int dataLen)
        {
            LogMessage("Image Log proc, deviceID: " + deviceID + ", deviceType: " + deviceType + ", handle: " + handle);
            switch (deviceType)
            {
                case 10:
                case 6:
                case 4:
                case 5:
                    // Header
                    try
                    {
                        int headerSize = Marshal.SizeOf(typeof(BSSDK.BSImageLogHdr));
                        // A null pointer, or a buffer too short to hold the header, is rejected
                        // before anything is copied. The break leaves the switch, not only the try
                        // block.
                        if (data == IntPtr.Zero || dataLen < headerSize)
                        {
                            LogMessage("Image Log proc, invalid data length: " + dataLen);
                            break;
                        }

                        // The whole native buffer is first copied into a managed array. The header
                        // and the image are then both taken from that copy rather than from the
                        // SDK's pointer.
                        byte[] newImageData = new byte[dataLen];
                        Marshal.Copy(data, newImageData, 0, dataLen);

                        // The header bytes go through a temporary unmanaged block because
                        // PtrToStructure reads from a pointer. That block is freed on the
                        // rejection path as well as on the success path.
                        IntPtr ptr = Marshal.AllocHGlobal(headerSize);
                        Marshal.Copy(newImageData, 0, ptr, headerSize);
                        BSSDK.BSImageLogHdr header = (BSSDK.BSImageLogHdr)Marshal.PtrToStructure(ptr, typeof(BSSDK.BSImageLogHdr));
                        // imageSize must fit in the bytes after the header. If the header took 100
                        // bytes and dataLen were 1000, any imageSize from 0 to 900 would pass and
                        // 901 would be rejected. Passing this check also keeps the int casts below
                        // in range.
                        if ((long)header.imageSize < 0 || (long)header.imageSize > (long)dataLen - headerSize)
                        {
                            Marshal.FreeHGlobal(ptr);
                            LogMessage("Image Log proc, invalid image size: " + header.imageSize + ", data length: " + dataLen);
                            break;
                        }
                        // The image bytes pass through a second unmanaged block into the final
                        // array. Both unmanaged blocks are freed before the file is written.
                        IntPtr imagedata = Marshal.AllocHGlobal((int)header.imageSize);
                        Marshal.Copy(newImageData, Marshal.SizeOf(typeof(BSSDK.BSImageLogHdr)), imagedata, (int)header.imageSize);
                        byte[] image = new byte[header.imageSize];
                        Marshal.Copy(imagedata, image, 0, (int)header.imageSize);
                        Marshal.FreeHGlobal(ptr);
                        Marshal.FreeHGlobal(imagedata);

                        // The file name is deviceID_eventType_eventTime.jpg. With
                        // FileMode.CreateNew, a second image with the same three values throws
                        // IOException, which the catch below logs.
                        string fileName = "c:\\temp\\";
                        fileName += header.deviceID.ToString() + "_";
                        fileName += header.eventType.ToString() + "_";
                        fileName += header.eventTime.ToString() + ".jpg";
                        using FileStream fw = new FileStream(fileName, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                        fw.Write(image, 0, (int)header.imageSize);
                        fw.Close();
                    }
                    catch (IOException ex)
                    {
                        LogMessage("Error ImageLogProc", ex);
                    }
                    break;
            }
            return BSSDK.BS_SUCCESS;
        }

        /// <summary>
        /// Logs the request and returns BS_SUCCESS without filling userHdr.
        /// </summary>
        public int RequestUserInfoProc(int handle, uint deviceID, int deviceType, int connectionType, int idType, uint ID, uint customID, IntPtr userHdr)
        {
            LogMessage("RequestUserInfoProc, deviceID: " + deviceID + ", deviceType: " + deviceType + ", handle: " + handle);
            return BSSDK.BS_SUCCESS;
        }

        /// <summary>
        /// Logs the request and returns BS_SUCCESS without reading templateData or setting
        /// isDuress.
        /// </summary>
        public int RequestMatchingProc(int handle, uint deviceID, int deviceType, int connectionType, int matchingType, uint ID, IntPtr templateData, IntPtr userHdr, ref int isDuress)
        {
            LogMessage("RequestMatchingProc, deviceID: " + deviceID + ", deviceType: " + deviceType + ", handle: " + handle);
            return BSSDK.BS_SUCCESS;
        }

        /// <summary>
        /// True when an entry for the IP exists. That means a connect or request-start callback
        /// stored it and no disconnect with the same handle has removed it since.
        /// </summary>
        public bool checkConnect(string ip)
        {
            if (devicesConnected.ContainsKey(ip))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the stored entry, or a sentinel with handle -1, device type -1 and ID 0 for an
        /// unknown IP. Callers test handle, and in several methods deviceType, against -1 before
        /// any SDK call, so the sentinel handle does not reach the SDK.
        /// </summary>
        public DevicesValues getHandle(string ip)
        {
            if (devicesConnected.ContainsKey(ip))
            {
                return devicesConnected[ip];
            }
            return new DevicesValues(-1, -1, 0);
        }

        /// <summary>
        /// Reverse lookup used by LogProc. It scans the entries in order and returns the first IP
        /// whose handle and device type both match; deviceID is not compared. When nothing matches
        /// it returns the string "-1", so callers always get a string. The scan grows linearly with
        /// the number of connected devices.
        /// </summary>
        public string getIp(DevicesValues values)
        {
            foreach(KeyValuePair<string, DevicesValues> device in devicesConnected)
            {
                string ip = device.Key;
                DevicesValues value = device.Value;
                if (value.handle == values.handle && value.deviceType == values.deviceType)
                {
                    return ip;
                }
            }
            return "-1";
        }

        /// <summary>
        /// Deletes the device's stored logs with BS_DeleteLog, passing 0 as the second argument.
        /// numOfDeletedLog receives the count but is not returned. The method gives false for an
        /// unknown IP, an SDK error or an exception.
        /// </summary>
        public bool ClearLog(string ip)
        {
            try
            {
                DevicesValues values = getHandle(ip);
                int handle = values.handle;

                if (handle == -1)
                {
                    return false;
                }

                int numOfDeletedLog = 0;
                int result = BSSDK.BS_DeleteLog(handle, 0, ref numOfDeletedLog);
                if (result != BSSDK.BS_SUCCESS)
                {
                    LogMessage("Error BS_DeleteLog, result: " + result);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                LogMessage("Error clear log, ip: " + ip, ex);
                return false;
            }
        }

        /// <summary>
        /// Deletes the logs first and then all users. If log deletion fails, the users are not
        /// touched and false is returned. If user deletion then fails, the logs are already gone
        /// and false is returned.
        /// </summary>
        public bool ClearAllData(string ip)
        {
            try
            {
                DevicesValues values = getHandle(ip);
                int handle = values.handle;

                if (handle == -1)
                {
                    return false;
                }

                int numOfDeletedLog = 0;
                int result = BSSDK.BS_DeleteLog(handle, 0, ref numOfDeletedLog);
                if (result != BSSDK.BS_SUCCESS)
                {
                    LogMessage("Error BS_DeleteLog, result: " + result);
                    return false;
                }

                result = BSSDK.BS_DeleteAllUser(handle);
                if (result != BSSDK.BS_SUCCESS)
                {
                    LogMessage("Error BS_DeleteAllUser, result: " + result);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                LogMessage("Error ClearAllData, ip:" + ip, ex);
                return false;
            }
        }

        /// <summary>
        /// Sends the device a time as whole seconds since 1970. For an offset outside -12..12 the
        /// server's local clock is sent as it is; otherwise local time is moved to the requested
        /// GMT offset. The result is cast to int before BS_SetTime receives it.
        /// </summary>
        public bool SetDeviceTime(string ip, int timeZoneGMT)
        {
            try
            {
                DevicesValues values = getHandle(ip);
                int handle = values.handle;

                if (handle == -1)
                {
                    return false;
                }

                int timestamp = (int)((DateTime.Now.Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerSecond);
                // Out-of-range offsets, such as the 99 that RequestStartProc passes, keep the
                // local-clock value computed on the line above.
                if (timeZoneGMT > 12 || timeZoneGMT < -12)
                {
                    timestamp = (int)((DateTime.Now.Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerSecond);
                }
                else
                {
                    // The shift is timeZoneGMT minus the whole hours of the local zone's base
                    // offset. Example: a base offset of +1, timeZoneGMT -6 and a local time of
                    // 10:00:00 give 10:00 + (-6 - 1) = 03:00:00. BaseUtcOffset leaves out daylight
                    // saving, and .Hours drops any minutes in the offset.
                    TimeZoneInfo localZone = TimeZoneInfo.Local;
                    TimeSpan baseUtcOffset = localZone.BaseUtcOffset;
                    DateTime fechaCentral = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
                    fechaCentral = fechaCentral.AddHours(timeZoneGMT - baseUtcOffset.Hours);

                    timestamp = (int)((fechaCentral.Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerSecond);
                }

                int result = BSSDK.BS_SetTime(handle, timestamp);
                if (result != BSSDK.BS_SUCCESS)
                {
                    LogMessage("Error BS_SetTime, result: " + result);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                LogMessage("Error SetDeviceTime, ip: " + ip, ex);
                return false;
            }
        }

        /// <summary>
        /// Writes one user with up to two fingers, building the header layout the device type
        /// needs. templates holds 768 bytes per finger in finger order, with each finger's two
        /// 384-byte scans back to back as StartEnroll returns them. Types 1, 2, 3, 7, 11 and 12 use
        /// BEUserHdr with BS_EnrollUserBEPlus, and type 0 uses BSUserHdrEx with BS_EnrollUserEx.
        /// The method gives false for an unknown IP, an SDK error or an exception.
        /// </summary>
        public bool PerformSetUserInfo(string ip, int enrollNumber, string name, int password, bool enabled, int privilege, uint RFIDCardnumber, int numberOfFingers, byte[] templates, int cardCustomID, int scheduleGroup)
        {
            try
            {
                DevicesValues values = getHandle(ip);
                int handle = values.handle;
                int deviceType = values.deviceType;

                if (handle == -1 || deviceType == -1)
                {
                    return false;
                }

                int result = -1;
                int checksum = 0;

                // Clamping to NUMBER_OF_SCANS keeps the loops below inside the two-entry checksum
                // array of BEUserHdr. A request for three fingers is sent as two.
                if (numberOfFingers > NUMBER_OF_SCANS)
                {
                    numberOfFingers = NUMBER_OF_SCANS;
                }

                // An empty template array becomes 768 zero bytes, one finger's block. A null array
                // throws on Length instead, and the outer catch turns that into false.
                if (templates.Length == 0)
                {
                    templates = new byte[TEMPLATE_SIZE * NUMBER_OF_SCANS];
                }

                switch (deviceType)
                {
                    case 1:
                    case 2:
                    case 3:
                    case 7:
                    case 11:
                    case 12:
                        var userHdr = new BSSDK.BEUserHdr();
                        userHdr.fingerChecksum = new ushort[2];
                        userHdr.isDuress = new byte[2];
                        userHdr.numOfFinger = (ushort)numberOfFingers;
                        // Each finger's checksum is the sum of the bytes in its 768-byte block,
                        // cut to 16 bits by the ushort cast. Example: a block of 768 bytes that
                        // are all 0xFF sums to 195840, which becomes 195840 - 131072 = 64768.
                        // Blocks past the end of templates add nothing, so a finger with no data
                        // gets checksum 0.
                        for (int i = 0; i < numberOfFingers; i++)
                        {
                            checksum = 0;
                            for (int j = i * TEMPLATE_SIZE * NUMBER_OF_SCANS; j < (i + 1) * TEMPLATE_SIZE * NUMBER_OF_SCANS && j < templates.Length; j++)
                                checksum += templates[j];
                            userHdr.fingerChecksum[i] = (ushort)checksum;
                        }

                        // The password's decimal text is copied into a zeroed 17-byte field. An
                        // int has at most 11 characters, so the copy fits and the remaining bytes
                        // stay zero. For digits and a minus sign, Encoding.Default gives the same
                        // bytes as the ASCII encoding used in the type 0 branch.
                        try
                        {
                            userHdr.password = new byte[17];
                            Byte[] passGood = System.Text.Encoding.Default.GetBytes(password.ToString());
                            System.Buffer.BlockCopy(passGood, 0, userHdr.password, 0, passGood.Length);
                        }
                        catch (Exception ex)
                        {
                            LogMessage("Error converting password!", ex);
                            userHdr.password = new byte[0];
                        }

                        userHdr.userID = (uint)enrollNumber;
                        LogMessage("Privilege: " + privilege);
                        // adminLevel receives privilege unchanged, and BuildAllUserInfoTable reads
                        // the values 0 and 1 back from it.
                        userHdr.adminLevel = (ushort)privilege;
                        // securityLevel and cardVersion are fixed here, with the same values the
                        // type 0 branch writes.
                        userHdr.securityLevel = 260;
                        userHdr.cardFlag = 1;
                        userHdr.isDuress = new byte[2];
                        userHdr.opMode = 0;
                        try
                        {
                            userHdr.cardID = RFIDCardnumber;
                        }
                        catch (Exception)
                        {
                            userHdr.cardID = 0;
                        }
                        userHdr.cardCustomID = 0;
                        // Convert.ToByte throws OverflowException for values outside 0..255. This
                        // branch then stores 1, while the type 0 branch stores 0.
                        try
                        {
                            userHdr.cardCustomID = Convert.ToByte(cardCustomID);
                        }
                        catch (Exception ex)
                        {
                            LogMessage("Error converting cardCustomID!", ex);
                            userHdr.cardCustomID = 1;
                        }

                        userHdr.cardVersion = 0x13;
                        userHdr.disabled = 0;
                        userHdr.dualMode = 0;
                        // The group number goes into the low byte on top of 0xFFFFFF00, so
                        // scheduleGroup 3 gives 0xFFFFFF03. SetUserGroup builds the same mask when
                        // it moves a user to another group.
                        userHdr.accessGroupMask = 0xFFFFFF00;
                        userHdr.accessGroupMask += (uint)scheduleGroup;
                        // The header is marshalled into unmanaged memory for the SDK call and
                        // freed right after it. templates is passed as the managed array.
                        IntPtr tmpUserHdr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BEUserHdr)));
                        Marshal.StructureToPtr(userHdr, tmpUserHdr, true);
                        result = BSSDK.BS_EnrollUserBEPlus(handle, tmpUserHdr, templates);
                        Marshal.FreeHGlobal(tmpUserHdr);
                        break;

                    case 0:
                        // The array fields are given the sizes this code uses before
                        // StructureToPtr runs: five checksums, a 33-byte name and department, and
                        // a 17-byte password.
                        var userHdrEx = new BSSDK.BSUserHdrEx();
                        userHdrEx.checksum = new UInt16[5];
                        userHdrEx.name = new byte[33];
                        userHdrEx.department = new byte[33];
                        userHdrEx.password = new byte[17];
                        userHdrEx.authLimitCount = 0;
                        userHdrEx.timedAntiPassback = 0;
                        userHdrEx.disabled = 0;
                        userHdrEx.numOfFinger = (ushort)numberOfFingers;
                        for (int i = 0; i < numberOfFingers; i++)
                        {
                            checksum = 0;
                            for (int j = i * TEMPLATE_SIZE * NUMBER_OF_SCANS; j < (i + 1) * TEMPLATE_SIZE * NUMBER_OF_SCANS && j < templates.Length; j++)
                                checksum += templates[j];
                            userHdrEx.checksum[i] = (ushort)checksum;
                        }

                        // The name is copied as ASCII into the 33-byte field, and characters
                        // outside ASCII become '?'. A name longer than 33 bytes, or a null name,
                        // makes the copy throw, and the outer catch returns false. A 33-character
                        // name fills the field with no trailing zero byte.
                        Byte[] nameGood = Encoding.ASCII.GetBytes(name);
                        System.Buffer.BlockCopy(nameGood, 0, userHdrEx.name, 0, nameGood.Length);

                        userHdrEx.password = new byte[17];
                        Byte[] passBytes = Encoding.ASCII.GetBytes(password.ToString());
                        System.Buffer.BlockCopy(passBytes, 0, userHdrEx.password, 0, passBytes.Length);


                        userHdrEx.ID = (uint)enrollNumber;
                        // privilege 0 maps to 0xF1 and 1 maps to 0xF0. Any other value leaves
                        // adminLevel at the struct's default.
                        if (privilege == 0)
                        {
                            userHdrEx.adminLevel = 0xF1;
                        }
                        else if (privilege == 1)
                        {
                            userHdrEx.adminLevel = 0xF0;
                        }

                        userHdrEx.securityLevel = 260;
                        userHdrEx.bypassCard = 0;
                        userHdrEx.duressMask = 0;
                        userHdrEx.authMode = 0;
                        try
                        {
                            userHdrEx.cardID = RFIDCardnumber;
                        }
                        catch (Exception)
                        {
                            userHdrEx.cardID = 0;
                        }
                        try
                        {
                            userHdrEx.customID = Convert.ToByte(cardCustomID);
                        }
                        catch (Exception)
                        {
                            userHdrEx.customID = 0;
                        }                        
                        userHdrEx.version = 0x13;

                        // In this branch, a failure while building the mask falls back to
                        // 0xFFFFFFFF.
                        try
                        {
                            userHdrEx.accessGroupMask = 0xFFFFFF00;
                            userHdrEx.accessGroupMask += (uint)scheduleGroup;
                        }
                        catch (Exception)
                        {
                            userHdrEx.accessGroupMask = 0xFFFFFFFF;
                        }

                        IntPtr tmpUserHdrEx = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BSUserHdrEx)));
                        Marshal.StructureToPtr(userHdrEx, tmpUserHdrEx, true);
                        result = BSSDK.BS_EnrollUserEx(handle, tmpUserHdrEx, templates);
                        Marshal.FreeHGlobal(tmpUserHdrEx);
                        break;

                    // Types 4, 5, 6 and 10 make no SDK call, so result keeps its initial -1 for
                    // the check below.
                    case 4:
                        break;

                    case 5:
                        break;

                    case 6:
                        break;

                    case 10:
                        break;
                }
                if (result != BSSDK.BS_SUCCESS)
                {
                    LogMessage("Error BS_EnrollUserBEPlus, result: " + result);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                LogMessage("Error PerformSetUserInfo, ip: " + ip, ex);
                return false;
            }
        }

        /// <summary>
        /// Reads every user from a device of type 1, 2, 3, 7, 11 or 12 into a user-information
        /// table, optionally with each user's templates. Other types, an unknown IP, or an SDK
        /// error before the loop give an empty table. An exception outside the per-user loop gives
        /// null. Fetching fingerprints costs one extra BS_GetUserBEPlus call per user.
        /// </summary>
        public DataTable BuildAllUserInfoTable(string ip, bool getFingerPrints)
        {
            try
            {
                DataTable userInformation = AccessUtils.AccessUtils.GenerateUserInformationTable();
                DataTable fingerPrints = new DataTable();
                DevicesValues values = getHandle(ip);
                int handle = values.handle;
                int deviceType = values.deviceType;

                if (handle == -1 || deviceType == -1)
                {
                    return userInformation;
                }

                var result = -1;
                switch (deviceType)
                {
                    case 1:
                    case 2:
                    case 3:
                    case 7:
                    case 11:
                    case 12:
                        int _numOfUser = 0;
                        int _numOfTemplate = 0;
                        // The user count sizes the unmanaged buffer. BS_GetAllUserInfoBEPlus then
                        // writes the headers and updates _numOfUser, which bounds the loop below.
                        result = BSSDK.BS_GetUserDBInfo(handle, ref _numOfUser, ref _numOfTemplate);
                        if (result != BSSDK.BS_SUCCESS)
                        {
                            LogMessage("Error BS_GetUserDBInfo, result: " + result);
                            return userInformation;
                        }
                        LogMessage("Error BS_GetUserDBInfo, numUser: " + result + ", numTemplate: " + _numOfTemplate);

                        var readed = new BSSDK.BEUserHdr[_numOfUser];
                        var tmpUserHdr = Marshal.AllocHGlobal(_numOfUser * Marshal.SizeOf(typeof(BSSDK.BEUserHdr)));
                        result = BSSDK.BS_GetAllUserInfoBEPlus(handle, tmpUserHdr, ref _numOfUser);
                        // BS_ERR_NOT_FOUND is accepted like success, so a device with no users
                        // gives an empty table instead of an early return.
                        if (!(result == BSSDK.BS_SUCCESS || result == BSSDK.BS_ERR_NOT_FOUND))
                        {
                            Marshal.FreeHGlobal(tmpUserHdr);
                            LogMessage("Error BS_GetAllUserInfoBEPlus, result: " + result);
                            return userInformation;
                        }

                        try
                        {
                            for (int i = 0; i < _numOfUser; i++)
                            {
                                // Headers sit back to back in the buffer: header i starts at i
                                // times the marshalled size of BEUserHdr.
                                readed[i] = (BSSDK.BEUserHdr)Marshal.PtrToStructure(new IntPtr(tmpUserHdr.ToInt64() + (i * Marshal.SizeOf(typeof(BSSDK.BEUserHdr)))), typeof(BSSDK.BEUserHdr));

                                if (getFingerPrints)
                                {
                                    // fingerPrints is reused for each user. Each row stores a
                                    // Copy(), so rows do not share one table. When getFingerPrints
                                    // is false, every row gets a copy of the empty table created
                                    // above. A user whose templates can't be read gets no fingers.
                                    fingerPrints = GetUserTemplates(handle, deviceType, readed[i].userID, readed[i].numOfFinger) ?? AccessUtils.AccessUtils.GenerateFingerTable();
                                }

                                int admin = 0;
                                // adminLevel holds the privilege as PerformSetUserInfo writes it
                                // for this header: 0 or 1. Any other value gives 0.
                                if (readed[i].adminLevel == 0)
                                {
                                    admin = 0;
                                }
                                else if (readed[i].adminLevel == 1)
                                {
                                    admin = 1;
                                }

                                // cardCustomID defaults to 1. That is the same fallback
                                // PerformSetUserInfo writes when the value does not fit in a byte.
                                int cardCustomID = 1;
                                try
                                {
                                    cardCustomID = System.Convert.ToInt32(readed[i].cardCustomID);
                                }
                                catch { cardCustomID = 1; }


                                // The password bytes are decoded as UTF-8 and the zero padding is
                                // removed. A password written as "1234" in the 17-byte field reads
                                // back as "1234".
                                string pass = System.Text.Encoding.UTF8.GetString(readed[i].password);
                                pass = pass.Replace("\0", string.Empty);

                                // The enable column is the inverse of disabled, so disabled 0
                                // gives true. Each row receives its own copy of fingerPrints.
                                userInformation.Rows.Add(new object[] {  
                                                         readed[i].userID,
                                                         "",        // name
                                                         pass,      // password
                                                         admin,     // privilege
                                                         !Convert.ToBoolean(readed[i].disabled),  // enable
                                                         readed[i].cardID.ToString(),              // cardnumber
                                                         fingerPrints.Copy(),
                                                         true,
                                                         cardCustomID,
                                                         new DataTable()
                                            });
                            }
                        }
                        catch (Exception ex)
                        {
                            LogMessage("BuildAllUserInfoTable error: " + ex.Message, ex);
                        }
                        Marshal.FreeHGlobal(tmpUserHdr);
                        break;

                    case 0:
                        break;

                    case 4:
                        break;

                    case 5:
                        break;

                    case 6:
                        break;

                    case 10:
                        break;
                }
                return userInformation;
            }
            catch (Exception ex)
            {
                LogMessage("Error BuildAllUserInfoTable, ip: " + ip, ex);
                return null;
            }
        }

        /// <summary>
        /// Reads one user's templates with BS_GetUserBEPlus and returns one finger-table row per
        /// finger: index, empty text, block length 768 and a 768-byte array. The buffer size comes
        /// from numberOfFingers, the count in the header the caller already read. It returns null
        /// when the SDK call fails, and an empty finger table for types that have no branch.
        /// </summary>
        private DataTable GetUserTemplates(int handle, int deviceType, uint ID, ushort numberOfFingers)
        {
            var result = -1;
            DataTable fingerPrints = AccessUtils.AccessUtils.GenerateFingerTable();

            var templates = new Byte[TEMPLATE_SIZE * NUMBER_OF_SCANS * numberOfFingers];
            var templatesSingle = new Byte[TEMPLATE_SIZE * NUMBER_OF_SCANS];

            switch (deviceType)
            {
                case 1:
                case 2:
                case 3:
                case 7:
                case 11:
                case 12:
                    var beUserHdrTemp = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BEUserHdr)));
                    result = BSSDK.BS_GetUserBEPlus(handle, ID, beUserHdrTemp, templates);
                    if (result != BSSDK.BS_SUCCESS)
                    {
                        Marshal.FreeHGlobal(beUserHdrTemp);
                        LogMessage("Error BS_GetUserBEPlus, result: " + result);
                        return null;
                    }

                    for (int finger = 0; finger < numberOfFingers; finger++)
                    {
                        Buffer.BlockCopy(templates, finger * TEMPLATE_SIZE * NUMBER_OF_SCANS, templatesSingle, 0, TEMPLATE_SIZE * NUMBER_OF_SCANS);
                        // templatesSingle is reused for every finger, so each row stores a Clone.
                        // Without the clone, all rows would share one array holding the last
                        // finger's bytes.
                        fingerPrints.Rows.Add(new Object[] { finger, string.Empty, TEMPLATE_SIZE * NUMBER_OF_SCANS, templatesSingle.Clone() });
                    }

                    Marshal.FreeHGlobal(beUserHdrTemp);
                    break;

                case 0:
                    break;

                case 4:
                    break;

                case 5:
                    break;

                case 6:
                    break;

                case 10:
                    break;
            }
            return fingerPrints;
        }

        /// <summary>
        /// Reads one user by ID into a one-row user table that includes the user's templates. An
        /// unknown IP, an SDK failure or an unhandled device type gives an empty table. There is no
        /// try block here, so exceptions reach the caller.
        /// </summary>
        public DataTable ReadUser(string ip, uint ID)
        {
            DataTable userInformation = AccessUtils.AccessUtils.GenerateUserInformationTable();
            DataTable fingerPrints = AccessUtils.AccessUtils.GenerateFingerTable();

            DevicesValues values = getHandle(ip);
            int handle = values.handle;
            int deviceType = values.deviceType;

            if (handle == -1 || deviceType == -1)
            {
                return userInformation;
            }

            switch (deviceType)
            {
                case 1:
                case 2:
                case 3:
                case 7:
                case 11:
                case 12:
                    // The template buffer holds 3840 bytes, which is five 768-byte finger blocks.
                    // The header's numOfFinger, read after the call, decides how many blocks
                    // become rows.
                    var templates = new Byte[TEMPLATE_SIZE * 10];
                    var templatesSingle = new Byte[TEMPLATE_SIZE * NUMBER_OF_SCANS];
                    var beUserHdrTemp = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BEUserHdr)));
                    var result = BSSDK.BS_GetUserBEPlus(handle, ID, beUserHdrTemp, templates);
                    if (result != BSSDK.BS_SUCCESS)
                    {
                        Marshal.FreeHGlobal(beUserHdrTemp);
                        LogMessage("Error BS_GetUserBEPlus, result: " + result);
                        return userInformation;
                    }

                    // The header is marshalled into a managed struct before the unmanaged block is
                    // freed, so the fields below read from that copy.
                    var readed = (BSSDK.BEUserHdr)Marshal.PtrToStructure(beUserHdrTemp, typeof(BSSDK.BEUserHdr));
                    Marshal.FreeHGlobal(beUserHdrTemp);

                    for (int j = 0; j < readed.numOfFinger; j++)
                    {
                        Buffer.BlockCopy(templates, j * TEMPLATE_SIZE * NUMBER_OF_SCANS, templatesSingle, 0, TEMPLATE_SIZE * NUMBER_OF_SCANS);
                        fingerPrints.Rows.Add(new Object[] { j, string.Empty, TEMPLATE_SIZE * NUMBER_OF_SCANS, templatesSingle.Clone() });
                    }

                    int cardCustomID = 1;
                    try
                    {
                        cardCustomID = System.Convert.ToInt32(readed.cardCustomID);
                    }
                    catch { cardCustomID = 1; }


                    // The privilege column holds the raw adminLevel here, with no 0/1 mapping.
                    // The password column is left empty. This row has one more trailing DataTable
                    // than the rows built in BuildAllUserInfoTable.
                    userInformation.Rows.Add(new object[] {  
                                         readed.userID,
                                         "",        // name
                                         "",      // password
                                         (int)readed.adminLevel,     // privilege
                                         true,  // enable
                                         readed.cardID.ToString(),              // cardnumber
                                         fingerPrints.Copy(),
                                         true,
                                         cardCustomID,
                                         new DataTable(),
                                         new DataTable()
                                    });

                    break;

                case 0:
                    break;

                case 4:
                    break;

                case 5:
                    break;

                case 6:
                    break;

                case 10:
                    break;
            }
            return userInformation;
        }

        /// <summary>
        /// Returns the firmware text that ReadSystemInfo reads for the device, without its zero
        /// padding, or an empty string where ReadSystemInfo gives one.
        /// </summary>
        public string FirmwareVersion(string ip)
        {
            try
            {
                string sl = ReadSystemInfo(ip);
                // ReadSystemInfo gives ID;MAC;firmware, so the text after the last ';' is the
                // firmware field. An empty string has no ';', LastIndexOf gives -1, and
                // Substring(0) returns the empty string.
                return sl.Substring(sl.LastIndexOf(';') + 1).Replace("\0", string.Empty);
            }
            catch (Exception ex)
            {
                LogMessage("Error FirmwareVersion, ip: " + ip, ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads the device's whole stored log into one unmanaged buffer. It returns a general-log
        /// table with one row per record that passes the filter below. An unknown IP or an SDK
        /// error returns the table as it stands; an exception gives null.
        /// </summary>
        public DataTable GetGeneralLogData(string ip)
        {
            try
            {
                int eventLogSize = 0;
                int numRead = 0;
                int oldEventLogIdx = 0;
                DataTable table = AccessUtils.AccessUtils.GenerateGeneralLogTable();

                DevicesValues values = getHandle(ip);
                int handle = values.handle;

                if (handle == -1)
                {
                    return table;
                }

                var _result = BSSDK.BS_GetLogCount(handle, ref eventLogSize);
                if (_result != BSSDK.BS_SUCCESS)
                {
                    LogMessage("Error BS_GetLogCount, result: " + _result);
                    return table;
                }

                // The buffer is sized from BS_GetLogCount, one BSLogRecord per stored record.
                // Every slot is read with the BSLogRecord layout, whatever the device type.
                long size = eventLogSize * Marshal.SizeOf(typeof(BSSDK.BSLogRecord));
                var tmpLogRecord = Marshal.AllocHGlobal((int)size);

                // A read that returns exactly fetchLimit records means more may follow. The limit
                // is 32768 for device type 0 and 8192 for the others.
                uint fetchLimit = 0;
                if (values.deviceType == 0)
                    fetchLimit = 32768;
                else
                    fetchLimit = 8192;

                // The first read uses BS_ReadLog and later reads use BS_ReadNextLog, each writing
                // just after the records already read. Example with fetchLimit 8192 and 20000
                // records: reads of 8192, 8192 and 3616 land at slots 0, 8192 and 16384. The short
                // third read ends the loop with oldEventLogIdx at 20000.
                do
                {
                    IntPtr tmpLogIndex = new IntPtr(tmpLogRecord.ToInt64() + (oldEventLogIdx * Marshal.SizeOf(typeof(BSSDK.BSLogRecord))));

                    if (oldEventLogIdx == 0)
                    {
                        _result = BSSDK.BS_ReadLog(handle, 0, 0, ref numRead, tmpLogIndex);
                    }
                    else
                    {
                        _result = BSSDK.BS_ReadNextLog(handle, 0, 0, ref numRead, tmpLogIndex);
                    }

                    if (_result != BSSDK.BS_SUCCESS)
                    {
                        LogMessage("Error BS_ReadLog or BS_ReadNextLog: " + _result);
                        Marshal.FreeHGlobal(tmpLogRecord);
                        return table;
                    }

                    oldEventLogIdx = oldEventLogIdx + numRead;

                } while (numRead == fetchLimit);

                for (int i = 0; i < oldEventLogIdx; ++i)
                {
                    BSSDK.BSLogRecord record = (BSSDK.BSLogRecord)Marshal.PtrToStructure(new IntPtr(tmpLogRecord.ToInt64() + (i * Marshal.SizeOf(typeof(BSSDK.BSLogRecord)))), typeof(BSSDK.BSLogRecord));
                    // A record is kept only when userID is from 1 to 0x7FFFFFFE, eventTime is not
                    // -1, and the event type is in the same set LogProc forwards.
                    if (record.userID > 0 && record.userID < 0x7FFFFFFF)
                    {
                        DateTime logtime = new DateTime(1970, 1, 1).AddSeconds(record.eventTime);
                        if (record.eventTime != -1 && (Convert.ToInt32(record.eventType) == 55 || Convert.ToInt32(record.eventType) == 39 ||
                                                        Convert.ToInt32(record.eventType) == 109 || Convert.ToInt32(record.eventType) == 99 ||
                                                        Convert.ToInt32(record.eventType) == 110 || Convert.ToInt32(record.eventType) == 98 ||
                                                        Convert.ToInt32(record.eventType) == 120))
                        {
                            // Row columns in order: the user ID as text, three zeros, the log
                            // time, "-1" and the tnaEvent value.
                            table.Rows.Add(new object[] {
                                record.userID.ToString(),
                                0,
                                0,
                                0,
                                logtime,
                                "-1",
                                Convert.ToInt32(record.tnaEvent)
                            });
                        }
                    }
                }

                Marshal.FreeHGlobal(tmpLogRecord);
                return table;
            }
            catch (Exception ex)
            {
                LogMessage("Error GetGeneralLogData, ip: " + ip, ex);
                return null;
            }
        }

        /// <summary>
        /// Opens the device's door with BS_DoorControl and starts a timer that closes it again
        /// after delay seconds. A delay of 0 or less returns true without calling the SDK. An
        /// unknown IP, an SDK error or an exception gives false.
        /// </summary>
        public bool UnlockDoor(string ip, int delay, int doorNumber)
        {
            DevicesValues values = getHandle(ip);
            int handle = values.handle;
            if (handle == -1)
            {
                return false;
            }
            else
            {
                if(delay > 0)
                {
                    // The timer interval is in milliseconds, so a delay of 5 gives 5000. The timer
                    // starts only after the unlock call succeeds, so a failed unlock schedules no
                    // relock.
                    System.Timers.Timer delayTime = new System.Timers.Timer(delay * 1000);
                    // Each timer relocks the door of its own handle.
                    delayTime.Elapsed += (sender, e) => delayTime_Elapsed(sender, e, handle);
                    try
                    {
                        int _res = BSSDK.BS_DoorControl(handle, 2, true);
                        if (_res != BSSDK.BS_SUCCESS)
                        {
                            LogMessage("Error BS_RelayControlEx or BS_ReadNextLog: " + _res);
                            return false;
                        }
                        delayTime.Start();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        LogMessage("Error UnlockDoor, ip: " + ip, ex);
                        return false;
                    }
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// System.Timers.Timer repeats by default, so the timer is stopped first and the relock
        /// runs once. The relock uses the handle captured when UnlockDoor ran, not a fresh lookup
        /// by IP. A failed relock is only logged.
        /// </summary>
        private void delayTime_Elapsed(object sender, ElapsedEventArgs e, int handleTimer)
        {
            System.Timers.Timer delayTime = (System.Timers.Timer)sender;
            delayTime.Stop();
            int _res = BSSDK.BS_DoorControl(handleTimer, 2, false);
            if(_res != BSSDK.BS_SUCCESS)
            {
                LogMessage("Error BS_RelayControlEx or BS_ReadNextLog: " + _res);
            }
        }

        /// <summary>
        /// Replaces schedule timeZoneNumber on the device with the day blocks in weekTimeZone. It
        /// then creates an access group with the same number that holds only that schedule.
        /// weekTimeZone maps each DayOfWeek to a DayScheduleBlockCollection, and days not present
        /// keep empty time codes. The method returns true once BS_AddTimeScheduleEx succeeds,
        /// whatever SetGroupTZ returns.
        /// </summary>
        public bool SetTZInfo(string ip, int timeZoneNumber, Hashtable weekTimeZone, uint serialNumber)
        {
            try
            {
                DevicesValues values = getHandle(ip);
                int handle = values.handle;

                if (handle == -1)
                {
                    return false;
                }

                // The old schedule is deleted before the new one is added. The result of the
                // delete is not checked, so a schedule that does not exist yet does not stop the
                // update.
                int result = BSSDK.BS_DeleteTimeScheduleEx(handle, timeZoneNumber);

                BSSDK.BSTimeScheduleEx timeSchedules = new BSSDK.BSTimeScheduleEx();
                timeSchedules.name = new byte[32];
                timeSchedules.holiday = new int[2];
                // Nine time codes of five elements each are allocated. DayOfWeek values 0 (Sunday)
                // to 6 (Saturday) index the first seven.
                timeSchedules.timeCode = new BSSDK.BSTimeCodeEx[9];
                for (int i = 0; i < 9; i++)
                {
                    timeSchedules.timeCode[i].codeElement = new BSSDK.BSTimeCodeElemEx[5];
                }
                timeSchedules.reserved = new int[2];
                timeSchedules.scheduleID = timeZoneNumber;
                // "AccessTZ_" plus the number is at most 20 bytes, so it fits the 32-byte name
                // field.
                var nameGood = System.Text.Encoding.Default.GetBytes(ACCESS_TZ_NAME + "_" + timeZoneNumber.ToString());
                System.Buffer.BlockCopy(nameGood, 0, timeSchedules.name, 0, nameGood.Length);

                DayScheduleBlock dayScheduleBlock = new DayScheduleBlock();
                int dayCode = -1;
                foreach (DayOfWeek dayOfWeek in weekTimeZone.Keys)
                {
                    dayCode = (int)dayOfWeek;

                    DayScheduleBlockCollection daySchedules = (DayScheduleBlockCollection)weekTimeZone[dayOfWeek];

                    // More than five blocks on one day throws, and the catch turns that into false
                    // before anything is added.
                    if (daySchedules.Count > 5)
                    {
                        throw new Exception();
                    }

                    for (int timeCodeIndex = 0; timeCodeIndex < daySchedules.Count; timeCodeIndex++)
                    {
                        dayScheduleBlock = daySchedules[timeCodeIndex];
                        // Times are minutes after midnight, so 08:30 to 17:45 becomes 510 to 1065.
                        // Only the hour and minute are used.
                        timeSchedules.timeCode[dayCode].codeElement[timeCodeIndex].startTime = (ushort)((dayScheduleBlock.StartHour.Hour * 60) + dayScheduleBlock.StartHour.Minute);
                        timeSchedules.timeCode[dayCode].codeElement[timeCodeIndex].endTime = (ushort)((dayScheduleBlock.StopHour.Hour * 60) + dayScheduleBlock.StopHour.Minute);
                    }

                }

                IntPtr tmpTimeSchedule = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BSTimeScheduleEx)));
                Marshal.StructureToPtr(timeSchedules, tmpTimeSchedule, true);
                result = BSSDK.BS_AddTimeScheduleEx(handle, tmpTimeSchedule);
                Marshal.FreeHGlobal(tmpTimeSchedule);

                if (result != BSSDK.BS_SUCCESS)
                {
                    LogMessage("Error BS_AddTimeScheduleEx: " + result);
                    return false;
                }

                // The schedule number also serves as the access group ID, so group N holds
                // schedule N.
                ArrayList idTZ = new ArrayList();
                idTZ.Add(timeZoneNumber);
                SetGroupTZ(ip, timeZoneNumber, idTZ, serialNumber);
                return true;
            }
            catch (Exception ex)
            {
                LogMessage("Error SetTZInfo, ip: " + ip, ex);
                return false;
            }
        }

        /// <summary>
        /// Replaces access group groupId with a group for one reader that holds up to 32 schedule
        /// IDs. It gives false for an unknown IP, an SDK error or an exception. That includes more
        /// than 32 IDs, and entries in timeZoneIds that do not unbox to int.
        /// </summary>
        public bool SetGroupTZ(string ip, int groupId, ArrayList timeZoneIds, uint serialNumber)
        {
            try
            {
                DevicesValues values = getHandle(ip);
                int handle = values.handle;

                if (handle == -1)
                {
                    return false;
                }

                // The group is deleted first, as in SetTZInfo, and the result of the delete is not
                // checked.
                int result = BSSDK.BS_DeleteAccessGroupEx(handle, groupId);

                if(timeZoneIds.Count > 32)
                {
                    throw new Exception();
                }

                BSSDK.BSAccessGroupEx accessGroup = new BSSDK.BSAccessGroupEx();
                accessGroup.name = new byte[32];
                accessGroup.readerID = new uint[32];
                accessGroup.scheduleID = new int[32];
                accessGroup.reserved = new int[2];

                accessGroup.groupID = groupId;
                // The name is written as UTF-16, two bytes per character. "AccessGroup_" takes 24
                // of the 32 bytes, so groupId can have at most four characters. The ID 12345 would
                // need 34 bytes, which makes the copy throw and the method return false.
                var nameGroupGood = System.Text.Encoding.Unicode.GetBytes(ACCESS_GROUP_NAME + "_" + groupId);
                System.Buffer.BlockCopy(nameGroupGood, 0, accessGroup.name, 0, nameGroupGood.Length);
                accessGroup.numOfReader = 1;
                if(values.serialNumber != 0)
                {
                    accessGroup.readerID[0] = values.serialNumber;
                }
                else
                {
                    //if serial number not come from connection, get manual serial number
                    accessGroup.readerID[0] = serialNumber;
                }
                
                for (int i = 0; i < timeZoneIds.Count; i++)
                {
                    accessGroup.scheduleID[i] = (int)timeZoneIds[i];
                }

                IntPtr tmpAccessGroup = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BSAccessGroupEx)));
                Marshal.StructureToPtr(accessGroup, tmpAccessGroup, true);
                result = BSSDK.BS_AddAccessGroupEx(handle, tmpAccessGroup);                
                Marshal.FreeHGlobal(tmpAccessGroup);

                if (result != BSSDK.BS_SUCCESS)
                {
                    LogMessage("Error BS_AddAccessGroupEx: " + result);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                LogMessage("Error SetGroupTZ, ip: " + ip, ex);
                return false;
            }
        }

        /// <summary>
        /// Moves an existing user to another access group. It reads the header and templates,
        /// changes accessGroupMask, and enrolls the user again with the same templates. Types other
        /// than 1, 2, 3, 7, 11 and 12 return true without contacting the device.
        /// </summary>
        public bool SetUserGroup(string ip, int enrollNumber, String idGroup, int group)
        {
            try
            {
                DevicesValues values = getHandle(ip);
                int handle = values.handle;
                int deviceType = values.deviceType;

                if (handle == -1 || deviceType == -1)
                {
                    return false;
                }

                switch (deviceType)
                {
                    case 1:
                    case 2:
                    case 3:
                    case 7:
                    case 11:
                    case 12:
                        // The 3840-byte buffer filled by the read is the same one passed to the
                        // enroll call below.
                        var templates = new Byte[TEMPLATE_SIZE * 10];
                        var beUserHdrTemp = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BEUserHdr)));

                        int result = BSSDK.BS_GetUserBEPlus(handle, (uint)enrollNumber, beUserHdrTemp, templates);
                        if (result != BSSDK.BS_SUCCESS)
                        {
                            Marshal.FreeHGlobal(beUserHdrTemp);
                            LogMessage("Error BS_GetUserBEPlus: " + result);
                            return false;
                        }

                        var readed = (BSSDK.BEUserHdr)Marshal.PtrToStructure(beUserHdrTemp, typeof(BSSDK.BEUserHdr));

                        // Only the low byte of the mask depends on the group: group 2 gives
                        // 0xFFFFFF02, the same form PerformSetUserInfo writes.
                        readed.accessGroupMask = 0xFFFFFF00;
                        readed.accessGroupMask += (uint)group;

                        Marshal.FreeHGlobal(beUserHdrTemp);

                        var beUserHdrTemp2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BEUserHdr)));
                        Marshal.StructureToPtr(readed, beUserHdrTemp2, true);

                        result = BSSDK.BS_EnrollUserBEPlus(handle, beUserHdrTemp2, templates);
                        Marshal.FreeHGlobal(beUserHdrTemp2);

                        if (result != BSSDK.BS_SUCCESS)
                        {
                            LogMessage("Error BS_EnrollUserBEPlus: " + result);
                            return false;
                        }
                        break;

                    case 0:
                        break;

                    case 4:
                        break;

                    case 5:
                        break;

                    case 6:
                        break;

                    case 10:
                        break;
                }

                return true;
            }
            catch (Exception ex)
            {
                LogMessage("Error SetGroupTZ, ip: " + ip, ex);
                return false;
            }
        }

        /// <summary>
        /// Reads a card through BS_ReadCardIDEx and returns the card serial number and facility
        /// code as "CSN;facility", for example "123456;0". An unknown IP, an SDK error or an
        /// exception gives "-1".
        /// </summary>
        public string ReadCard(string ip)
        {
            try
            {
                DevicesValues values = getHandle(ip);
                int handle = values.handle;

                if (handle == -1)
                {
                    return "-1";
                }

                uint iCSN = 0;
                int facilityCode = 0;
                int result = BSSDK.BS_ReadCardIDEx(handle, ref iCSN, ref facilityCode);
                if (result != BSSDK.BS_SUCCESS)
                {
                    LogMessage("Error BS_EnrollUserBEPlus: " + result);
                    return "-1";
                }

                return iCSN + ";" + facilityCode;
            }
            catch (Exception ex)
            {
                LogMessage("Error SetGroupTZ, ip: " + ip, ex);
                return "-1";
            }
        }

        /// <summary>
        /// Deletes the user with BS_DeleteUser. There is no try block here, so a negative
        /// enrollment number makes Convert.ToUInt32 throw OverflowException to the caller instead
        /// of returning false.
        /// </summary>
        public bool DeleteEnrollData(string ip, int dwEnrollnumber, int dwBackupNumber)
        {
            DevicesValues values = getHandle(ip);
            int handle = values.handle;
            if (handle == -1)
            {
                return false;
            }
            else
            {
                int result = BSSDK.BS_DeleteUser(handle, Convert.ToUInt32(dwEnrollnumber));
                if (result != BSSDK.BS_SUCCESS)
                {
                    LogMessage("Error BS_EnrollUserBEPlus: " + result);
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Takes NUMBER_OF_SCANS scans of one finger and returns them back to back as one 768-byte
        /// block. Scan 0 fills bytes 0 to 383 and scan 1 fills bytes 384 to 767, the per-finger
        /// block PerformSetUserInfo expects. An unknown IP, a failed scan or an exception gives
        /// null.
        /// </summary>
        public byte[] StartEnroll(string ip, int userId, int fingerID)
        {
            try
            {
                DevicesValues values = getHandle(ip);
                int handle = values.handle;

                if (handle == -1)
                {
                    return null;
                }

                byte[] templateData = new byte[TEMPLATE_SIZE];
                byte[] templateAll = new byte[TEMPLATE_SIZE * NUMBER_OF_SCANS];

                int tmpResult = 0;
                for (int scan = 0; scan < NUMBER_OF_SCANS; scan++)
                {
                    // templateData is reused for each scan. Copying it into templateAll before the
                    // next scan keeps the first scan from being overwritten.
                    tmpResult = BSSDK.BS_ScanTemplate(handle, templateData);
                    if (tmpResult != BSSDK.BS_SUCCESS)
                    {
                        LogMessage("Suprema BioEntry, read fingerprint error, result: " + tmpResult);
                        return null;
                    }

                    Buffer.BlockCopy(templateData, 0, templateAll, scan * TEMPLATE_SIZE, TEMPLATE_SIZE);
                }
                return templateAll;
            }
            catch (Exception ex)
            {
                LogMessage("Error StartEnroll, ip: " + ip, ex);
                return null;
            }
        }

        /// <summary>
        /// Resets the device through BS_Reset. An unknown IP, an SDK error or an exception gives
        /// false.
        /// </summary>
        public bool Restart(string ip)
        {
            try
            {
                DevicesValues values = getHandle(ip);
                int handle = values.handle;

                if (handle == -1)
                {
                    return false;
                }

                int result = BSSDK.BS_Reset(handle);

                if (result != BSSDK.BS_SUCCESS)
                {
                    LogMessage("Suprema BS_Reset result: " + result);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                LogMessage("Error StartEnroll, ip: " + ip, ex);
                return false;
            }
        }
        
        /// <summary>
        /// Reads the device's system information and returns "ID;MAC;firmware". The device type
        /// picks the struct and the config ID passed to BS_ReadConfig, and each family caches its
        /// result in its own m_SysInfo field. An unknown IP, an SDK error or a type with no branch
        /// gives an empty string. There is no catch in this method.
        /// </summary>
        public string ReadSystemInfo(string ip)
        {
            DevicesValues values = getHandle(ip);
            int handle = values.handle;
            int deviceType = values.deviceType;

            if (handle == -1)
            {
                return "";
            }

            int size = 0;

            switch (deviceType)
            {
                case 1:
                case 11:
                case 3:
                case 7:
                case 12:
                    // Each family reads into unmanaged memory sized for its struct, converts it,
                    // and frees the memory on both the failure and the success path.
                    IntPtr pConfigData = Marshal.AllocHGlobal(Marshal.SizeOf(m_SysInfoBEPlus));
                    int _res = BSSDK.BS_ReadConfig(handle, 81, ref size, pConfigData);
                    if (_res != BSSDK.BS_SUCCESS)
                    {
                        LogMessage("Suprema BS_ReadConfig result: " + _res);
                        Marshal.FreeHGlobal(pConfigData);
                        return "";
                    }
                    else
                    {
                        m_SysInfoBEPlus = (BSSDK.BESysInfoData)Marshal.PtrToStructure(pConfigData, typeof(BSSDK.BESysInfoData));
                        Marshal.FreeHGlobal(pConfigData);
                        /****************************************************************************/
                        /* Get Device information                                                   */
                        /****************************************************************************/
                        string sl = "";
                        sl += m_SysInfoBEPlus.ID.ToString() + ";";
                        int i;
                        // Five bytes are written with a trailing ':', and the loop leaves i at 5.
                        // The sixth byte then closes the field with ';', giving six two-digit
                        // uppercase hex pairs.
                        for (i = 0; i < 5; i++)
                            sl += m_SysInfoBEPlus.macAddr[i].ToString("X2") + ":";
                        sl += m_SysInfoBEPlus.macAddr[i].ToString("X2") + ";";
                        // The firmware bytes are decoded whole, zero padding included;
                        // FirmwareVersion removes the zeros.
                        sl += System.Text.Encoding.ASCII.GetString(m_SysInfoBEPlus.firmwareVer);
                        return sl;
                    }

                case 2:
                    pConfigData = Marshal.AllocHGlobal(Marshal.SizeOf(m_SysInfoBLN));
                    size = Marshal.SizeOf(m_SysInfoBLN);
                    _res = BSSDK.BS_ReadConfig(handle, 113, ref size, pConfigData);
                    if (_res != BSSDK.BS_SUCCESS)
                    {
                        LogMessage("Suprema BS_ReadConfig result: " + _res);
                        Marshal.FreeHGlobal(pConfigData);
                        return "";
                    }
                    else
                    {
                        m_SysInfoBLN = (BSSDK.BESysInfoDataBLN)Marshal.PtrToStructure(pConfigData, typeof(BSSDK.BESysInfoDataBLN));
                        Marshal.FreeHGlobal(pConfigData);
                        /****************************************************************************/
                        /* Get Device information                                                   */
                        /****************************************************************************/
                        string sl = "";
                        sl += String.Format("{0}", m_SysInfoBLN.ID) + ";";
                        int i;
                        for (i = 0; i < 5; i++)
                            sl += m_SysInfoBLN.macAddr[i].ToString("X2") + ":";
                        sl += m_SysInfoBLN.macAddr[i].ToString("X2") + ";";
                        sl += System.Text.Encoding.ASCII.GetString(m_SysInfoBLN.firmwareVer);
                        return sl;
                    }

                case 0:
                case 4:
                case 5:
                case 6:
                case 10:
                    pConfigData = Marshal.AllocHGlobal(Marshal.SizeOf(m_SysInfoBST));
                    _res = BSSDK.BS_ReadConfig(handle, 65, ref size, pConfigData);
                    if (_res != BSSDK.BS_SUCCESS)
                    {
                        LogMessage("Suprema BS_ReadConfig result: " + _res);
                        Marshal.FreeHGlobal(pConfigData);
                        return "";
                    }
                    else
                    {
                        m_SysInfoBST = (BSSDK.BSSysInfoConfig)Marshal.PtrToStructure(pConfigData, typeof(BSSDK.BSSysInfoConfig));
                        Marshal.FreeHGlobal(pConfigData);
                        /****************************************************************************/
                        /* Get Device information                                                   */
                        /****************************************************************************/
                        string sl = "";
                        sl += String.Format("{0}", m_SysInfoBST.ID) + ";";
                        // In this family the MAC is decoded as ASCII text rather than formatted
                        // from raw bytes. Neither the MAC nor the firmware has its zero padding
                        // removed here.
                        sl += System.Text.Encoding.ASCII.GetString(m_SysInfoBST.macAddr) + ";";
                        sl += System.Text.Encoding.ASCII.GetString(m_SysInfoBST.firmwareVer);
                        return sl;
                    }
            }
            return "";
        }

        /// <summary>
        /// Reads the device's network settings and returns them as one ';'-joined string: DHCP,
        /// server mode, time sync, IP, gateway, subnet mask, server IP and port. Types 0, 4, 5, 6
        /// and 10 also add the server port. The struct is cached in the family's m_Config field,
        /// which SetConfigurations uses as its base. An unknown IP, an SDK error or an unhandled
        /// type gives an empty string.
        /// </summary>
        public string ReadConfig(string ip)
        {
            DevicesValues values = getHandle(ip);
            int handle = values.handle;
            int deviceType = values.deviceType;

            if (handle == -1)
            {
                return "";
            }

            int size = 0;

            switch (deviceType)
            {
                case 1:
                case 11:
                case 3:
                case 7:
                case 12:
                    IntPtr pConfigData = Marshal.AllocHGlobal(Marshal.SizeOf(m_ConfigBEPlus));
                    int _res = BSSDK.BS_ReadConfig(handle, 80, ref size, pConfigData);
                    if (_res != BSSDK.BS_SUCCESS)
                    {
                        LogMessage("Suprema BS_ReadConfig result: " + _res);
                        Marshal.FreeHGlobal(pConfigData);
                        return "";
                    }
                    else
                    {
                        m_ConfigBEPlus = (BSSDK.BEConfigData)Marshal.PtrToStructure(pConfigData, typeof(BSSDK.BEConfigData));
                        Marshal.FreeHGlobal(pConfigData);
                        /****************************************************************************/
                        /* IP Card information                                                   */
                        /****************************************************************************/
                        string sl = "";
                        // These flags are bool, as SetConfigurations assigns them, and print as
                        // True or False.
                        sl += m_ConfigBEPlus.useDHCP.ToString() + ";";
                        sl += m_ConfigBEPlus.useServer.ToString() + ";";
                        sl += m_ConfigBEPlus.synchTime.ToString() + ";";

                        // In these families, addresses are unsigned integers and print as decimal
                        // numbers. They are in the same numeric form that SetConfigurations writes
                        // from IPAddress.Address.
                        sl += m_ConfigBEPlus.ipAddr.ToString() + ";";
                        sl += m_ConfigBEPlus.gateway.ToString() + ";";
                        sl += m_ConfigBEPlus.subnetMask.ToString() + ";";

                        sl += m_ConfigBEPlus.serverIpAddr.ToString() + ";";
                        sl += m_ConfigBEPlus.port.ToString();
                        return sl;
                    }

                case 2:
                    pConfigData = Marshal.AllocHGlobal(Marshal.SizeOf(m_ConfigBLN));
                    size = Marshal.SizeOf(m_ConfigBLN);
                    _res = BSSDK.BS_ReadConfig(handle, 112, ref size, pConfigData);
                    if (_res != BSSDK.BS_SUCCESS)
                    {
                        LogMessage("Suprema BS_ReadConfig result: " + _res);
                        Marshal.FreeHGlobal(pConfigData);
                        return "";
                    }
                    else
                    {
                        m_ConfigBLN = (BSSDK.BEConfigDataBLN)Marshal.PtrToStructure(pConfigData, typeof(BSSDK.BEConfigDataBLN));
                        Marshal.FreeHGlobal(pConfigData);
                        /****************************************************************************/
                        /* IP Card information                                                   */
                        /****************************************************************************/
                        string sl = "";
                        sl += m_ConfigBLN.useDHCP.ToString() + ";";
                        sl += m_ConfigBLN.useServer.ToString() + ";";
                        sl += m_ConfigBLN.synchTime.ToString() + ";";

                        sl += m_ConfigBLN.ipAddr.ToString() + ";";
                        sl += m_ConfigBLN.gateway.ToString() + ";";
                        sl += m_ConfigBLN.subnetMask.ToString() + ";";

                        sl += m_ConfigBLN.serverIpAddr.ToString() + ";";
                        sl += m_ConfigBLN.port.ToString();
                        return sl;
                    }

                case 0:
                case 4:
                case 5:
                case 6:
                case 10:
                    pConfigData = Marshal.AllocHGlobal(Marshal.SizeOf(m_ConfigBST));
                    _res = BSSDK.BS_ReadConfig(handle, 16, ref size, pConfigData);
                    if (_res != BSSDK.BS_SUCCESS)
                    {
                        LogMessage("Suprema BS_ReadConfig result: " + _res);
                        Marshal.FreeHGlobal(pConfigData);
                        return "";
                    }
                    else
                    {
                        m_ConfigBST = (BSSDK.BSIPConfig)Marshal.PtrToStructure(pConfigData, typeof(BSSDK.BSIPConfig));
                        Marshal.FreeHGlobal(pConfigData);
                        /****************************************************************************/
                        /* IP Card information                                                   */
                        /****************************************************************************/
                        string sl = "";
                        sl += m_ConfigBST.useDHCP.ToString() + ";";
                        sl += m_ConfigBST.useServer.ToString() + ";";
                        sl += m_ConfigBST.syncTimeWithServer.ToString() + ";";

                        // This family stores addresses as zero-padded ASCII, so the padding is
                        // removed before the fields are joined.
                        sl += System.Text.Encoding.ASCII.GetString(m_ConfigBST.ipAddr).Replace("\0", string.Empty) + ";";
                        sl += System.Text.Encoding.ASCII.GetString(m_ConfigBST.gateway).Replace("\0", string.Empty) + ";";
                        sl += System.Text.Encoding.ASCII.GetString(m_ConfigBST.subnetMask).Replace("\0", string.Empty) + ";";

                        sl += System.Text.Encoding.ASCII.GetString(m_ConfigBST.serverIP).Replace("\0", string.Empty) + ";";
                        sl += m_ConfigBST.port.ToString() + ";";
                        sl += m_ConfigBST.serverPort.ToString();
                        return sl;
                    }
            }
            return "";
        }

        /// <summary>
        /// Writes network settings to the device. For each family it changes the listed fields of
        /// that family's cached struct and writes the whole struct back with BS_WriteConfig. Every
        /// field not set here comes from the last ReadConfig for any device of that family, or
        /// holds default values if none ran. Calling ReadConfig for the same device first keeps
        /// those fields as the device had them.
        /// </summary>
        public bool SetConfigurations(string ip, bool dhcp, bool useServer, bool syncTime, string ipAddress, string gateway, string subnetMask, string serverIP, string port)
        {
            try
            {
                DevicesValues values = getHandle(ip);
                int handle = values.handle;
                int deviceType = values.deviceType;

                if (handle == -1)
                {
                    return false;
                }

                int size = 0;

                switch (deviceType)
                {
                    case 1:
                    case 11:
                    case 3:
                    case 7:
                    case 12:
                        m_ConfigBEPlus.useDHCP = dhcp;
                        m_ConfigBEPlus.useServer = useServer;
                        m_ConfigBEPlus.synchTime = syncTime;

                        // IPAddress.Parse throws FormatException on bad text, and Address throws
                        // for an IPv6 address. Both reach the catch and give false. The long
                        // Address value is cast to uint, the numeric form ReadConfig prints.
                        System.Net.IPAddress tmpIp = System.Net.IPAddress.Parse(ipAddress);
                        m_ConfigBEPlus.ipAddr = (uint)tmpIp.Address;

                        tmpIp = System.Net.IPAddress.Parse(gateway);
                        m_ConfigBEPlus.gateway = (uint)tmpIp.Address;

                        tmpIp = System.Net.IPAddress.Parse(subnetMask);
                        m_ConfigBEPlus.subnetMask = (uint)tmpIp.Address;

                        tmpIp = System.Net.IPAddress.Parse(serverIP);
                        m_ConfigBEPlus.serverIpAddr = (uint)tmpIp.Address;

                        // int.Parse throws on text that is not a number, which ends in the same
                        // catch.
                        m_ConfigBEPlus.port = int.Parse(port);

                        size = Marshal.SizeOf(m_ConfigBEPlus);
                        IntPtr pConfigData = Marshal.AllocHGlobal(size);
                        Marshal.StructureToPtr(m_ConfigBEPlus, pConfigData, true);
                        int result = BSSDK.BS_WriteConfig(handle, 80, size, pConfigData);
                        Marshal.FreeHGlobal(pConfigData);
                        if (result != BSSDK.BS_SUCCESS)
                        {
                            LogMessage("Cannot write the configuration");
                            return false;
                        }
                        break;

                    case 2:
                        m_ConfigBLN.useDHCP = dhcp;
                        m_ConfigBLN.useServer = useServer;
                        m_ConfigBLN.synchTime = syncTime;

                        tmpIp = System.Net.IPAddress.Parse(ipAddress);
                        m_ConfigBLN.ipAddr = (uint)tmpIp.Address;

                        tmpIp = System.Net.IPAddress.Parse(gateway);
                        m_ConfigBLN.gateway = (uint)tmpIp.Address;

                        tmpIp = System.Net.IPAddress.Parse(subnetMask);
                        m_ConfigBLN.subnetMask = (uint)tmpIp.Address;

                        tmpIp = System.Net.IPAddress.Parse(serverIP);
                        m_ConfigBLN.serverIpAddr = (uint)tmpIp.Address;

                        m_ConfigBLN.port = int.Parse(port);

                        size = Marshal.SizeOf(m_ConfigBLN);
                        pConfigData = Marshal.AllocHGlobal(size);
                        Marshal.StructureToPtr(m_ConfigBLN, pConfigData, true);

                        result = BSSDK.BS_WriteConfig(handle, 112, size, pConfigData);
                        Marshal.FreeHGlobal(pConfigData);
                        if (result != BSSDK.BS_SUCCESS)
                        {
                            LogMessage("Cannot write the configuration");
                            return false;
                        }
                        break;

                    case 0:
                    case 4:
                    case 5:
                    case 6:
                    case 10:
                        m_ConfigBST.useDHCP = dhcp;
                        m_ConfigBST.useServer = useServer;
                        m_ConfigBST.syncTimeWithServer = syncTime;

                        // On this device family, addresses are stored as ASCII text in byte
                        // arrays, so each field is cleared and the string copied in.
                        byte[] tmp = Encoding.ASCII.GetBytes(ipAddress);
                        // Clearing first removes bytes left over from a longer earlier value. Text
                        // longer than the field makes BlockCopy throw, and the method returns
                        // false.
                        Array.Clear(m_ConfigBST.ipAddr);
                        System.Buffer.BlockCopy(tmp, 0, m_ConfigBST.ipAddr, 0, tmp.Length);

                        tmp = Encoding.ASCII.GetBytes(gateway);
                        Array.Clear(m_ConfigBST.gateway);
                        System.Buffer.BlockCopy(tmp, 0, m_ConfigBST.gateway, 0, tmp.Length);

                        tmp = Encoding.ASCII.GetBytes(subnetMask);
                        Array.Clear(m_ConfigBST.subnetMask);
                        System.Buffer.BlockCopy(tmp, 0, m_ConfigBST.subnetMask, 0, tmp.Length);

                        tmp = Encoding.ASCII.GetBytes(serverIP);
                        Array.Clear(m_ConfigBST.serverIP);
                        System.Buffer.BlockCopy(tmp, 0, m_ConfigBST.serverIP, 0, tmp.Length);

                        // The one port string fills only one field: serverPort when useServer is
                        // true, and the device port otherwise. The other port keeps its cached
                        // value.
                        if (useServer)
                        {
                            m_ConfigBST.serverPort = uint.Parse(port);
                        }
                        else
                        {
                            m_ConfigBST.port = uint.Parse(port);
                        }

                        // The struct is marshalled to unmanaged memory, written to the device, and
                        // freed before the result is checked.
                        size = Marshal.SizeOf(m_ConfigBST);
                        pConfigData = Marshal.AllocHGlobal(size);
                        Marshal.StructureToPtr(m_ConfigBST, pConfigData, true);
                        result = BSSDK.BS_WriteConfig(handle, 16, size, pConfigData);
                        Marshal.FreeHGlobal(pConfigData);
                        if (result != BSSDK.BS_SUCCESS)
                        {
                            LogMessage("Cannot write the configuration");
                            return false;
                        }
                        break;
                }
                return true;
            }
            catch (Exception ex)
            {
                LogMessage("Error SetDeviceTime, ip: " + ip, ex);
                return false;
            }
        }
    }
}
