using AMS.Profile;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;

using System.IO;

namespace InControlCMD2
{
    /// <summary>
    /// Command-line client for an InControl server. Every request is a plain HTTP GET whose query
    /// string carries the password, and superlogger prints the same URL with the password masked.
    /// </summary>
    class Program
    {
        //Define variables that we will use in the program
        public static string applicationDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        /// <summary>
        /// Name-to-GUID pairs loaded from settings.xml at startup; getGuid searches only this list.
        /// </summary>
        public static List<Devices> devicelist = new List<Devices>();
        /// <summary>
        /// Resolved against the executable's folder, so the current working directory does not
        /// matter.
        /// </summary>
        static Xml settings = new Xml(applicationDirectory + "\\settings.xml");
        static Options options = new Options();

        static void Main(string[] args)
        {
            String address = settings.GetValue("InControlServer", "address", "");
            String port = settings.GetValue("InControlServer", "port", "1178");
            String password = settings.GetValue("InControlServer", "password", "");

            //Read devices Name / GUID from settings.xml
            String[] entries = settings.GetEntryNames("Devices");
            // Loaded before parsing so -n names can be resolved by every command below.
            foreach (String entry in entries)
            {
                String value = settings.GetValue("Devices", entry).ToString();
                devicelist.Add(new Devices { DeviceGuid = value, DeviceName = entry });
            }

            var ops = new CommandLine.Parser();
            // The factory hands back the static options instance, so logger and superlogger see
            // the parsed flags.
            var result = ops.ParseArguments(() => options, args);
            if (result.Tag == CommandLine.ParserResultType.Parsed)
            {
                // buildDevices rewrites settings.xml but does not reload devicelist.
                if (options.Build)
                {
                    buildDevices();
                }

                // Power defaults to -1, so this block runs only when -p was given.
                if (options.Power >= 0)
                {
                    //if the power value is set as a parameter and a Device Name option is set
                    if ((options.DeviceList_Args != null) && (options.DeviceList_Args.Count > 0))
                    {
                        foreach (var a in options.DeviceList_Args)
                        {
                            logger(String.Format("Setting {1} to power level {0}..", options.Power, a));

                            String device = getGuid(a);

                            // For an unknown name, getGuid has already set exit code 1 and returns
                            // an empty GUID, and the device is skipped.
                            if (device != "")
                            {
                                setPowerLevel(device, options.Power);
                            }
                        }
                    }
                    //if the power value is set as a parameter and a Device Guid option is set
                    if ((options.GuidList_Args != null) && (options.GuidList_Args.Count > 0))
                    {
                        foreach (var b in options.GuidList_Args)
                        {
                            logger(String.Format("Setting {1} to power level {0}..", options.Power, b));

                            // GUIDs are sent as given; pushDevice reports a failed request through
                            // the exit code.
                            setPowerLevel(b, options.Power);
                        }
                    }
                }

                //Query setting works in 2 different ways
                // 1, query the z-wave network for a users list of devices then and query the Power Level..
                // 2, query the Power Level of the device
                if (options.Query)
                {
                    //if the query option is set and a Device Name option is set
                    if (options.DeviceList_Args != null && options.DeviceList_Args.Count > 0)
                    {
                        foreach (var a in options.DeviceList_Args)
                        {
                            logger(String.Format("Querying power level for {0}..", a));
                            String device = getGuid(a);

                            int devicelevel = getDeviceLevel(device);

                            logger(String.Format("Power level for {0} is {1}..", a, devicelevel));

                            // Without -v the process exits on the first device and uses its level
                            // as the exit code, so later names and any -g GUIDs are never queried.
                            // An unmatched device exits with -1.
                            if (!options.Verbose)
                            {
                                Environment.Exit(devicelevel);
                            }
                        }
                    }
                    //if the query option is set and a Guid option is set
                    if (options.GuidList_Args != null && options.GuidList_Args.Count > 0)
                    {
                        foreach (var b in options.GuidList_Args)
                        {
                            logger(String.Format("Querying power level for {0}..", b));
                            int devicelevel = getDeviceLevel(b);
                            logger(String.Format("Power level for {0} is {1}..", b, devicelevel));

                            if (!options.Verbose)
                            {
                                // Same early exit: without -v only the first GUID is reported.
                                Environment.Exit(devicelevel);
                            }
                        }
                    }
                }

                //Toggle operation for devices. 
                // 1, query the current Power level
                // 2, infer from the level the desired action
                // 3, push the operation to the Device using the Device Name
                if (options.Toggle)
                {
                    //if the toggle option is set and a Device Name option is set
                    if ((options.DeviceList_Args != null) && (options.DeviceList_Args.Count > 0))
                    {
                        // Each name is resolved twice, once to read the level and once to push. A
                        // level of -1 (device not in the server list) matches neither branch, so
                        // nothing is sent. Turning on sends level 99.
                        foreach (var a in options.DeviceList_Args)
                        {
                            logger(String.Format("Get power level for {0}..", a));

                            //Get the devices Power level
                            int devicelevel = getDeviceLevel(getGuid(a));

                            //Device level '0' is off, reverse the Power Level and Push
                            if (devicelevel > 0)
                            {
                                logger(String.Format("Toggle Power level for {0} to Off..", a));
                                pushDevice(getGuid(a), 0);
                            }
                            else if (devicelevel == 0)
                            {
                                logger(String.Format("Toggle Power level for {0} to On..", a));
                                pushDevice(getGuid(a), 99);
                            }
                        }
                    }

                    //if the toggle option is set and a Guid option is set
                    if ((options.GuidList_Args != null) && (options.GuidList_Args.Count > 0))
                    {
                        // As with names, a GUID that gives -1 matches neither branch and the
                        // device is left untouched.
                        foreach (var b in options.GuidList_Args)
                        {
                            if (options.Verbose)
                            {
                                logger(String.Format("Get power level for {0}..", b));
                            }

                            //Get the devices Power level
                            int devicelevel = getDeviceLevel(b);

                            //Device level '0' is off, reverse the Power Level
                            if (devicelevel > 0)
                            {
                                logger(String.Format("Toggle Power level for {0} to Off..", b));
                                pushDevice(b, 0);
                            }
                            else if (devicelevel == 0)
                            {
                                logger(String.Format("Toggle Power level for {0} to On..", b));
                                pushDevice(b, 99);
                            }
                        }
                    }
                }
            }
            else
            {
                // This message shows only with -v, but GetUsage always prints the help.
                logger("An error occurred processing parameters.");
                options.GetUsage(result);
            }
        }

