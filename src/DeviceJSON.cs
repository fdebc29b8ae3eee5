/*
 * Holds one device record from the InControl server's device-list JSON, filled by Newtonsoft.Json
 * through property names. Program reads deviceId and level to query or toggle devices, and
 * buildDevices writes deviceName and deviceId into settings.xml. The object-typed properties
 * accept whatever JSON value arrives, including null.
 */
using System;
using System.Collections.Generic;

namespace InControlCMD2
{
    public class DeviceJSON
    {
        public bool auto_status { get; set; }
        public bool autoToggleOff { get; set; }
        public int autoToggleSeconds { get; set; }
        public bool condensed_stats { get; set; }
        /// <summary>
        /// getDeviceLevel compares this with the caller's id after stripping braces from that id,
        /// so the value must match without braces.
        /// </summary>
        public string deviceId { get; set; }
        public string deviceName { get; set; }
        public int deviceType { get; set; }
        public int displayOrder { get; set; }
        public object enabled { get; set; }
        public bool hide_status { get; set; }
        public bool is_light { get; set; }
        public DateTime lastLevelUpdate { get; set; }
        /// <summary>
        /// getDeviceLevel returns this, and the toggle logic in Main treats any value above 0 as
        /// on.
        /// </summary>
        public int level { get; set; }
        public List<object> levelPresets { get; set; }
        public string name { get; set; }
        public object newLevel { get; set; }
        public object newPowerState { get; set; }
        public object newPowerTimerSeconds { get; set; }
        public object nextEventPowerLevel { get; set; }
        public object nextEventPowerOn { get; set; }
        public object nextEventTime { get; set; }
        public int nodeId { get; set; }
        public bool powered { get; set; }
        public string providerDeviceId { get; set; }
        public object roomId { get; set; }
        public object scheduleId { get; set; }
        public object scheduleName { get; set; }
        public bool visible { get; set; }
    }
}
