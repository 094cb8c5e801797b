/*
 * Maps the running system's reported major, minor and build numbers to a Windows release name, and
 * Main prints that name to the console.
 */
using System;

namespace Eldelin
{
	public class WinVersion
	{
        public static string OSVersion {
            get {
                var getOS = Environment.OSVersion.Version;
                if (getOS.Major == 6 && getOS.Minor == 1) {
                    return "Windows 7";
                }
                if (getOS.Major == 6 && getOS.Minor == 2) {
                    return "Windows 8";
                }
                if (getOS.Major == 6 && getOS.Minor == 3) {
                    return "Windows 8.1";
                }
                if (getOS.Major == 10 && getOS.Minor == 0) {
                    // Windows 11 still reports version 10.0, so only a build number of 22000 or
                    // higher separates it from Windows 10.
                    if (getOS.Build >= 22000) {
                        return "Windows 11";
                    }
                    return "Windows 10";
                }
                // Any other pair, such as 6.0 or 5.1, gets this label.
                return "Windows (Unknown)";
            }
        }

        public static void Main(string[] args) {
            Console.WriteLine(OSVersion);
        }
    }
}
