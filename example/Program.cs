/*
 * Does the host's part for the driver: dotnet run --project example -- HOST PORT PASSWORD
 * creates the Extension, applies a Link configuration, then takes one host action a line from
 * standard input and prints the states, events and configuration errors that come back.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.RainBird;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Printed after the Link apply and again for any non-empty line whose action is unknown or
        /// has the wrong word count, such as "on" without a slot.
        /// </summary>
        const string Help = "runtime SLOT MINUTES | on SLOT | off SLOT | standby on|off | apply STEP KEY VALUE | debug on|off | show | quit";

        public static int Main(string[] args)
        {
            // Host, port and password are all required, so the program exits with code 2 before it
            // creates any driver.
            if (args.Length < 3)
            {
                Console.WriteLine("usage: HOST PORT PASSWORD");
                return 2;
            }
            // Kept in a variable so that the debug action can later switch its InitLogger's
            // DebugEnabled.
            DriverImplementationResources resources = new DriverImplementationResources();
            Extension driver = new Extension(new DriverControllerCreationArgs(), resources);
            // A state whose value is absent prints as "(none)".
            driver.StateChanged += (name, value) => Console.WriteLine("state " + name + " = " + (value.HasValue ? value.Value.ToString() : "(none)"));
            driver.EventRaised += (name, value) => Console.WriteLine("event " + name + " " + value);
            // The port must be a whole number: number throws on anything else, which ends the
            // program before the input loop starts.
            apply(driver, DataDrivenConfigurationController.ApplyConfigurationAction.Link, "basic", new Dictionary<string, DriverEntityValue?> { ["Host"] = args[0], ["Port"] = number(args[1]), ["Password"] = args[2] });
            Console.WriteLine(Help);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Empty entries are dropped, so "  on   3 " gives ["on", "3"], and a blank line
                // gives no words, an empty action and no output.
                string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string action = words.Length > 0 ? words[0] : string.Empty;
                if (action == "quit") break;
                // Starts true so that only a false result from InvokeCommand prints the message;
                // apply, debug, show and help leave it true.
                bool done = true;
                // The slot is joined into the command name: "runtime 2 15" invokes
                // "switch2.runtime" with 15, while "standby on" sends true and any other word
                // sends false.
                if (action == "runtime" && words.Length == 3) done = driver.InvokeCommand("switch" + words[1] + ".runtime", number(words[2]));
                else if (action == "on" && words.Length == 2) done = driver.InvokeCommand("switch" + words[1] + ".irrigate", null);
                else if (action == "off" && words.Length == 2) done = driver.InvokeCommand("switch" + words[1] + ".off", null);
                else if (action == "standby" && words.Length == 2) done = driver.InvokeCommand("standby", words[1] == "on");
                else if (action == "apply" && words.Length == 4) apply(driver, DataDrivenConfigurationController.ApplyConfigurationAction.Update, words[1], new Dictionary<string, DriverEntityValue?> { [words[2]] = value(words[3]) });
                else if (action == "debug" && words.Length == 2) resources.InitLogger.DebugEnabled = words[1] == "on";
                else if (action == "show") show(driver);
                else if (action != string.Empty) Console.WriteLine(Help);
                if (!done) Console.WriteLine("the driver has no such command");
            }
            // Reached on quit or at the end of input, when ReadLine returns null.
            driver.Dispose();
            Console.WriteLine("driver disposed");
            return 0;
        }

        static void apply(Extension driver, DataDrivenConfigurationController.ApplyConfigurationAction action, string step, Dictionary<string, DriverEntityValue?> values)
        {
            // The result is null when the apply found no errors, which is the only case where "no
            // errors" is printed.
            ConfigurationItemErrors errors = driver.ConfigurationController.ApplyConfigurationItemValues(action, step, values);
            Console.WriteLine(action + " " + step + (errors == null ? ": no errors" : string.Empty));
            // A null result iterates an empty collection instead of throwing.
            foreach (KeyValuePair<string, string> error in errors ?? new ConfigurationItemErrors()) Console.WriteLine("error " + error.Key + ": " + error.Value);
        }

        static void show(Extension driver)
        {
            foreach (KeyValuePair<string, DriverEntityValue> state in driver.States) Console.WriteLine("  " + state.Key + " = " + state.Value);
        }

        static DriverEntityValue number(string text)
        {
            // Throws on text that is not a whole number; the long converts implicitly to a
            // DriverEntityValue.
            return long.Parse(text);
        }

        static DriverEntityValue value(string text)
        {
            long parsed;
            // Whole numbers go to the driver as numbers and anything else as text, so "apply basic
            // Port 80" sends 80 and "Host abc" sends "abc".
            return long.TryParse(text, out parsed) ? parsed : text;
        }
    }
}
