/*
 * Holds command-line settings filled by the CommandLine library: a required capture interface, a
 * protocol filter, four check options and an optional log path.
 */
namespace NetworkAnalysis
{
    using CommandLine;

    public class Options
    {
        [Option('i', "interface", Required = true, HelpText = "Network interface to capture traffic.")]
        public string Interface { get; set; }

        [Option('p', "protocol", Default = "all", HelpText = "Protocol to filter by (tcp, udp, icmp, or all).")]
        public string Protocol { get; set; }

        /// <summary>
        /// Unlike the three boolean checks, this takes a string value and stays null when omitted.
        /// </summary>
        [Option("chckdns", Default = null, HelpText = "Check for DNS spoofing.")]
        public string CheckDns { get; set; }

        [Option("chckarp", Default = false, HelpText = "Check for ARP spoofing.")]
        public bool CheckArp { get; set; }

        [Option("chckdhcp", Default = false, HelpText = "Check for DHCP spoofing.")]
        public bool CheckDhcp { get; set; }

        [Option("chckicmp", Default = false, HelpText = "Check for ICMP redirects.")]
        public bool CheckIcmp { get; set; }

        /// <summary>
        /// No default is set, so this is null unless a log path is given.
        /// </summary>
        [Option("log", HelpText = "Log file to write warnings and errors.")]
        public string LogFile { get; set; }
    }
}
