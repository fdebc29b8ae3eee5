/*
 * Name-to-GUID pair from settings.xml that getGuid searches by name.
 */
namespace InControlCMD2
{
    public class Devices
    {
        public string DeviceName;
        public string DeviceGuid;
    }
}
