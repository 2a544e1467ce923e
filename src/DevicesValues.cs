namespace SupremaServer
{
    /// <summary>
    /// What SupremaServer keeps for a connected terminal: its handle, its device type and its
    /// serial number, which is the terminal's deviceID.
    /// </summary>
    public class DevicesValues
    {
        public int handle;
        public int deviceType;
        public uint serialNumber;

        public DevicesValues(int handle, int deviceType, uint serialNumber)
        {
            this.handle = handle;
            this.deviceType = deviceType;
            this.serialNumber = serialNumber;
        }
    }
}
