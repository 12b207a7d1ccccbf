using BraneZa;
using System;

namespace BraneZa
{
    /// <summary>
    /// Builds the netsh argument strings for one port.
    /// </summary>
    public sealed class NetshArgs(ushort port)
    {
        /// <summary>
        /// ShowAdvFir, AdvFirewallAdd and AdvFirewallRemove all use this name, so the show and
        /// delete commands find the rule that was added.
        /// </summary>
        public const string ruleName = $"{BuildConstants.AppName} WebSocket Server";
        public const string UriIdentifier = "BrideRen.Websocket";
        public const string ShowUrlAcl = "http show urlacl";
        public const string UrlAclRemoveTemplate = "http delete urlacl url={0}";

        public ushort Port => port;
        private string UriTemplate => $"http://+:{port}/{UriIdentifier}";
        public static string ShowAdvFir => $"advfirewall firewall show rule name=\"{ruleName}\"";
        public string UrlAclAdd => "http add urlacl url=" + UriTemplate + " user=Everyone";
        public string AdvFirewallAdd => $"advfirewall firewall add rule name=\"{ruleName}\" dir=in action=allow protocol=TCP localport={port}";
        public static string AdvFirewallRemove => $"advfirewall firewall delete rule name=\"{ruleName}\"";

    }
}
