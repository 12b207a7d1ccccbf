/*
 * Runs netsh to query, add and remove the app's URL reservation and inbound firewall rule, with
 * command text built by NetshArgs. All calls go through RunNetsh, which returns standard output
 * only. Success is judged by finding fixed English phrases or the rule name in that text, not by
 * exit code. The check methods locate existing entries, and the reserved URL that
 * TryCheckForUrlAcl finds is what TryRemoveUrlAcl deletes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace BraneZa
{
    public static class NetshUtils
    {
        static readonly string UrlAclAddSuccess = "URL reservation successfully added";
        static readonly string UrlAclRemoveSuccess = "URL reservation successfully deleted";

        static readonly string AdvFirAddSuccess = "Ok.";
        /// <summary>
        /// Only a report of exactly one deleted rule counts, so output for two same-named rules
        /// gives false.
        /// </summary>
        static readonly string AdvFirRemoveSuccess = "Deleted 1 rule(s).";

        /// <summary>
        /// A non-zero exit code is only logged to standard error, and the caller still gets stdout
        /// to judge. Throws InvalidOperationException if no process starts.
        /// </summary>
        static string RunNetsh(string arguments)
        {
            var startInfo = new ProcessStartInfo("netsh", arguments)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException();
            var stdout = process.StandardOutput.ReadToEnd();
            var stderr = process.StandardError.ReadToEnd();
            process.WaitForExit();
            var exitCode = process.ExitCode;
            
            if (process.ExitCode != 0)
            {
                Console.Error.WriteLine($"Warning: 'netsh {arguments}' returned exit code {exitCode}.");
                Console.Error.WriteLine($"Output: {stdout}");
                Console.Error.WriteLine($"Error: {stderr}");
            }

            return stdout;
        }

        public static bool TryCheckForUrlAcl(NetshArgs netshArgs) => TryCheckForUrlAcl(out _, netshArgs.Port);

        /// <summary>
        /// Only the first line holding UriIdentifier is examined. With verifyPort 0 the result says
        /// whether such a line exists; otherwise it is true only when that line's port equals
        /// verifyPort.
        /// </summary>
        public static bool TryCheckForUrlAcl(out string urlAcl, ushort verifyPort = 0)
        {
            urlAcl = string.Empty;

            var anyOutput = false;
            var result = false;

            var output = RunNetsh(NetshArgs.ShowUrlAcl).Split([Environment.NewLine], StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in output)
            {
                if (line.Contains(NetshArgs.UriIdentifier))
                {
                    urlAcl = line[line.IndexOf("http")..];
                    anyOutput = true;

                    if (verifyPort == 0 || !Uri.TryCreate(urlAcl.Replace("http://+", "http://localhost"),
                        UriKind.Absolute, out var uri) || uri.Port != verifyPort) break;

                    result = true;

                    break;
                }
            }

            return verifyPort != 0 ? result : anyOutput;
        }

        /// <summary>
        /// Matches the rule by name alone, whatever its port.
        /// </summary>
        public static bool TryCheckForAdvFir()
            => RunNetsh(NetshArgs.ShowAdvFir).Contains(NetshArgs.ruleName);

        public static bool TryCheckForAdvFir(NetshArgs netshArgs)
        {
            var output = RunNetsh(NetshArgs.ShowAdvFir);

            // The port must be the whole LocalPort value: 80 must not match a rule for 8081.
            return output.Contains(NetshArgs.ruleName) && output.Contains("TCP")
                && Regex.IsMatch(output, $@"^LocalPort:\s+{netshArgs.Port}\s*$", RegexOptions.Multiline);
        }

        internal static bool TryAddUrlAcl(NetshArgs netshArgs) => RunNetsh(netshArgs.UrlAclAdd).Contains(UrlAclAddSuccess);

        internal static bool TryRemoveUrlAcl(string oldUrlAcl) => RunNetsh(string.Format(NetshArgs.UrlAclRemoveTemplate, oldUrlAcl)).Contains(UrlAclRemoveSuccess);

        internal static bool TryRemoveAdvFir() => RunNetsh(NetshArgs.AdvFirewallRemove).Contains(AdvFirRemoveSuccess);

        internal static bool TryAddAdvFir(NetshArgs netshArgs) => RunNetsh(netshArgs.AdvFirewallAdd).Contains(AdvFirAddSuccess);
    }
}