        #region Functions:
        /// <summary>
        /// Toggle a device. Query's the Device power level and then applies the opposite level.
        /// </summary>
        /// <param name="guid"></param>
        public static void toggleDevice(String guid)
        {
            // Compares the raw guid with deviceId, so braces are not stripped here. A match sends
            // 0 when the level is above 0, otherwise 100.
            WebClient wc = new WebClient();
            //Get the devices Power level
            Random random = new Random();
            // rnd (0 to 999) only varies the request URL between calls.
            int rnd = random.Next(0, 1000);

            // The logged URL replaces the password with *****; the real request below carries it
            // in the query string.
            superlogger("http://" + settings.GetValue("InControlServer", "address") + ":" + settings.GetValue("InControlServer", "port") + "/zwave/devices?&password=*****&rnd=" + rnd );

            var json = wc.DownloadString(new Uri("http://" + settings.GetValue("InControlServer", "address") + ":" + settings.GetValue("InControlServer", "port") + "/zwave/devices?password=" + settings.GetValue("InControlServer", "password") + "&rnd=" + rnd ));

            List<DeviceJSON> jsonlist = JsonConvert.DeserializeObject<List<DeviceJSON>>(json);

            foreach (DeviceJSON device in jsonlist)
            {
                if (device.deviceId == guid)
                {
                    //Device level '0' is off, reverse the Power Level
                    if (device.level > 0)
                    {
                        pushDevice(guid, 0);
                    }
                    else
                    {
                        pushDevice(guid, 100);
                    }
                }
            }
        }

        /// <summary>
        /// Query a devices Power Level
        /// </summary>
        /// <param name="deviceid">Device id to query</param>
        /// <returns>-1 if the device is not in the server's list.</returns>
        public static int getDeviceLevel(String deviceid)
        {
            WebClient wc = new WebClient();
            //Get the devices Power level
            Random random = new Random();
            int rnd = random.Next(0, 1000);

            superlogger("http://" + settings.GetValue("InControlServer", "address") + ":" + settings.GetValue("InControlServer", "port") + "/zwave/devices?&password=*****&rnd=" + rnd );

            // Network and JSON errors are not caught here or in Main, so they end the process with
            // an unhandled exception.
            var json = wc.DownloadString(new Uri("http://" + settings.GetValue("InControlServer", "address") + ":" + settings.GetValue("InControlServer", "port") + "/zwave/devices?password=" + settings.GetValue("InControlServer", "password") + "&rnd=" + rnd));

            List<DeviceJSON> jsonlist = JsonConvert.DeserializeObject<List<DeviceJSON>>(json);

            // Stays -1 when no deviceId matches. Callers use -1 as not found, and the Query option
            // passes it on as the exit code.
            int level = -1;
            
            foreach (DeviceJSON device in jsonlist)
            {
                // Braces are stripped from the argument, so "{abc}" and "abc" both match. If
                // several devices match, the last one wins.
                if (device.deviceId == deviceid.Replace("{", "").Replace("}", ""))
                {
                    level = device.level;
                }
            }
            
            return level;
        }

