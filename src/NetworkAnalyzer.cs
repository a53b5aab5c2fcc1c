/*
 * Captures packets on one chosen network interface with SharpPcap, decodes them with PacketDotNet,
 * prints them in English or Russian, and raises alerts for ARP, DHCP, ICMP redirect and DNS
 * anomalies. Main lists the interfaces, validates or re-prompts for arguments, rewrites a numeric
 * interface index to the device name, and hands the parsed options to RunOptions. RunOptions
 * builds a capture filter and attaches exactly one packet handler, chosen by both the option flags
 * and the filter string. The general handler prints every packet and forwards ARP, DHCP and ICMP
 * traffic to the same detectors the dedicated modes use, and each detector reparses the raw
 * capture itself. Detector state lives in static fields shared across packets: ARP and DNS tables
 * guarded by one lock, plus the last DHCP server ID and the last gateway. Alerts are printed in
 * red and, when a log path is given, appended to that file through WriteLog.
 */
using System.Net;
using PacketDotNet;
using SharpPcap;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CommandLine;
using System.Globalization;
using System.Text.RegularExpressions;
using DnsClient;
using System.Net.NetworkInformation;
using System.Collections;

namespace NetworkAnalysis
{
    /// <summary>
    /// Holds only static members, so every table and last-known value below is process-wide and
    /// keeps growing or changing for as long as the process runs, including across a second
    /// RunOptions call made from HandleParseError.
    /// </summary>
    public class NetworkAnalyzer
    {
        /// <summary>
        /// Maps a sender IP string to the first sender MAC string seen for it in an ARP packet.
        /// MonitorArpPacket only adds entries and never overwrites one, so the first MAC recorded
        /// for an IP stays the reference for the rest of the run.
        /// </summary>
        static Dictionary<string, string> arpTable = new Dictionary<string, string>();
        /// <summary>
        /// Single lock shared by the ARP table and both DNS flood tables. Handlers take it before
        /// reading or writing those dictionaries because they run from the capture's packet
        /// callback rather than from Main's thread.
        /// </summary>
        static object lockObj = new object();
        /// <summary>
        /// Per source IP, counts packets carrying each decoded DNS name within the current flood
        /// window. An inner entry is always created together with the matching entry in
        /// firstRequestTime, which is what lets the flood check index both tables without a lookup
        /// guard.
        /// </summary>
        static Dictionary<string, Dictionary<string, int>> dnsQueryOrAnswerTable = new Dictionary<string, Dictionary<string, int>>();
        /// <summary>
        /// Parallel to dnsQueryOrAnswerTable. It holds the time each (source IP, name) pair's
        /// flood window started, and the window is measured from it.
        /// </summary>
        static Dictionary<string, Dictionary<string, DateTime>> firstRequestTime = new Dictionary<string, Dictionary<string, DateTime>>();
        /// <summary>
        /// Filled in HandleDhcpPacket only with a server ID that equals lastKnownDhcpServerId at
        /// that moment; nothing else in this class reads from it or removes from it.
        /// </summary>
        static HashSet<IPAddress> trustedDhcpServers = new HashSet<IPAddress>(); // To keep track of known good DHCP servers
        /// <summary>
        /// Set only from a DHCP packet whose message-type byte is 5 (ACK). Until it is set, no server-ID
        /// change can raise an alert.
        /// </summary>
        private static IPAddress lastKnownDhcpServerId = null; // to track the last known legitimate DHCP server ID 
        /// <summary>
        /// Unlike the server ID, this is replaced by every usable router option, ACK or not, so the
        /// gateway alert compares each DHCP packet with the previous DHCP packet that carried a
        /// router option.
        /// </summary>
        private static IPAddress lastKnownGateway = null; // to track the last known legitimate default gateway ID 
        /// <summary>
        /// Read once at startup. Every user-facing message is printed only when the two-letter
        /// language is en or ru, so under any other culture those branches print nothing, and state
        /// updated inside them (the DHCP server ID) is left untouched.
        /// </summary>
        private static CultureInfo currentCulture = CultureInfo.CurrentCulture;

        /// <summary>
        /// Lists interfaces first so the user sees the valid 1-based indices before any prompt,
        /// then validates arguments in a loop, translates the index into a device name, and parses
        /// them into Options.
        /// </summary>
        static void Main(string[] args)
        {
          
            // Returns null when no capture device is found; the value is passed on to validation
            // and index conversion as it is.
            CaptureDeviceList devices = DisplayAvailableInterfaces();

            // prompt the user if no valid arguments are provided or they are invalid
            if (args == null || args.Length == 0 || !IsValidInput(args, devices))
            {
                // Repeats until IsValidInput accepts the line. An empty line yields zero
                // arguments, which IsValidInput accepts, so pressing Enter leaves the loop and
                // leaves the decision to the command-line parser.
                do
                {
                    // Prompt text follows the culture read at startup; under another language no
                    // prompt is printed, but ReadLine below still waits for input.
                    if (currentCulture.TwoLetterISOLanguageName == "en")
                    {
                        Console.WriteLine("Enter command line arguments (use --help for options):");
                    }

                    if (currentCulture.TwoLetterISOLanguageName == "ru")
                    {
                        Console.WriteLine("Введите аргументы командной строки (используйте --help для справки):");
                    }

                    // ReadLine returns null at end of input; ParseCommandLineInput turns that into
                    // an empty array, which ends the loop as described above.
                    string input = Console.ReadLine();
                    args = ParseCommandLineInput(input);
                }
                while (!IsValidInput(args, devices));
            }

            // convert interface index to name if necessary
            args = ConvertInterfaceIndexToName(args, devices);

            // process the command line arguments
            CommandLine.Parser.Default.ParseArguments<Options>(args)
                .WithParsed(opts => RunOptions(opts))
                .WithNotParsed(errs => HandleParseError(args, errs));
        }

        // function to check if the input arguments are valid
        private static bool IsValidInput(string[] args, CaptureDeviceList devices)
        {
            // Validation looks only at -i/--interface pairs. Any other argument, or no arguments
            // at all, passes here and is left to the command-line parser to accept or reject.
            bool hasInterfaceFlag = false;

            // check if the interface flag is present and if the index provided is valid
            for (int i = 0; i < args.Length; i++)
            {
                // Every occurrence of the flag is checked, so a flag given twice must carry a
                // valid index both times.
                if (args[i] == "-i" || args[i] == "--interface")
                {
                    hasInterfaceFlag = true;
                    // The value must parse as an int. A device name typed directly fails TryParse
                    // and is rejected here, even when it names a real device, because only indices
                    // are accepted.
                    if (i + 1 < args.Length && int.TryParse(args[i + 1], out int index))
                    {
                        // validate the index is within the range of available devices
                        if (index < 1 || index > devices.Count)
                        {
                            // Reached for an index outside 1..devices.Count, matching the
                            // numbering printed by DisplayAvailableInterfaces; with three devices,
                            // 0 and 4 land here while 1 to 3 pass.
                            if (currentCulture.TwoLetterISOLanguageName == "en")
                            {
                                Console.WriteLine($"Invalid interface index: {index}. Available interfaces are from 1 to {devices.Count}.");
                            }

                            if (currentCulture.TwoLetterISOLanguageName == "ru")
                            {
                                Console.WriteLine($"Неверный индекс интерфейса: {index}. Доступные интерфейсы от 1 до {devices.Count}.");
                            }

                            return false; // invalid index, requiring new input
                        }
                    }
                    else
                    {
                        // no index provided or invalid index
                        if (currentCulture.TwoLetterISOLanguageName == "en")
                        {
                            Console.WriteLine("No valid index specified for the interface option.");
                        }

                        if (currentCulture.TwoLetterISOLanguageName == "ru")
                        {
                            Console.WriteLine("Для опции интерфейса не указан допустимый индекс.");
                        }

                        return false; // invalid input, requiring new input
                    }
                }
            }

            // Check if the only argument is the interface flag without other necessary parameters
            if (hasInterfaceFlag && args.Length == 1)
            {
                // only the interface flag is provided without other flags
                if (currentCulture.TwoLetterISOLanguageName == "en")
                {
                    Console.WriteLine("Interface flag provided without other necessary parameters.");
                }

                if (currentCulture.TwoLetterISOLanguageName == "ru")
                {
                    Console.WriteLine("Флаг интерфейса указан без других необходимых параметров.");
                }

                return false; // Still invalid due to missing other required flags
            }

            // valid input
            return true;
        }

        // function to list available network interfaces with indices
        private static CaptureDeviceList DisplayAvailableInterfaces()
        {
            // list all available devices
            var devices = CaptureDeviceList.Instance;

            // check if there are no devices found
            if (devices.Count == 0)
            {
                // An empty device list prints a notice and returns null instead of the empty list,
                // so callers receive null rather than a zero-length collection.
                if (currentCulture.TwoLetterISOLanguageName == "en")
                {
                    Console.WriteLine("No network interfaces found.");
                }

                if (currentCulture.TwoLetterISOLanguageName == "ru")
                {
                    Console.WriteLine("Не найдены сетевые интерфейсы.");
                }

                return null; // no interfaces are available
            }

            if (currentCulture.TwoLetterISOLanguageName == "en")
            {
                Console.WriteLine("Available network interfaces:");
            }

            if (currentCulture.TwoLetterISOLanguageName == "ru")
            {
                Console.WriteLine("Доступные сетевые интерфейсы:");
            }

            // Numbering starts at 1 so the printed number is the index the user types;
            // ConvertInterfaceIndexToName subtracts 1 to get back to the list position.
            for (int i = 0; i < devices.Count; i++)
            {
                // check if the device has a description available
                if (devices[i].Description != null)
                {
                    // Description is optional on capture devices; when it is null only the device
                    // name is shown.
                    Console.WriteLine($"{i + 1}: {devices[i].Name}, {devices[i].Description}");
                }
                else
                {
                    Console.WriteLine($"{i + 1}: {devices[i].Name}");
                }
            }

            return devices; // return the devices 
        }

