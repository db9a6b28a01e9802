/*
 * Stand-in for the maker's licence server, which LicenseKey asks whether a key is valid. This
 * one refuses every key: no key, setting or date makes one valid. Refused counts the answers.
 */
using System.Threading;

namespace SOLNOTEC.License.Server
{
    public static class LicenseServer
    {
        static int refused;

        public static int Refused
        {
            get { return Volatile.Read(ref refused); }
        }

        public static bool check(string assembly, string id, string bundle, string key)
        {
            Interlocked.Increment(ref refused);
            return false;
        }
    }
}