        /// <summary>
        /// Set the device power level
        /// </summary>
        /// <param name="deviceid">Guid of the device</param>
        /// <param name="powerlevel">power level 0 -100</param>
        /// <returns></returns>
        public static bool pushDevice(String deviceid, int powerlevel)
        {
            logger("Setting " + deviceid + " to " + powerlevel);

            try {
                WebClient wc = new WebClient();
                Random random = new Random();
                int rnd = random.Next(0, 1000);

                // Level 0 sends powered=false; any other value is sent as given with powered=true.
                if (powerlevel == 0)
                {
                    superlogger("http://" + settings.GetValue("InControlServer", "address") + ":" + settings.GetValue("InControlServer", "port") + "/zwave/setDeviceState?nodeId=" + deviceid + "&powered=false&level=" + powerlevel + "&password=*****&rnd=" + rnd);
                    wc.DownloadString(new Uri("http://" + settings.GetValue("InControlServer", "address") + ":" + settings.GetValue("InControlServer", "port") + "/zwave/setDeviceState?nodeId=" + deviceid + "&powered=false&level=" + powerlevel + "&password=" + settings.GetValue("InControlServer", "password") + "&rnd=" + rnd));

                    // Called directly with null event args; it only logs.
                    wc_PushDeviceCompleted(wc, null);
                }
                else
                {
                    superlogger("http://" + settings.GetValue("InControlServer", "address") + ":" + settings.GetValue("InControlServer", "port") + "/zwave/setDeviceState?nodeId=" + deviceid + "&powered=true&level=" + powerlevel + "&password=*****&rnd=" + rnd);
                    wc.DownloadString(new Uri("http://" + settings.GetValue("InControlServer", "address") + ":" + settings.GetValue("InControlServer", "port") + "/zwave/setDeviceState?nodeId=" + deviceid + "&powered=true&level=" + powerlevel + "&password=" + settings.GetValue("InControlServer", "password") + "&rnd=" + rnd));

                    wc_PushDeviceCompleted(wc, null);
                }
                return true;
            }
            catch (Exception ex)
            {
                // A failure sets exit code 1 and returns false, but the process continues with the
                // remaining devices.
                logger(ex.Message);
                Environment.ExitCode = 1;
                return false;
            }
        }

        static void wc_PushDeviceCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            logger("Command passed to InControl");
        }

        public static bool setPowerLevel(String guid, int powerlevel)
        {
            return pushDevice(guid, powerlevel);
        }
        
        /// <summary>
        /// Get a devices GUID from its name via the settings file
        /// </summary>
        /// <param name="name"></param>
        /// <returns>with be returned an empty string if the Guid is not found.</returns>
        public static String getGuid(String name)
        {
            try
            {
                // Case-insensitive match through ToLower. First throws when nothing matches, which
                // lands in the catch below.
                var device = devicelist.First(x => x.DeviceName.ToLower() == name.ToLower());
                return device.DeviceGuid;
            }
            catch (Exception e)
            {
                logger("ERROR: Finding Device with name '" + name + "' not found!");
                logger("");
                logger(e.Message);
                Environment.ExitCode = 1;
                // An empty string means not found. The error text shows only with -v, but exit
                // code 1 is set either way.
                return "";
            }
        }
        
        /// <summary>
        /// Use the InControl API to get the devices list, construct a file with Name / GUID
        /// </summary>
        public static void buildDevices()
        {
            //Read devices from InControlServer
            WebClient wc = new WebClient();
            Random random = new Random();
            int rnd = random.Next(0, 1000);

            superlogger("http://" + settings.GetValue("InControlServer", "address") + ":" + settings.GetValue("InControlServer", "port") + "/zwave/devices?&password=*****&rnd=" + rnd );

            var json = wc.DownloadString(new Uri("http://" + settings.GetValue("InControlServer", "address") + ":" + settings.GetValue("InControlServer", "port") + "/zwave/devices?password=" + settings.GetValue("InControlServer", "password") + "&rnd=" + rnd ));

            List<DeviceJSON> jsonlist = JsonConvert.DeserializeObject<List<DeviceJSON>>(json);

            //Remove current entries
            String[] entries = settings.GetEntryNames("Devices");
            foreach (String entry in entries)
            {
                settings.RemoveEntry("Devices", entry);
            }

            foreach (DeviceJSON key in jsonlist)
            {
                // Braces are stripped from names before they become setting keys, and two devices
                // with the same name share one key.
                key.deviceName = key.deviceName.Replace("{", "").Replace("}", "");
                settings.SetValue("Devices", key.deviceName, key.deviceId);
                logger("Found: '" + key.deviceName + "' - " + key.deviceId);
            }
        }
        #endregion

        /// <summary>
        /// All normal and error messages go through here and stay silent unless -v is given.
        /// </summary>
        public static void logger(String message)
        {
            if (options.Verbose)
            {
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// Only request URLs go through here, shown with -s. -s does not turn on logger output.
        /// </summary>
        public static void superlogger(String message)
        {
            if (options.SuperVerbose)
            {
                Console.WriteLine(message);
            }
        }
    }
}