        // function to convert interface index to interface name in arguments
        private static string[] ConvertInterfaceIndexToName(string[] args, CaptureDeviceList devices)
        {            
            // convert interface index to name if necessary 
            for (int i = 0; i < args.Length; i++)
            {
                // Rewrites the value after each -i/--interface flag in place, so the caller's
                // array itself is modified and is also the one returned.
                if (args[i] == "-i" || args[i] == "--interface")
                {
                    // Only an int within 1..devices.Count is replaced; anything else is left as
                    // typed. With devices named A and B, "-i 2 -p arp" becomes "-i B -p arp",
                    // while "-i 7" stays "-i 7".
                    if (i + 1 < args.Length && int.TryParse(args[i + 1], out int index) && index >= 1 && index <= devices.Count)
                    {
                        // Index 1 maps to devices[0]. The name, not the number, is what RunOptions
                        // later matches against when it looks the device up.
                        args[i + 1] = devices[index - 1].Name; // replace index with interface name
                    }
                    // no need for else here as the validation is already performed in IsValidInput
                }
            }

            // Returns the same array instance it was given, now holding names in place of valid
            // indices.
            return args;
        }

        // function to parse command line input string into an array of arguments
        private static string[] ParseCommandLineInput(string input)
        {
            // Null (end of input) and blank lines both become an empty argument array. Otherwise
            // the text is split on single spaces with empty entries dropped and without quote
            // handling, so "  -i 1   -p arp " gives four arguments, and a quoted value containing
            // a space becomes two arguments.
            if (string.IsNullOrWhiteSpace(input))
            {
                return new string[0];
            }

            // split the input into arguments by spaces
            return input.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        // function to run options based on the provided arguments
        private static void RunOptions(Options opts)
        {
            // Covers setup and the final wait for Enter. Handlers attached below are invoked by
            // the running capture rather than by these statements, so exceptions thrown inside
            // them do not reach this catch.
            try
            {
                // build the filter string based on the provided options
                string filter = BuildFilter(opts);

                // list all available devices
                var devices = CaptureDeviceList.Instance;
                // Matches on the exact device name, which Main or HandleParseError has substituted
                // for the index the user typed.
                var device = devices.FirstOrDefault(dev => dev.Name == opts.Interface);

                // check if the specified interface was found
                if (device == null)
                {
                    if (currentCulture.TwoLetterISOLanguageName == "en")
                    {
                        Console.WriteLine("Specified interface not found.");
                    }

                    if (currentCulture.TwoLetterISOLanguageName == "ru")
                    {
                        Console.WriteLine("Указанный интерфейс не найден.");
                    }
                    
                    return; 
                }

                // check if filter was invalid, prompt the user for a valid filter, and re-run options
                if (filter == null)
                {
                    // BuildFilter returns null only for an unrecognised protocol value, so the
                    // user is asked for a new one before any device is opened.
                    if (currentCulture.TwoLetterISOLanguageName == "en")
                    {
                        Console.WriteLine("Enter correct filter options:");
                    }

                    if (currentCulture.TwoLetterISOLanguageName == "ru")
                    {
                        Console.WriteLine("Введите правильную опцию фильтра:");
                    }
                    
                    string input = Console.ReadLine();

                    // end of input leaves nothing to capture
                    if (input == null)
                    {
                        // Null means input has ended, so the method returns without starting a
                        // capture.
                        return;
                    }

                    // The new value is lower-cased and fed back through the whole method, which
                    // rebuilds the filter and looks the device up again; each further invalid
                    // entry recurses one level deeper.
                    opts.Protocol = input.ToLower();
                    RunOptions(opts);
                    return; 
                }

                // open the device for packet capture
                device.Open(DeviceModes.Promiscuous);

                // set the filter to capture only specific packets
                device.Filter = filter;

                // handle ARP spoofing if the option is set
                if (opts.CheckArp && device.Filter == "arp")
                {
                    // Dedicated modes compare the filter just set with the exact strings
                    // BuildFilter produces, so a check flag takes effect only with its matching
                    // protocol value. The ARP flag with protocol "icmp", for example, does not
                    // enter this branch and falls to the later ones.
                    device.OnPacketArrival += (sender, e) => HandleArpSpoofing(e, opts.LogFile);
                }
                // handle DHCP spoofing if the option is set
                else if (opts.CheckDhcp && device.Filter == "udp port 67")
                {
                    // DHCP mode needs the protocol value 67, which BuildFilter turns into "udp
                    // port 67".
                    device.OnPacketArrival += (sender, e) => HandleDhcpSpoofing(e, opts.LogFile);
                }
                // handle ICMP redirect if the option is set
                else if (opts.CheckIcmp && device.Filter == "icmp")
                {
                    device.OnPacketArrival += (sender, e) => HandleIcmpRedirects(e, opts.LogFile);
                }
                // handle DNS spoofing if the option is set
                else if (!string.IsNullOrEmpty(opts.CheckDns) && device.Filter == "tcp port 53 or udp port 53")
                {
                    // validate domain by regex
                    Regex regex = new Regex(@"^(\w+\.)*\w+\.\w+$");

                    // Loops until the user enters a matching domain. Console.ReadLine returning
                    // null at the end of input ends the run.
                    while (string.IsNullOrWhiteSpace(opts.CheckDns) || !regex.IsMatch(opts.CheckDns))
                    {
                        // The regex accepts dot-separated runs of word characters with at least
                        // one dot: "example.com" and "a.b.example.com" match, while "localhost"
                        // and "example.com." do not. Word characters include letters, digits and
                        // underscores but not hyphens, so a name containing "-" is asked for
                        // again.
                        if (currentCulture.TwoLetterISOLanguageName == "en")
                        {
                            Console.WriteLine("DNS spoofing check is enabled, but domain wasn't correct.");
                            Console.Write("Please enter a domain for DNS spoofing check: ");
                        }

                        if (currentCulture.TwoLetterISOLanguageName == "ru")
                        {
                            Console.WriteLine("Проверка подмены DNS включена, но домен указан неверно.");
                            Console.Write("Пожалуйста, введите домен для проверки подмены DNS: ");
                        }

                        // Trimmed so surrounding spaces do not fail the regex; the
                        // null-conditional keeps end of input as null, which the next check turns
                        // into a return.
                        opts.CheckDns = Console.ReadLine()?.Trim();

                        if (opts.CheckDns == null)
                        {
                            return;
                        }
                    }

                    // Registers the DNS handler and then opens the device and starts it with the
                    // fixed filter "tcp port 53 or udp port 53"; the validated domain is what
                    // CheckDnsTtl looks up for every DNS packet.
                    StartDnsSpoofingAnalysis(device, opts.CheckDns, opts.LogFile);
                }
                else
                {
                    // Any other combination, including protocol "all" or no protocol with its
                    // empty filter, uses the general handler, which prints every packet and runs
                    // the ARP, DHCP and ICMP detectors on matching traffic.
                    device.OnPacketArrival += (sender, e) => HandleAllOrCertainProtocols(e, device, opts.LogFile);
                }

                // start capturing packets
                device.StartCapture();

                // capture until the user presses enter
                Console.ReadLine();
            }
            catch (Exception ex)
            {
                // Prints the exception's full text, stack trace included, and returns to the
                // caller.
                if (currentCulture.TwoLetterISOLanguageName == "en")
                {
                    Console.WriteLine($"Error: {ex}");
                }

                if (currentCulture.TwoLetterISOLanguageName == "ru")
                {
                    Console.WriteLine($"Ошибка: {ex}");
                }
            }
        }

        // function to build the filter string based on the provided options
        private static string BuildFilter(Options opts)
        {
            // Collects at most one expression, since each recognised value adds exactly one and
            // every other value returns before the join.
            List<string> filters = new List<string>();

            // An empty capture filter is returned for a missing protocol or "all" in any casing;
            // an empty filter expression excludes no packets.
            if (string.IsNullOrEmpty(opts.Protocol) || opts.Protocol.ToLower() == "all")
            {
                return "";
            }

            // add filters for specific protocols based on the provided options
            switch (opts.Protocol.ToLower())
            {
                // The protocol text is spliced in, and the case label has already fixed it to
                // "53", so the result is always "tcp port 53 or udp port 53".
                case "53":
                    filters.Add($"tcp port {opts.Protocol} or udp port {opts.Protocol}");
                    break;
                case "arp":
                    filters.Add("arp");
                    break;
                case "icmp":
                    filters.Add("icmp");
                    break;
                // Gives "udp port 67", which matches either direction because "port" in a capture
                // filter tests the source or the destination port.
                case "67":
                    filters.Add($"udp port {opts.Protocol}");
                    break;

                // Unknown values such as "tcp" or "80" return null, which RunOptions treats as a
                // request to ask the user again.
                default:
                    return null;
            }

            // return the combined filter string 
            if (filters.Count > 0)
            {
                // With a single element the join returns just that element, without any " or ".
                return string.Join(" or ", filters);
            }
            else
            {
                return "ip";
            }
        }

        // function to handle all and certain protocols packets
        private static void HandleAllOrCertainProtocols(PacketCapture e, ICaptureDevice dev, string logFile)
        {
            // parse the packet using PacketDotNet
            var currentTime = DateTime.Now;
            // One timestamp, taken when the handler runs rather than from the capture header, is
            // shared by every section printed for this packet.
            string timeString = currentTime.ToString("HH:mm:ss");

            // The other detectors called further down parse the raw capture again on their own;
            // only the printing in this method uses this parsed tree.
            var packet = PacketDotNet.Packet.ParsePacket(e.GetPacket().LinkLayerType, e.GetPacket().Data);            
            // Extract searches the parsed layers for the requested type and gives null when that
            // layer is absent, so each of these variables may be null independently of the others.
            var ipv4Packet = packet.Extract<IPv4Packet>();
            var ipv6Packet = packet.Extract<IPv6Packet>();
            var ethernetPacket = packet.Extract<EthernetPacket>();

            // Transport layers are taken only from the IPv4 payload, so the DNS, DHCP and SSDP
            // sections below handle IPv4 traffic only; IPv6 ports are read separately inside the
            // IPv6 block.
            var tcpPacket = ipv4Packet?.PayloadPacket as TcpPacket;
            // ARP is located by Extract rather than through IPv4, since ARP is not carried inside
            // IP.
            var arpPacket = packet.Extract<ArpPacket>();
            var dhcpPacket = packet.Extract<DhcpV4Packet>();
            var udpPacket = ipv4Packet?.PayloadPacket as UdpPacket;
            var icmpPacket = ipv4Packet?.PayloadPacket as IcmpV4Packet;

            // print the packet details to the console if IPv4 packet exists and has valid addresses
            if (ipv4Packet != null && ethernetPacket != null && ipv4Packet.SourceAddress != null && ipv4Packet.DestinationAddress != null)
            {
                // The IPv4 block needs an Ethernet frame as well as both addresses; on a link type
                // without Ethernet framing nothing is printed here, although the later sections
                // still run.
                PrintLine();

                if (currentCulture.TwoLetterISOLanguageName == "en")
                {
                    Console.WriteLine("Current system time: " + timeString);
                    Console.WriteLine($"Received IP packet: {ipv4Packet}");
                    Console.WriteLine($"Time to Live: {ipv4Packet.TimeToLive}");
                    Console.WriteLine($"Source MAC Address: {ethernetPacket.SourceHardwareAddress}");
                    Console.WriteLine($"Destination MAC Address: {ethernetPacket.DestinationHardwareAddress}");

                    // check if the packet belongs to an internal address, print additional info if true
                    if (IsInternalIPAddress(ipv4Packet.SourceAddress) || IsInternalIPAddress(ipv4Packet.DestinationAddress))
                    {
                        // Printed when either end passes IsInternalIPAddress, which tests only the
                        // prefixes 192.168.0. and 192.168.1.
                        Console.WriteLine($"Internal IP packet: Source IP: {ipv4Packet.SourceAddress}, Destination IP: {ipv4Packet.DestinationAddress}");
                    }

                    // print source and destination ports for TCP or UDP packets if a payload packet exists
                    if (ipv4Packet.PayloadPacket != null)
                    {
                        // TCP is tested before UDP; a payload that is neither, such as ICMP,
                        // prints no port line.
                        if (tcpPacket != null)
                        {
                            Console.WriteLine($"Source Port: {tcpPacket.SourcePort}, Destination Port: {tcpPacket.DestinationPort}");
                        }
                        else if (udpPacket != null)
                        {
                            Console.WriteLine($"UDP Source Port: {udpPacket.SourcePort}, Destination Port: {udpPacket.DestinationPort}");
                        }
                    }
                }

                if (currentCulture.TwoLetterISOLanguageName == "ru")
                {
                    Console.WriteLine("Текущее системное время: " + timeString);
                    Console.WriteLine($"Полученный IP пакет: {ipv4Packet}");
                    Console.WriteLine($"Время жизни пакета (TTL): {ipv4Packet.TimeToLive}");
                    Console.WriteLine($"MAC-адрес источника: {ethernetPacket.SourceHardwareAddress}");
                    Console.WriteLine($"MAC-адрес назначения: {ethernetPacket.DestinationHardwareAddress}");

                    // check if the packet belongs to an internal address, print additional info if true
                    if (IsInternalIPAddress(ipv4Packet.SourceAddress) || IsInternalIPAddress(ipv4Packet.DestinationAddress))
                    {
                        Console.WriteLine($"Внутренний IP пакет: IP-адрес источника: {ipv4Packet.SourceAddress}, IP-адрес назначения: {ipv4Packet.DestinationAddress}");
                    }

                    // print source and destination ports for TCP or UDP packets if a payload packet exists
                    if (ipv4Packet.PayloadPacket != null)
                    {
                        if (tcpPacket != null)
                        {
                            Console.WriteLine($"Порт источника: {tcpPacket.SourcePort}, Порт назначения: {tcpPacket.DestinationPort}");
                        }
                        else if (udpPacket != null)
                        {
                            Console.WriteLine($"UDP порт источника: {udpPacket.SourcePort}, Порт назначения: {udpPacket.DestinationPort}");
                        }
                    }
                }
            }

            // print the packet details to the console if IPv6 packet exists and has valid addresses
            if (ipv6Packet != null && ethernetPacket != null && ipv6Packet.SourceAddress != null && ipv6Packet.DestinationAddress != null)
            {
                // Printed independently of the IPv4 block, with its own separator, so each IP
                // header found in the packet gets its own section.
                PrintLine();

                if (currentCulture.TwoLetterISOLanguageName == "en")
                {
                    Console.WriteLine("Current system time: " + timeString);
                    Console.WriteLine($"Received IPv6 packet: {ipv6Packet}");
                    Console.WriteLine($"Time to Live: {ipv6Packet.TimeToLive}");
                    Console.WriteLine($"Source MAC Address: {ethernetPacket.SourceHardwareAddress}");
                    Console.WriteLine($"Destination MAC Address: {ethernetPacket.DestinationHardwareAddress}");

                    // check if the packet belongs to an internal address, print additional info if true
                    if (IsInternalIPAddress(ipv6Packet.SourceAddress) || IsInternalIPAddress(ipv6Packet.DestinationAddress))
                    {
                        Console.WriteLine($"Internal IPv6 packet: Source IP: {ipv6Packet.SourceAddress}, Destination IP: {ipv6Packet.DestinationAddress}");
                    }

                    // print source and destination ports for TCP or UDP packets if a payload packet exists
                    if (ipv6Packet.PayloadPacket != null)
                    {
                        // The IPv6 payload is cast here because tcpPacket and udpPacket were taken
                        // from the IPv4 layer and are null for IPv6 traffic.
                        var ipv6TcpPacket = ipv6Packet.PayloadPacket as TcpPacket;
                        var ipv6UdpPacket = ipv6Packet.PayloadPacket as UdpPacket;

                        if (ipv6TcpPacket != null)
                        {
                            Console.WriteLine($"Source Port: {ipv6TcpPacket.SourcePort}, Destination Port: {ipv6TcpPacket.DestinationPort}");
                        }
                        else if (ipv6UdpPacket != null)
                        {
                            Console.WriteLine($"UDP Source Port: {ipv6UdpPacket.SourcePort}, Destination Port: {ipv6UdpPacket.DestinationPort}");
                        }
                    }
                }

                if (currentCulture.TwoLetterISOLanguageName == "ru")
                {
                    Console.WriteLine("Текущее системное время: " + timeString);
                    Console.WriteLine($"Полученный IPv6 пакет: {ipv6Packet}");
                    Console.WriteLine($"Время жизни пакета (TTL): {ipv6Packet.TimeToLive}");
                    Console.WriteLine($"MAC-адрес источника: {ethernetPacket.SourceHardwareAddress}");
                    Console.WriteLine($"MAC-адрес назначения: {ethernetPacket.DestinationHardwareAddress}");

                    // check if the packet belongs to an internal address, print additional info if true
                    if (IsInternalIPAddress(ipv6Packet.SourceAddress) || IsInternalIPAddress(ipv6Packet.DestinationAddress))
                    {
                        Console.WriteLine($"Внутренний IPv6 пакет: IP-адрес источника: {ipv6Packet.SourceAddress}, IP-адрес назначения: {ipv6Packet.DestinationAddress}");
                    }

                    // print source and destination ports for TCP or UDP packets if a payload packet exists
                    if (ipv6Packet.PayloadPacket != null)
                    {
                        var ipv6TcpPacket = ipv6Packet.PayloadPacket as TcpPacket;
                        var ipv6UdpPacket = ipv6Packet.PayloadPacket as UdpPacket;

                        if (ipv6TcpPacket != null)
                        {
                            Console.WriteLine($"Порт источника: {ipv6TcpPacket.SourcePort}, Порт назначения: {ipv6TcpPacket.DestinationPort}");
                        }
                        else if (ipv6UdpPacket != null)
                        {
                            Console.WriteLine($"UDP порт источника: {ipv6UdpPacket.SourcePort}, Порт назначения: {ipv6UdpPacket.DestinationPort}");
                        }
                    }
                }
            }

            // handle DNS packets
            if (udpPacket != null)
            {
                // Port 53 on either side, so both queries (to 53) and responses (from 53) are
                // shown; ExtractDnsQueryName tells them apart from the header flag.
                if (udpPacket.DestinationPort == 53 || udpPacket.SourcePort == 53)
                {
                    var (queryDname, isAnswer) = ExtractDnsQueryName(udpPacket.PayloadData);

                    // set text color to blue
                    Console.ForegroundColor = ConsoleColor.Blue;

                    if (currentCulture.TwoLetterISOLanguageName == "en")
                    {
                        // console output
                        string type = isAnswer ? "DNS Answer" : "DNS Query";

                        // The TTL shown is the IPv4 header TTL, not a DNS record TTL, and the name
                        // may be empty when the payload is too short to hold one.
                        Console.WriteLine($"{type}: {queryDname}, Payload Data Length: {udpPacket.PayloadData.Length}, TTL: {ipv4Packet.TimeToLive}");
                    }

                    if (currentCulture.TwoLetterISOLanguageName == "ru")
                    {
                        // console output
                        string type = isAnswer ? "DNS ответ" : "DNS запрос";

                        Console.WriteLine($"{type}: {queryDname}, Длина полезных данных: {udpPacket.PayloadData.Length}, Время жизни пакета (TTL): {ipv4Packet.TimeToLive}");
                    }

                    // restore the default color
                    Console.ResetColor();
                }
            }

            // handle ARP packets
            if (arpPacket != null)
            {
                // Delegates with the raw capture; HandleArpSpoofing reparses it, prints it and
                // updates the shared ARP table, so the general mode still detects a changed MAC.
                HandleArpSpoofing(e, logFile);
            }

            // handle DHCP packets
            if (udpPacket != null)
            {
                // Either direction of port 67 hands the packet to the DHCP detector, which
                // reparses it and may update the last known server ID and gateway.
                if (udpPacket.SourcePort == 67 || udpPacket.DestinationPort == 67)
                {
                    HandleDhcpSpoofing(e, logFile);
                }
            }

            // handle SSDP packets, which is a UDP-based protocol used for service discovery.
            if (udpPacket != null)
            {
                // SSDP here means UDP to destination port 1900 with a non-empty payload. The
                // payload is decoded as UTF-8 and printed with Write, relying on the message's own
                // line endings for layout.
                if (udpPacket.DestinationPort == 1900 && udpPacket.PayloadData != null && udpPacket.PayloadData.Length > 0)
                {
                    if (currentCulture.TwoLetterISOLanguageName == "en")
                    {
                        // convert payload data back to string and print it
                        string payload = Encoding.UTF8.GetString(udpPacket.PayloadData);

                        Console.WriteLine("Current system time: " + timeString);
                        Console.WriteLine($"Source IP: {ipv4Packet.SourceAddress}, Destination IP: {ipv4Packet.DestinationAddress}");
                        Console.Write("SSDP Data: " + payload);
                    }

                    if (currentCulture.TwoLetterISOLanguageName == "ru")
                    {
                        // convert payload data back to string and print it
                        string payload = Encoding.UTF8.GetString(udpPacket.PayloadData);

                        Console.WriteLine("Текущее системное время: " + timeString);
                        Console.WriteLine($"IP-адрес источника: {ipv4Packet.SourceAddress}, IP-адрес назначения: {ipv4Packet.DestinationAddress}");
                        Console.Write("Данные SSDP: " + payload);
                    }
                }
            }

            // handle ICMP redirecting
            if (icmpPacket != null)
            {
                // Every ICMP packet inside IPv4 goes to HandleIcmpRedirects, which prints it again
                // and alerts only on a redirect whose IP TTL is 255.
                HandleIcmpRedirects(e, logFile);
            }
        }

        // function to handle parse errors and enable user to retry
        private static void HandleParseError(string[] args, IEnumerable<CommandLine.Error> errs)
        {
            // continuously prompt the user until valid input is received or user exits
            while (true)
            {
                // list all available devices
                var devices = DisplayAvailableInterfaces();

                // inform the user about the error
                if (currentCulture.TwoLetterISOLanguageName == "en")
                {
                    Console.WriteLine("Command line parsing errors occurred. Please check the input.");
                    Console.WriteLine("Enter new command line arguments or type 'exit' to close:");
                }

                if (currentCulture.TwoLetterISOLanguageName == "ru")
                {
                    Console.WriteLine("Возникли ошибки анализа командной строки. Пожалуйста, проверьте ввод.");
                    Console.WriteLine("Введите новые аргументы командной строки или введите «exit», чтобы закрыть:");
                }

                // read new command line input from the user
                string newInput = Console.ReadLine();

                // check if the user wants to exit or the input has ended
                if (newInput == null || newInput.Equals("exit", StringComparison.OrdinalIgnoreCase))
                {
                    // Null from ReadLine (input closed) is treated like "exit", which is compared
                    // case-insensitively, so the loop does not spin on a closed console.
                    if (currentCulture.TwoLetterISOLanguageName == "en")
                    {
                        Console.WriteLine("Exiting program.");
                    }

                    if (currentCulture.TwoLetterISOLanguageName == "ru")
                    {
                        Console.WriteLine("Закрытие программы.");
                    }

                    // Environment.Exit ends the process at once from inside the parse-error
                    // callback, so nothing after Main's parse call runs.
                    Environment.Exit(0); // exit the whole application
                }

                // parse the input back into arguments
                args = ParseCommandLineInput(newInput);

                // ensure interface index is converted to name if necessary
                args = ConvertInterfaceIndexToName(args, devices);

                // process the command line arguments with the new input
                var parserResult = CommandLine.Parser.Default.ParseArguments<Options>(args)
                    .WithParsed(opts => RunOptions(opts))
                    .WithNotParsed(newErrs =>
                    {
                        // On another parse failure only a blank line is printed and the loop
                        // prompts again.
                        Console.WriteLine(); // blank line after parsing errors
                    });

                // if there are no errors during parsing, exit the loop
                if (!parserResult.Errors.Any())
                {
                    // A successful parse has already run the whole capture session through
                    // RunOptions inside WithParsed before this check. This loop skips
                    // IsValidInput, so an out-of-range index stays a number, RunOptions reports
                    // the interface as not found, and the loop still ends because parsing itself
                    // succeeded.
                    break;
                }
            }
        }

        // function to write log file 
        private static void WriteLog(string message, string logFile)
        {
            // A null or empty log path turns logging off; callers pass the option value through
            // without checking it.
            if (!string.IsNullOrEmpty(logFile))
            {
                try
                {
                    // The file is opened in append mode, written and closed for each message, so
                    // every call adds one line immediately and a missing file is created.
                    using (StreamWriter writer = new StreamWriter(logFile, append: true))
                    {
                        writer.WriteLine(message);
                    }
                }
                catch (Exception ex)
                {
                    // A write failure, such as a missing directory or a locked file, is reported
                    // on the console and swallowed, so detection carries on.
                    if (currentCulture.TwoLetterISOLanguageName == "en")
                    {
                        Console.WriteLine("Failed to write to log file: " + ex.Message);
                    }

                    if (currentCulture.TwoLetterISOLanguageName == "ru")
                    {
                        Console.WriteLine("Ошибка записи в файл журнала: " + ex.Message);
                    }
                }
            }
        }

        // function to start DNS spoofing analysis 
        private static void StartDnsSpoofingAnalysis(ICaptureDevice dev, string userDomain, string logFile)
        {
            // One handler is registered before the device is opened. It reads only UDP inside
            // IPv4, so TCP port 53 traffic admitted by the filter is dropped at the udpPacket
            // check.
            dev.OnPacketArrival += (sender, e) =>
            {
                // A new LookupClient is built for every captured packet and used for a blocking
                // lookup inside CheckDnsTtl, so each DNS packet that passes the checks below
                // triggers one lookup of the configured domain.
                LookupClient client = new LookupClient();
                var packet = PacketDotNet.Packet.ParsePacket(e.GetPacket().LinkLayerType, e.GetPacket().Data);
                // IPv6 DNS traffic yields no IPv4 layer here and is ignored by this mode.
                var ipPacket = packet.Extract<IPv4Packet>();
                var udpPacket = ipPacket?.PayloadPacket as UdpPacket;

                if (udpPacket != null)
                {
                    // Either port 53 matches, so replies are counted too, keyed by the replying
                    // server's address because sourceIp is the packet's source.
                    if (udpPacket.SourcePort == 53 || udpPacket.DestinationPort == 53)
                    {
                        // print the packet details for IpPacket's IPv4
                        if (ipPacket.SourceAddress != null && ipPacket.DestinationAddress != null)
                        {
                            // Built from the captured packet and the user's domain; CheckDnsTtl
                            // reads its Domain and Ttl.
                            var dnsQuery = new DnsQueryAndAnswer(ipPacket, userDomain);
                            var sourceIp = ipPacket.SourceAddress.ToString();
                            // The decoded name keys the flood table. A payload too short to hold a
                            // name gives an empty string, so all such packets from one source
                            // share one counter.
                            var (queryDname, isAnswer) = ExtractDnsQueryName(udpPacket.PayloadData);

                            // set text color to blue
                            Console.ForegroundColor = ConsoleColor.Blue; 

                            if (currentCulture.TwoLetterISOLanguageName == "en")
                            {
                                string type = isAnswer ? "DNS Answer" : "DNS Query";

                                Console.WriteLine($"{type}: {queryDname}, Payload Data Length: {udpPacket.PayloadData.Length}, IP Source Address: {ipPacket.SourceAddress}, IP Destination Address: {ipPacket.DestinationAddress}, TTL: {ipPacket.TimeToLive}");
                            }

                            if (currentCulture.TwoLetterISOLanguageName == "ru")
                            {
                                string type = isAnswer ? "DNS ответ" : "DNS запрос";

                                Console.WriteLine($"{type}: {queryDname}, Длина полезных данных: {udpPacket.PayloadData.Length}, IP-адрес источника: {ipPacket.SourceAddress}, IP-адрес назначения: {ipPacket.DestinationAddress}, Время жизни пакета (TTL): {ipPacket.TimeToLive}");
                            }

                            // restore the default color
                            Console.ResetColor();

                            // Runs before the flood bookkeeping and outside the lock, so a slow
                            // lookup delays counting for this packet but does not hold lockObj
                            // while it waits.
                            CheckDnsTtl(dnsQuery, client, ipPacket, logFile);

                            // count the number of requests and response from IP, add IP to table if necessary
                            lock (lockObj)
                            {
                                // Both tables get their inner dictionary for a new source at the
                                // same moment, which is what lets the lines below index
                                // firstRequestTime[sourceIp] without a check.
                                if (!dnsQueryOrAnswerTable.ContainsKey(sourceIp))
                                {
                                    dnsQueryOrAnswerTable[sourceIp] = new Dictionary<string, int>();
                                    firstRequestTime[sourceIp] = new Dictionary<string, DateTime>();
                                }

                                // start a new window for dname on its first request or when the last one began 3 s or more ago
                                if (!dnsQueryOrAnswerTable[sourceIp].ContainsKey(queryDname) || (DateTime.Now - firstRequestTime[sourceIp][queryDname]).TotalSeconds >= 3)
                                {
                                    // Resetting to 0 before the increment below makes the packet
                                    // that opens a window count as the first. Packets at 0 s, 1 s
                                    // and 3.2 s for the same source and name give counts 1, 2 and
                                    // then 1 again, because 3.2 s is at least 3 s past the window
                                    // start.
                                    dnsQueryOrAnswerTable[sourceIp][queryDname] = 0;
                                    firstRequestTime[sourceIp][queryDname] = DateTime.Now;
                                }

                                // increment counter and check for flooding
                                dnsQueryOrAnswerTable[sourceIp][queryDname] += 1;
                                // The window is measured from the start of this pair's current
                                // window.
                                var timeDifference = DateTime.Now - firstRequestTime[sourceIp][queryDname];

                                // An alert fires when a pair reaches 50 packets while less than 3
                                // seconds have passed since its window started. For example, the
                                // 50th query at 2.1 s alerts, and so does every later packet still
                                // under 3 s.
                                if (dnsQueryOrAnswerTable[sourceIp][queryDname] >= 50 && timeDifference.TotalSeconds < 3)
                                {
                                    // An alert repeats for every further packet of the pair until
                                    // the window resets, each time printing and writing two log
                                    // lines.
                                    Console.ForegroundColor = ConsoleColor.Red; // Set text color to red 


                                    var currentTime = DateTime.Now;
                                    string timeString = currentTime.ToString("HH:mm:ss");                                    
                                    string systemTimeMsg = null;
                                    string message = null;

                                    // Under a culture other than en or ru, systemTimeMsg and
                                    // message stay null, yet both WriteLog calls below still run.
                                    if (currentCulture.TwoLetterISOLanguageName == "en")
                                    {
                                        systemTimeMsg = "Current system time: " + timeString;
                                        Console.WriteLine(systemTimeMsg);

                                        string type = isAnswer ? "DNS Answer" : "DNS Query";                                        
                                        message = $"[WARNING] Potential DNS flooding detected from IP {sourceIp}. {type} {queryDname} has been requested {dnsQueryOrAnswerTable[sourceIp][queryDname]} times in {timeDifference.TotalSeconds} seconds." +
                                        "\nRecommendations to mitigate DNS flooding:\r\n" +
                                        "- Implement rate limiting on DNS requests to prevent excessive traffic from a single IP address.\r\n" +
                                        "- Configure DNS resolvers to recognize and throttle suspicious request patterns.\r\n" +
                                        "- Employ anomaly detection systems to monitor and alert on unusual DNS request rates.\r\n" +
                                        "- Enhance network security configurations to include DNS-specific firewall rules that block abnormal DNS traffic.\r\n" +
                                        "- Educate network users and administrators about the signs of DNS attacks and the importance of security practices.";
                                        Console.WriteLine(message);
                                    }

                                    if (currentCulture.TwoLetterISOLanguageName == "ru")
                                    {
                                        systemTimeMsg = "Текущее системное время: " + timeString;
                                        Console.WriteLine(systemTimeMsg);

                                        string type = isAnswer ? "DNS ответ" : "DNS запрос";
                                        message = $"[ПРЕДУПРЕЖДЕНИЕ] Обнаружено потенциальное переполнение DNS с IP {sourceIp}. {type} {queryDname} был запрошен {dnsQueryOrAnswerTable[sourceIp][queryDname]} раз в {timeDifference.TotalSeconds} секунд." +
                                        "\nРекомендации по уменьшению переполнения DNS:\r\n" +
                                        "- Внедрите ограничение скорости DNS-запросов, чтобы предотвратить чрезмерный трафик с одного IP-адреса.\r\n" +
                                        "- Настройте преобразователи DNS для распознавания и регулирования подозрительных шаблонов запросов.\r\n" +
                                        "- Используйте системы обнаружения аномалий для мониторинга и оповещения о необычной частоте запросов DNS.\r\n" +
                                        "- Улучшите настройки сетевой безопасности, включив в них правила брандмауэра, специфичные для DNS, которые блокируют ненормальный DNS-трафик.\r\n" +
                                        "- Просвещайте пользователей сети и администраторов о признаках DNS-атак и важности мер безопасности.";
                                        Console.WriteLine(message);
                                    }

                                    // Logged as two separate lines: the timestamp first, then the
                                    // warning with its recommendations.
                                    WriteLog(systemTimeMsg, logFile);
                                    WriteLog(message, logFile);
                                    Console.ResetColor(); 
                                }
                            }
                        }
                    }
                }
            };

            // open the device for packet capture
            dev.Open(DeviceModes.Promiscuous);

            // set the filter to capture only specific packets
            dev.Filter = "tcp port 53 or udp port 53";

            // start capturing packets
            dev.StartCapture();
        }
               
        // function to extract DNS query name from DNS payload
        public static (string, bool) ExtractDnsQueryName(byte[] dnsPayload)
        {
            // Decoding starts at offset 12, just past the fixed 12-byte DNS header, where the
            // question name begins.
            StringBuilder sb = new StringBuilder();
            int i = 12;

            // Fewer than 3 bytes cannot hold the flags byte, so an empty name and false are
            // returned. A payload of 3 to 12 bytes gets past here but yields an empty name with
            // the flag still read.
            if (dnsPayload == null || dnsPayload.Length < 3)
            {
                return (sb.ToString(), false);
            }

            // The high bit of byte 2 is the QR flag of the DNS header: set for a response, clear
            // for a query. Byte 2 equal to 0x81 gives true, and 0x01 gives false.
            bool isAnswer = (dnsPayload[2] & 0x80) != 0;

            if (isAnswer)
            {
                // decode the question section (usually mirrored in the answer)
                while (i < dnsPayload.Length && dnsPayload[i] != 0)
                {
                    int length = dnsPayload[i++];
                    // A length running past the end of the payload stops decoding and keeps the
                    // labels already appended, so a truncated packet yields a partial name.
                    if (i + length > dnsPayload.Length)
                    {
                        break;
                    }
                    sb.Append(Encoding.ASCII.GetString(dnsPayload, i, length));
                    i += length;
                    // The dot is added only when another non-zero length byte follows, so the
                    // result never ends with a dot.
                    if (i < dnsPayload.Length && dnsPayload[i] != 0)
                    {
                        sb.Append('.');
                    }
                }
            }
            else
            {
                // decode the domain name directly as usual for queries
                while (dnsPayload.Length > i && dnsPayload[i] != 0)
                {
                    // Queries use the same label walk as answers, reading the question name at
                    // offset 12.
                    int length = dnsPayload[i++];
                    if (i + length > dnsPayload.Length)
                    {
                        break;
                    }
                    sb.Append(Encoding.ASCII.GetString(dnsPayload, i, length));
                    i += length;
                    if (i < dnsPayload.Length && dnsPayload[i] != 0)
                    {
                        sb.Append('.');
                    }
                }
            }

            // Returns the possibly empty name with the QR flag. Bytes are read as ASCII, so any
            // byte above 0x7F comes back as '?'.
            return (sb.ToString(), isAnswer);
        }

        // function to check DNS TTL and detect potential spoofing
        public static void CheckDnsTtl(DnsQueryAndAnswer query, LookupClient client, IPv4Packet ipPacket, string logFile)
        {
            try
            {
                // Performs a live lookup of the configured domain, not of the name in the captured
                // packet, asking for type ANY in class IN; the captured packet only supplies the
                // addresses printed in the alert.
                var answers = client.Query(query.Domain, QueryType.ANY, QueryClass.IN).Answers;

                // Each answer record is checked on its own, so one lookup can raise several alerts
                // and log two lines for each of them.
                foreach (var answer in answers)
                {
                    if (currentCulture.TwoLetterISOLanguageName == "en")
                    {
                        // Every answer's TTL is printed, whether or not it triggers an alert.
                        Console.WriteLine($"Queried {query.Domain}, TTL: {answer.TimeToLive} s");

                        // The threshold is a fixed 3500 seconds of record TTL: an answer with TTL
                        // 3600 alerts, while one with 300 does not. query.Ttl is only printed as
                        // the expected value and takes no part in the test.
                        if (answer.TimeToLive > 3500)
                        {
                            var currentTime = DateTime.Now;
                            string timeString = currentTime.ToString("HH:mm:ss");

                            // set text color to red
                            Console.ForegroundColor = ConsoleColor.Red;

                            string systemTimeMsg = "Current system time: " + timeString;
                            string message = $"[WARNING] Expected TTL: {query.Ttl}, Actual TTL: {answer.TimeToLive}. Possible DNS Spoofing on IP-address: IP Source Address: {ipPacket.SourceAddress}, IP Destination Address: {ipPacket.DestinationAddress}." +
                                "\nRecommendations to prevent DNS spoofing:\r\n" +
                                  "- Ensure DNSSEC (DNS Security Extensions) is enabled to authenticate DNS responses and prevent spoofing.\r\n" +
                                  "- Use secure and updated DNS servers to reduce the risk of vulnerabilities.\r\n" +
                                  "- Implement network security measures such as firewalls and intrusion detection systems to monitor and control DNS traffic.\r\n" +
                                  "- Regularly audit DNS logs for unusual activities that could indicate spoofing attempts.\r\n" +
                                  "- Educate users about secure browsing practices and the importance of verifying website authenticity.";

                            Console.WriteLine(systemTimeMsg);
                            Console.WriteLine(message);

                            WriteLog(systemTimeMsg, logFile);
                            WriteLog(message, logFile);
                            // restore the default color
                            Console.ResetColor();
                        }
                    }

                    if (currentCulture.TwoLetterISOLanguageName == "ru")
                    {
                        Console.WriteLine($"Запрошено {query.Domain}, TTL: {answer.TimeToLive} с");

                        if (answer.TimeToLive > 3500)
                        {
                            var currentTime = DateTime.Now;
                            string timeString = currentTime.ToString("HH:mm:ss");

                            // set text color to red
                            Console.ForegroundColor = ConsoleColor.Red;

                            string systemTimeMsg = "Текущее системное время: " + timeString;
                            string message = $"[ПРЕДУПРЕЖДЕНИЕ] Ожидаемый TTL: {query.Ttl}, Фактический TTL: {answer.TimeToLive}. Возможный DNS спуфинг на IP-адресе: IP-адрес источника: {ipPacket.SourceAddress}, IP-адрес назначения: {ipPacket.DestinationAddress}."
                                + "\nРекомендации по предотвращению DNS спуфинга:\r\n" +
                                "- Убедитесь, что DNSSEC (расширения безопасности DNS) включен для аутентификации ответов DNS и предотвращения подделки.\r\n" +
                                "- Используйте безопасные и обновленные DNS-серверы, чтобы снизить риск уязвимостей.\r\n" +
                                "- Внедрите меры сетевой безопасности, такие как брандмауэры и системы обнаружения вторжений, для мониторинга и управления DNS-трафиком.\r\n" +
                                "- Регулярно проверяйте журналы DNS на предмет необычных действий, которые могут указывать на попытки подмены.\r\n" +
                                "- Просвещайте пользователей о методах безопасного просмотра и важности проверки подлинности веб-сайта.";

                            Console.WriteLine(systemTimeMsg);
                            Console.WriteLine(message);

                            WriteLog(systemTimeMsg, logFile);
                            WriteLog(message, logFile);

                            // restore the default color
                            Console.ResetColor();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the lookup is printed and swallowed, so the capture handler
                // keeps running and the flood bookkeeping after this call still executes.
                if (currentCulture.TwoLetterISOLanguageName == "en")
                {
                    Console.WriteLine("Error during DNS query: " + ex.Message);
                }

                if (currentCulture.TwoLetterISOLanguageName == "ru")
                {
                    Console.WriteLine("Ошибка во время DNS-запроса: " + ex.Message);
                }
            }
        }

        // function to handle ARP spoofing and print packet information
        private static void HandleArpSpoofing(PacketCapture e, string logFile)
        {
            // Reparses the raw capture, whether the caller is the dedicated ARP mode or the
            // general handler.
            var packet = PacketDotNet.Packet.ParsePacket(e.GetPacket().LinkLayerType, e.GetPacket().Data);
            var arpPacket = packet.Extract<ArpPacket>();

            if (arpPacket != null)
            {
                var currentTime = DateTime.Now;
                string timeString = currentTime.ToString("HH:mm:ss");                
                PrintLine();

                // Stays null unless the culture is en or ru; it is passed on as the timestamp line
                // for the log.
                string systemTimeMsg = null;

                if (currentCulture.TwoLetterISOLanguageName == "en")
                {
                    systemTimeMsg = "Current system time: " + timeString;
                    Console.WriteLine(systemTimeMsg);
                    // The ARP packet's own ToString is printed before the four address fields.
                    Console.WriteLine($"Received ARP packet: {arpPacket}");
                    Console.WriteLine($"Sender MAC Address: {arpPacket.SenderHardwareAddress}");
                    Console.WriteLine($"Sender IP Address: {arpPacket.SenderProtocolAddress}");
                    Console.WriteLine($"Target MAC Address: {arpPacket.TargetHardwareAddress}");
                    Console.WriteLine($"Target IP Address: {arpPacket.TargetProtocolAddress}");
                }

                if (currentCulture.TwoLetterISOLanguageName == "ru")
                {
                    systemTimeMsg = "Текущее системное время: " + timeString;
                    Console.WriteLine(systemTimeMsg);
                    Console.WriteLine($"Полученный ARP пакет: {arpPacket}");
                    Console.WriteLine($"MAC-адрес отправителя: {arpPacket.SenderHardwareAddress}");
                    Console.WriteLine($"IP-адрес отправителя: {arpPacket.SenderProtocolAddress}");
                    Console.WriteLine($"MAC-адрес получателя: {arpPacket.TargetHardwareAddress}");
                    Console.WriteLine($"IP-адрес получателя: {arpPacket.TargetProtocolAddress}");
                }

                // ensure MAC addresses are valid
                if (arpPacket.SenderHardwareAddress != null && arpPacket.TargetHardwareAddress != null)
                {
                    // monitor the ARP packet for spoofing and unauthorized ARP reply detection
                    MonitorArpPacket(arpPacket, logFile, systemTimeMsg);
                }
            }
        }

        // function to monitor ARP packets for spoofing
        private static void MonitorArpPacket(ArpPacket packet, string logFile, string time)
        {
            // Keys and values are the string forms of the sender addresses; the target fields take
            // no part in detection.
            string ip = packet.SenderProtocolAddress.ToString();
            string mac = packet.SenderHardwareAddress.ToString();
            // The lookup and the insert happen under lockObj, so a check and its insert cannot
            // interleave with another handler touching the ARP table.
            lock (lockObj)
            {
                if (arpTable.ContainsKey(ip))
                {
                    // The first MAC seen for an IP is kept and never replaced. For an IP first
                    // seen with MAC A, a later packet with MAC B alerts, every further B packet
                    // alerts again, and A packets stay silent.
                    if (arpTable[ip] != mac)
                    {
                        // alert for potential ARP spoofing
                        Console.ForegroundColor = ConsoleColor.Red;

                        string message = null;

                        if (currentCulture.TwoLetterISOLanguageName == "en")
                        {
                            message = $"[WARNING] ARP spoofing detected! IP-address: {ip}, Initial MAC-address:{arpTable[ip]}, New MAC-address: {mac}" +
                            "\nRecommendations to prevent ARP spoofing:\n- Implement ARP spoofing detection/prevention mechanisms.\n- Use network segmentation and VLANs to isolate sensitive devices.\n- Monitor network traffic and apply access control policies.";
                            Console.WriteLine(message);
                        }

                        if (currentCulture.TwoLetterISOLanguageName == "ru")
                        {
                            message = $"[ПРЕДУПРЕЖДЕНИЕ] ARP спуфинг обнаружен! IP-адрес: {ip}, Исходный MAC-адрес:{arpTable[ip]}, Новый MAC-адрес: {mac}"  +
                            "\nРекомендации по предотвращению ARP спуфинга:\n- Внедрить механизмы обнаружения/предотвращения подмены ARP.\n- Используйте сегментацию сети и VLAN для изоляции чувствительных устройств.\n- Мониторинг сетевого трафика и применение политик контроля доступа.";
                            Console.WriteLine(message);
                        }

                        // Logged as two lines: the timestamp passed in from HandleArpSpoofing,
                        // then the alert with its recommendations.
                        WriteLog(time, logFile);
                        WriteLog(message, logFile);

                        Console.ResetColor();                      
                    }
                }
                else
                {
                    // add new ARP entry to the table
                    arpTable[ip] = mac;
                }
            }
        }

        // function to handle DHCP spoofing
        private static void HandleDhcpSpoofing(PacketCapture e, string logFile)
        {
            // parse the packet using PacketDotNet
            var packet = PacketDotNet.Packet.ParsePacket(e.GetPacket().LinkLayerType, e.GetPacket().Data);
            var ipPacket = packet.Extract<IPv4Packet>();
            // Extract finds the DHCPv4 layer wherever it sits in the parsed packet; when it is
            // absent, nothing is printed or checked.
            var dhcpPacket = packet.Extract<DhcpV4Packet>();

            // print the packet details to the console if DHCP packet exists and has valid addresses
            if (dhcpPacket != null && ipPacket.SourceAddress != null && ipPacket.DestinationAddress != null)
            {
                var currentTime = DateTime.Now;
                string timeString = currentTime.ToString("HH:mm:ss");
                PrintLine();               

                string systemTimeMsg = null;

                if (currentCulture.TwoLetterISOLanguageName == "en")
                {
                    systemTimeMsg = "Current system time: " + timeString;
                    Console.WriteLine(systemTimeMsg);
                    Console.WriteLine($"Received DHCP packet: {dhcpPacket}");

                    // log the packet options for debugging purposes
                    foreach (var option in dhcpPacket.GetOptions())
                    {
                        // Each option is printed with its type and its raw bytes as
                        // hyphen-separated hex, so bytes 192, 168, 0, 1 print as C0-A8-00-01.
                        Console.WriteLine($"Option Code: {option.OptionType}, Option Data: {BitConverter.ToString(option.Data)}");
                    }
                }

                if (currentCulture.TwoLetterISOLanguageName == "ru")
                {
                    systemTimeMsg = "Текущее системное время: " + timeString;
                    Console.WriteLine(systemTimeMsg);
                    Console.WriteLine($"Полученный DHCP пакет: {dhcpPacket}");

                    // log the packet options for debugging purposes
                    foreach (var option in dhcpPacket.GetOptions())
                    {
                        Console.WriteLine($"Код опции: {option.OptionType}, Данные опции: {BitConverter.ToString(option.Data)}");
                    }
                }

                // process the DHCP packet to check for spoofing
                HandleDhcpPacket(dhcpPacket, systemTimeMsg, logFile);
            }
        }

        // function to handle DHCP packets and verify server ID
        private static void HandleDhcpPacket(DhcpV4Packet dhcpPacket, string time, string logFile)
        {
            // extract DHCP message type option
            var messageTypeOption = dhcpPacket.GetOptions().FirstOrDefault(opt => opt.OptionType == DhcpV4OptionType.DHCPMsgType);
            // A missing or empty message-type option gives 0. A 0 never matches the value 5 (ACK)
            // that updates lastKnownDhcpServerId.
            byte messageType = messageTypeOption != null && messageTypeOption.Data != null && messageTypeOption.Data.Length > 0 ? messageTypeOption.Data[0] : (byte)0;

            // extract DHCP server ID option
            var serverIdOption = dhcpPacket.GetOptions().FirstOrDefault(opt => opt.OptionType == DhcpV4OptionType.DHCPServerId);           
            
            // Each lookup walks GetOptions again; if a packet repeats an option type, the first
            // one wins.
            if (serverIdOption != null)
            {
                // The IPAddress constructor takes the option bytes as they are: 4 bytes give an
                // IPv4 address, 16 an IPv6 one, and any other length throws ArgumentException,
                // ending this call.
                IPAddress serverId = new IPAddress(serverIdOption.Data);

                if (currentCulture.TwoLetterISOLanguageName == "en")
                {
                    // The server ID is printed for every DHCP packet that carries one, before any
                    // comparison.
                    Console.WriteLine($"DHCP Server ID: {serverId}");

                    // check for changes in the DHCP server ID to detect potential DHCP spoofing
                    if (lastKnownDhcpServerId != null && !lastKnownDhcpServerId.Equals(serverId))
                    {
                        // An alert needs an ID already recorded from an ACK and a different ID in
                        // this packet, whatever its message type. Because the ACK update sits in
                        // the else branch, a differing ID never replaces the recorded one: after
                        // an ACK from A, an offer from B alerts, and an ACK from B alerts too,
                        // leaving A recorded.
                        Console.ForegroundColor = ConsoleColor.Red;

                        string message = $"[WARNING] DHCP Server ID has changed! Possible DHCP Spoofing detected. Previous DHCP Server ID: {lastKnownDhcpServerId}, New DHCP Server ID: {serverId}" +
                            "\nRecommendations to mitigate DHCP Spoofing:\r\n" +
                            "- Enable DHCP Snooping on network switches to ensure only trusted DHCP replies are relayed within the network.\r\n" +
                            "- Configure Dynamic ARP Inspection alongside DHCP Snooping to prevent ARP poisoning, which often accompanies DHCP Spoofing.\r\n" +
                            "- Set up IP Source Guard to restrict IP traffic on untrusted interfaces to prevent unauthorized IP addressing.\r\n" +
                            "- Implement a network access control (NAC) system to authenticate devices before they are allowed to access network resources.\r\n" +
                            "- Regularly monitor and audit DHCP traffic and logs for unusual activities or unauthorized DHCP servers.";

                        Console.WriteLine(message);

                        WriteLog(time, logFile);
                        WriteLog(message, logFile);

                        Console.ResetColor();
                    }
                    else if (messageType == (byte)DhcpV4MessageType.Ack)
                    {
                        // only update the trusted DHCP server ID if it is an ACK packet
                        lastKnownDhcpServerId = serverId;
                    }

                    // add to trusted if it is not already there
                    if (!trustedDhcpServers.Contains(serverId))
                    {
                        // The trusted set gains only an ID that matches the recorded one, which
                        // means the server whose ACK set it, on this packet or a later one
                        // carrying the same ID.
                        if (lastKnownDhcpServerId != null && lastKnownDhcpServerId.Equals(serverId))
                        {
                            trustedDhcpServers.Add(serverId);
                        }
                    }
                }

                // Repeats the same checks and state updates with Russian text. At most one of the
                // two language blocks runs, so the server-ID state changes only under an en or ru
                // culture.
                if (currentCulture.TwoLetterISOLanguageName == "ru")
                {
                    Console.WriteLine($"Идентификатор DHCP-сервера: {serverId}");

                    // check for changes in the DHCP server ID to detect potential DHCP spoofing
                    if (lastKnownDhcpServerId != null && !lastKnownDhcpServerId.Equals(serverId))
                    {
                        Console.ForegroundColor = ConsoleColor.Red;

                        string message = $"[ПРЕДУПРЕЖДЕНИЕ] Идентификатор DHCP-сервера изменился! Обнаружен возможный спуфинг DHCP. Предыдущий идентификатор DHCP-сервера: {lastKnownDhcpServerId}, Новый идентификатор DHCP-сервера: {serverId}" +
                            "\nРекомендации по устранению спуфинга DHCP:\r\n" +
                            "- Включите отслеживание DHCP на сетевых коммутаторах, чтобы гарантировать, что в сети передаются только доверенные ответы DHCP.\r\n" +
                            "- Настройте динамическую проверку ARP вместе с отслеживанием DHCP, чтобы предотвратить отравление ARP, которое часто сопровождает подмену DHCP.\r\n" +
                            "- Настройте IP Source Guard, чтобы ограничить IP-трафик на ненадежных интерфейсах и предотвратить несанкционированное IP-адресование.\r\n" +
                            "- Внедрите систему контроля доступа к сети (NAC) для аутентификации устройств, прежде чем им будет разрешен доступ к сетевым ресурсам.\r\n" +
                            "- Регулярно отслеживайте и проверяйте DHCP-трафик и журналы на предмет необычных действий или несанкционированных DHCP-серверов.";

                        Console.WriteLine(message);

                        WriteLog(time, logFile);
                        WriteLog(message, logFile);

                        Console.ResetColor();
                    }
                    else if (messageType == (byte)DhcpV4MessageType.Ack)
                    {
                        // only update the trusted DHCP server ID if it is an ACK packet
                        lastKnownDhcpServerId = serverId;
                    }

                    // add to trusted if it is not already there
                    if (!trustedDhcpServers.Contains(serverId))
                    {
                        if (lastKnownDhcpServerId != null && lastKnownDhcpServerId.Equals(serverId))
                        {
                            trustedDhcpServers.Add(serverId);
                        }
                    }
                }
            }

            // extract DHCP Default Gateway option
            var defaultGatewayOption = dhcpPacket.GetOptions().FirstOrDefault(opt => opt.OptionType == DhcpV4OptionType.Router);
            IPAddress defaultGateway = null;

            // A router option shorter than 4 bytes is ignored and leaves lastKnownGateway as it
            // was.
            if (defaultGatewayOption != null && defaultGatewayOption.Data.Length >= 4)
            {
                // The option may list several routers; only the first four bytes, the first
                // address, are used. Data C0-A8-00-01-C0-A8-00-02 gives 192.168.0.1.
                defaultGateway = new IPAddress(defaultGatewayOption.Data.Take(4).ToArray());


                if (currentCulture.TwoLetterISOLanguageName == "en")
                {
                    Console.WriteLine($"Default Gateway from DHCP: {defaultGateway}");
               
                    // check for changes in the Default Gateway
                    if (lastKnownGateway != null && !defaultGateway.Equals(lastKnownGateway))
                    {
                        // Compares with the previous router option seen in any DHCP message:
                        // gateways A, B, B, A in turn alert on the second and fourth packets.
                        Console.ForegroundColor = ConsoleColor.Red;
                      
                        string message = $"[WARNING] Default gateway has changed! Possible DHCP Spoofing detected. Previous Default gateway: {lastKnownGateway}, New Default gateway: {defaultGateway}"
                           + "\nRecommendations to mitigate DHCP Spoofing:\r\n" +
                         "- Enable DHCP Snooping on network switches to ensure only trusted DHCP replies are relayed within the network.\r\n" +
                         "- Configure Dynamic ARP Inspection alongside DHCP Snooping to prevent ARP poisoning, which often accompanies DHCP Spoofing.\r\n" +
                         "- Set up IP Source Guard to restrict IP traffic on untrusted interfaces to prevent unauthorized IP addressing.\r\n" +
                         "- Implement a network access control (NAC) system to authenticate devices before they are allowed to access network resources.\r\n" +
                         "- Regularly monitor and audit DHCP traffic and logs for unusual activities or unauthorized DHCP servers.";

                        Console.WriteLine(message);

                        WriteLog(time, logFile);
                        WriteLog(message, logFile);

                        Console.ResetColor();
                    }
                }

                if (currentCulture.TwoLetterISOLanguageName == "ru")
                {
                    // Same gateway check with Russian text; it reads lastKnownGateway before the
                    // shared update below.
                    Console.WriteLine($"Шлюз по умолчанию от DHCP: {defaultGateway}");

                    // check for changes in the Default Gateway
                    if (lastKnownGateway != null && !defaultGateway.Equals(lastKnownGateway))
                    {
                        Console.ForegroundColor = ConsoleColor.Red;

                        string message = $"[ПРЕДУПРЕЖДЕНИЕ] Шлюз по умолчанию изменился! Обнаружен возможный спуфинг DHCP. Предыдущий шлюз по умолчанию: {lastKnownGateway}, Новый шлюз по умолчанию: {defaultGateway}"
                           + "\nРекомендации по устранению спуфинга DHCP:\r\n" +
                         "- Включите отслеживание DHCP на сетевых коммутаторах, чтобы гарантировать, что в сети передаются только доверенные ответы DHCP.\r\n" +
                         "- Настройте динамическую проверку ARP вместе с отслеживанием DHCP, чтобы предотвратить отравление ARP, которое часто сопровождает подмену DHCP.\r\n" +
                         "- Настройте IP Source Guard, чтобы ограничить IP-трафик на ненадежных интерфейсах и предотвратить несанкционированное IP-адресование.\r\n" +
                         "- Внедрите систему контроля доступа к сети (NAC) для аутентификации устройств, прежде чем им будет разрешен доступ к сетевым ресурсам.\r\n" +
                         "- Регулярно отслеживайте и проверяйте DHCP-трафик и журналы на предмет необычных действий или несанкционированных DHCP-серверов.";

                        Console.WriteLine(message);

                        WriteLog(time, logFile);
                        WriteLog(message, logFile);

                        Console.ResetColor();
                    }
                }
                // Stored outside the language blocks, so the gateway is tracked under every
                // culture, and after an alert the new value becomes the reference.
                lastKnownGateway = defaultGateway;
            }
        }    

        // function to handle ICMP redirecting
        private static void HandleIcmpRedirects(PacketCapture e, string logFile)
        {
            // Reparses the capture; only the IPv4 layer and its direct payload are examined.
            var packet = PacketDotNet.Packet.ParsePacket(e.GetPacket().LinkLayerType, e.GetPacket().Data);
            var ipPacket = packet.Extract<IPv4Packet>();
            // Null when the IPv4 payload is not ICMP; the packet is still printed below, with an
            // empty ICMP value.
            var icmpPacket = ipPacket?.PayloadPacket as IcmpV4Packet;

            if (ipPacket.SourceAddress != null && ipPacket.DestinationAddress != null)
            {
                if (currentCulture.TwoLetterISOLanguageName == "en")
                {
                    var currentTime = DateTime.Now;
                    string timeString = currentTime.ToString("HH:mm:ss");
                    string systemTimeMsg = "Current system time: " + timeString;
                    PrintLine(); // draw line at the top for clarity

                    // print the received IP packet and ICMP packet
                    Console.WriteLine(systemTimeMsg);
                    Console.WriteLine($"Received IP packet: {ipPacket}");
                    // TypeCode holds the ICMP type in its high byte and the code in its low byte,
                    // so shifting right by 8 yields the type: redirect type 5 with code 1 is
                    // 0x0501, giving 5. The alert also needs an IP TTL of exactly 255; a redirect
                    // with any other TTL is printed but not flagged.
                    Console.WriteLine($"ICMP Packet: {icmpPacket}");

                    // check for ICMP redirect type (type=5, any code) and TTL=255
                    if (icmpPacket != null && ((ushort)icmpPacket.TypeCode >> 8) == 5 && ipPacket.TimeToLive == 255)
                    {
                        // alert for potential ICMP redirect attack
                        Console.ForegroundColor = ConsoleColor.Red;

                        // The alert embeds every byte of the ICMP packet as hyphen-separated hex
                        // after the addresses and TTL.
                        string message = $"[WARNING] ICMP Redirect detected from {ipPacket.SourceAddress} to {ipPacket.DestinationAddress}" +
                                   $"\nTTL: {ipPacket.TimeToLive}\nData: {BitConverter.ToString(icmpPacket.Bytes)}" +
                                    "\nRecommendations to mitigate ICMP Redirect attacks:\r\n" +
                                  "- Disable ICMP Redirect acceptance on all network devices unless absolutely necessary. This can be configured in network device settings.\r\n" +
                                  "- Implement stringent firewall rules to block or restrict ICMP Redirect packets from untrusted sources.\r\n" +
                                  "- Use secure network protocols like IPSec to encrypt data packets, which also provides integrity checks to prevent manipulation.\r\n" +
                                  "- Regularly update and patch network devices to address any security vulnerabilities that could be exploited via ICMP attacks.\r\n" +
                                  "- Monitor network traffic for unusual ICMP activity or unauthorized changes to routing tables.";

                        Console.WriteLine(message);

                        WriteLog(systemTimeMsg, logFile);
                        WriteLog(message, logFile);
                        Console.ResetColor();
                    }
                }

                // Same printing and redirect test with Russian text; at most one of the two blocks
                // runs for a packet.
                if (currentCulture.TwoLetterISOLanguageName == "ru")
                {
                    var currentTime = DateTime.Now;
                    string timeString = currentTime.ToString("HH:mm:ss");
                    string systemTimeMsg = "Текущее системное время: " + timeString;
                    PrintLine(); // draw line at the top for clarity

                    // print the received IP packet and ICMP packet
                    Console.WriteLine(systemTimeMsg);
                    Console.WriteLine($"Полученный IP пакет: {ipPacket}");
                    Console.WriteLine($"ICMP пакет: {icmpPacket}");

                    // check for ICMP redirect type (type=5, any code) and TTL=255
                    if (icmpPacket != null && ((ushort)icmpPacket.TypeCode >> 8) == 5 && ipPacket.TimeToLive == 255)
                    {
                        // alert for potential ICMP redirect attack
                        Console.ForegroundColor = ConsoleColor.Red;

                        string message = $"[ПРЕДУПРЕЖДЕНИЕ] ICMP перенаправление обнаружено от {ipPacket.SourceAddress} к {ipPacket.DestinationAddress}" +
                                   $"\nВремя жизни пакета (TTL): {ipPacket.TimeToLive}\nДанные: {BitConverter.ToString(icmpPacket.Bytes)}" +
                                    "\nРекомендации по устранению атак ICMP Redirect:\r\n" +
                                  "- Отключите прием ICMP Redirect на всех сетевых устройствах, если это не является абсолютно необходимым. Это можно настроить в настройках сетевого устройства.\r\n" +
                                  "- Внедрите строгие правила брандмауэра для блокировки или ограничения пакетов перенаправления ICMP из ненадежных источников.\r\n" +
                                  "- Используйте безопасные сетевые протоколы, такие как IPSec, для шифрования пакетов данных, что также обеспечивает проверку целостности для предотвращения манипуляций.\r\n" +
                                  "- Регулярно обновляйте и исправляйте сетевые устройства для устранения любых уязвимостей безопасности, которые могут быть использованы с помощью атак ICMP.\r\n" +
                                  "- Мониторинг сетевого трафика на предмет необычной активности ICMP или несанкционированных изменений в таблицах маршрутизации.";

                        Console.WriteLine(message);

                        WriteLog(systemTimeMsg, logFile);
                        WriteLog(message, logFile);
                        Console.ResetColor();
                    }
                }
            }
        }

        // function to check if the IP address is local
        private static bool IsInternalIPAddress(IPAddress ipAddress)
        {
            string internalPrefix1 = "192.168.1.";
            string internalPrefix2 = "192.168.0.";
            return ipAddress.ToString().StartsWith(internalPrefix1) || ipAddress.ToString().StartsWith(internalPrefix2);
        }

        // function to print a line equal to the console window size
        private static void PrintLine()
        {
            // Width is read on every call, so the separator follows the current window size.
            int consoleWidth = Console.WindowWidth;
            Console.WriteLine(new string('-', consoleWidth));
        }


    }
}
