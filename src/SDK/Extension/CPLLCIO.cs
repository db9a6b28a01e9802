/*
 * Shared helpers between a driver and its host: whether the driver runs under a debugger, the
 * defaults that the fill-ins file gives configuration items, and the errors an apply reports.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Extension
{
    public static class CPLLCIO
    {
        public static bool isTesting()
        {
            return Debugger.IsAttached;
        }

        /// <summary>
        /// An entry of /&lt;assembly&gt;.json whose key is an item's Id becomes that item's default.
        /// </summary>
        public static void fillIn(List<ConfigurationItem> items)
        {
            FillIns fills = new FillIns(typeof(CPLLCIO).Assembly);
            foreach (ConfigurationItem item in items)
            {
                string value = fills.getParameter(item.Id, null);
                if (value == null) continue;
                long number;
                item.DefaultValue = item.Type == "number" && long.TryParse(value, out number) ? new DriverEntityValue(number) : new DriverEntityValue(value);
            }
        }

        public static void invalidIPAddress(Dictionary<string, string> eDict, CPLLCSDKDefinition nd)
        {
            invalid(eDict, nd, "Host", "Invalid IP address");
        }

        public static void invalidUsernamePassword(Dictionary<string, string> eDict, CPLLCSDKDefinition nd)
        {
            invalid(eDict, nd, "Password", "Invalid username/password");
        }

        public static void invalidToken(Dictionary<string, string> eDict, CPLLCSDKDefinition nd)
        {
            invalid(eDict, nd, "Token", "Invalid token");
        }

        public static void invalidURL(Dictionary<string, string> eDict, CPLLCSDKDefinition nd)
        {
            invalid(eDict, nd, "URL", "Invalid URL");
        }

        static void invalid(Dictionary<string, string> eDict, CPLLCSDKDefinition nd, string key, string error)
        {
            nd?.onConsole?.Invoke(key + ": " + error);
            eDict[key] = error;
        }
    }
}
