/*
 * Declares the command-line switches that CommandLine.Parser fills in Main. Build, Power, Toggle
 * and Query each sit in their own SetName, so the parser refuses to combine them. The device
 * selectors and the verbosity flags can go with any of these. When parsing fails, Main calls
 * GetUsage to print help and errors.
 */
using CommandLine;
using CommandLine.Text;
using System;
using System.Collections.Generic;
using System.Linq;

namespace InControlCMD2
{
    public class Options
    {
        [Option('b', "build", Required = false, SetName = "BuildSet", HelpText = "Build a list of devices from InControl. Once this command has been run devices can be referenced by name in InControlCMD by using the -n option. If you rename or add new devices in InControl this command will need to be run again. Can only be run on its own.")]
        public bool Build { get; set; }

        /// <summary>
        /// With Separator ',', an argument such as "-g a,b" gives two list entries.
        /// </summary>
        [Option('g', "guid", Required = false, Separator = ',', HelpText = "Select Device(s) by Device GUID. Multiple devices can be separated by commas.")]
        public IList<string> GuidList_Args { get; set; }

        [Option('n', "name", Required = false, Separator = ',', HelpText = "Select Device(s) by Device Name. Multiple devices can be separated by commas.")]
        public IList<string> DeviceList_Args { get; set; }

        /// <summary>
        /// The default of -1 means no level was given, because Main acts only on values of 0 or
        /// more. No upper limit is checked here.
        /// </summary>
        [Option('p', "power", Required = false, Default = -1, SetName = "PowerSet", HelpText = "Set Power Level - 0 if Off, 100 is On, Can be used to set the level for Dimmable Devices.")]
        public int Power { get; set; }

        [Option('t', "toggle", Required = false, SetName = "ToggleSet", HelpText = "Toggle the power level from off to on or vice versa.")]
        public bool Toggle { get; set; }

        /// <summary>
        /// Without -v, Main exits with the first device's level as the exit code, so later devices
        /// are never queried.
        /// </summary>
        [Option('q', "query", SetName = "QuerySet", HelpText = "Query the power level of a device. Exit and return level as ERRORLEVEL if Verbose is not set. Useful for batch files.")]
        public bool Query { get; set; }
        
        [Option('v', "verbose", HelpText = "Show verbose output for the current command." )]
        public bool Verbose { get; set; }

        [Option('s', "superverbose", HelpText = "Show super verbose output for the current command.")]
        public bool SuperVerbose { get; set; }

        public string GetUsage(ParserResult<Options> result)
        {
            // The handler adds the parse errors to the help text. The e => e lambda passes
            // examples through unchanged.
            var usage = CommandLine.Text.HelpText.AutoBuild(result, (CommandLine.Text.HelpText current) => CommandLine.Text.HelpText.DefaultParsingErrorsHandler(result, current), e => e);
            Console.Write(usage);
            // The pause is skipped when input is redirected, so scripted runs don't block.
            if (!Console.IsInputRedirected)
            {
                Console.WriteLine("Press any key to exit..");
                Console.ReadKey();
            }
            return usage;
        }
    }
}
