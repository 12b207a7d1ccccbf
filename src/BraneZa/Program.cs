/*
 * Clears the app's URL reservation and firewall rule and, unless --cleanup is passed, re-creates
 * both for the port given as --newport. It requires an English UI culture and relaunches itself
 * with the runas verb when not running as administrator. It then parses the arguments and calls
 * NetshUtils to remove old entries before adding new ones. Results are reported only through the
 * exit code.
 */
using BrideRen.Security;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace BraneZa
{
    internal class Program
    {
        //Exit codes:
        //0: Success
        //1: Failure
        //2: Failed to elevate privilege
        //3. Failed to parse arguments sent to program

        [STAThread]
        static void Main(string[] args)
        {
            if(!IsEnglishWindows())
            {
                Console.Error.WriteLine("Error: This application requires an English version of Windows.");
                Environment.Exit(4);
            }

            // The unelevated instance starts an elevated copy with the same arguments joined by
            // spaces and exits with 10 without waiting. If that start throws, it exits with 2.
            if(!AdminHelper.IsRunningAsAdmin())
            {
                var startInfo = new ProcessStartInfo
                {
                    CreateNoWindow = true,
                    UseShellExecute = true,
                    FileName = System.Reflection.Assembly.GetEntryAssembly().Location,
                    Verb = "runas",
                    Arguments = string.Join(" ", args)
                };

                try
                {
                    Process.Start(startInfo);
                    Environment.Exit(10);
                }
                catch (Exception)
                {
                    Environment.Exit(2);
                    return;
                }
            }

            Dictionary<string, ushort> argDict = [];

            bool cleanup = false;

            try
            {
                // Each --key=value must parse as a ushort, so --newport=8080 stores 8080, while
                // --newport=70000 or a missing value throws and exits with 3. A repeated key keeps
                // its last value, and arguments without a leading -- are skipped.
                foreach (var arg in args)
                {
                    if (arg == "--cleanup")
                    {
                        cleanup = true; continue;
                    }

                    if(arg.StartsWith("--"))
                    {
                        var argPair = arg[2..].Split(new[] { '=' }, 2);
                        if(argPair.Length == 2 && ushort.TryParse(argPair[1], out var result))
                        {
                            argDict[argPair[0]] = result;
                        }
                        else
                        {
                            throw new ArgumentException("Invalid argument", arg);
                        }
                    }
                }

                if(!cleanup && !argDict.ContainsKey("newport"))
                {
                    throw new ArgumentException("Launch Argument string did not contain --newport");
                }
            }
            catch(Exception ex)
            {
                Console.Error.WriteLine($"Error: {ex.Message}");
                Environment.Exit(3);
            }

            bool urlAttempt = false;
            bool advAttempt = false;

            try
            {
                // Removal runs first so an entry for an earlier port is replaced; its result
                // doesn't affect the exit code.
                if (NetshUtils.TryCheckForUrlAcl(out var acl))
                    NetshUtils.TryRemoveUrlAcl(acl);

                if (NetshUtils.TryCheckForAdvFir())
                    NetshUtils.TryRemoveAdvFir();

                if (!cleanup)
                {
                    var netshArgs = new NetshArgs(argDict["newport"]);
                    urlAttempt = NetshUtils.TryAddUrlAcl(netshArgs);
                    advAttempt = NetshUtils.TryAddAdvFir(netshArgs);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Error: {ex.Message}");
                Environment.Exit(1);
            }

            // In cleanup mode both flags stay false, so the run exits 0 whenever no exception
            // occurred; otherwise both adds must report success.
            if((!cleanup && urlAttempt && advAttempt) || (cleanup && !urlAttempt && !advAttempt))
                Environment.Exit(0);
            else
                Environment.Exit(1);
        }

        /// <summary>
        /// NetshUtils judges netsh results by English output text. Any culture whose two-letter
        /// code is en passes, e.g. en-GB.
        /// </summary>
        private static bool IsEnglishWindows()
        {
            var culture = CultureInfo.CurrentUICulture;
            return culture.TwoLetterISOLanguageName.Equals("en", StringComparison.OrdinalIgnoreCase);
        }
    }
}
