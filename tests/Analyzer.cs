using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PacketDotNet;
using PacketDotNet.Utils;
using SharpPcap;
using Xunit;

// all tests capture on one veth pair, so they run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetworkAnalysis.Tests
{
    // runs the built program as a user runs it, in the test network that run.sh makes
    sealed class Analyzer : IDisposable
    {
        // the veth ends made by run.sh: the program captures on one, the tests send on the other
        const string CaptureEnd = "nacap";
        const string SendEnd = "nasend";
        // how long any wait for the program lasts
        static readonly TimeSpan TimeLimit = TimeSpan.FromSeconds(20);

        readonly Process process;
        readonly StringBuilder output = new StringBuilder();
        ILiveDevice sender;

        public string LogFile { get; } = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");

        public Analyzer(string lang = "en_US.UTF-8")
        {
            var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "NetworkAnalyzer.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            info.Environment["LANG"] = lang;
            info.Environment.Remove("LC_ALL");
            info.Environment.Remove("LC_MESSAGES");
            process = Process.Start(info);

            // read characters, not lines: some prompts end without a newline
            Task.Run(() =>
            {
                var buffer = new char[4096];
                int count;
                while ((count = process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (output)
                    {
                        output.Append(buffer, 0, count);
                    }
                }
            });
        }

        public string Output
        {
            get
            {
                lock (output)
                {
                    return output.ToString();
                }
            }
        }

        // the number the program prints beside the capture end
        public string Interface => Regex.Match(WaitFor($": {CaptureEnd}\n"), $@"^(\d+): {CaptureEnd}$", RegexOptions.Multiline).Groups[1].Value;

        public void Type(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        // types the arguments at the program's first prompt, with -i set to the capture end
        public void Start(string arguments)
        {
            Type($"-i {Interface} {arguments}");
        }

        // closes the program's input: true when the program then ends within the time limit
        public bool EndInput()
        {
            process.StandardInput.Close();
            return process.WaitForExit(TimeLimit);
        }

        public static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        // waits until the output shows the text the given number of times
        public string WaitFor(string text, int times = 1)
        {
            return WaitUntil(() => Output, text, times);
        }

        public string WaitForLog(string text)
        {
            return WaitUntil(() => File.Exists(LogFile) ? File.ReadAllText(LogFile) : "", text, 1);
        }

        static string WaitUntil(Func<string> read, string text, int times)
        {
            var end = DateTime.Now + TimeLimit;
            string seen;
            while (Count(seen = read(), text) < times)
            {
                if (DateTime.Now > end)
                {
                    Assert.Fail($"'{text}' not shown {times} times in:\n{seen}");
                }
                Thread.Sleep(50);
            }
            return seen;
        }

        public void Send(byte[] frame)
        {
            if (sender == null)
            {
                sender = CaptureDeviceList.New().First(device => device.Name == SendEnd);
                sender.Open();
            }
            sender.SendPacket(frame);
        }

        // capture starts a moment after the list is printed: sends the frame until it is shown
        public void SendUntilShown(byte[] frame, string text)
        {
            var end = DateTime.Now + TimeLimit;
            do
            {
                Send(frame);
                var shown = DateTime.Now.AddMilliseconds(500);
                while (DateTime.Now < shown)
                {
                    if (Output.Contains(text))
                    {
                        return;
                    }
                    Thread.Sleep(20);
                }
            }
            while (DateTime.Now < end);
            Assert.Fail($"'{text}' not shown in:\n{Output}");
        }

        public void Dispose()
        {
            sender?.Close();
            if (!process.HasExited)
            {
                process.Kill();
            }
            process.WaitForExit();
            File.Delete(LogFile);
        }
    }

    // frames built in code, with addresses that stay in the test network
    static class Frames
    {
        static readonly PhysicalAddress From = PhysicalAddress.Parse("02-00-00-00-00-01");
        static readonly PhysicalAddress To = PhysicalAddress.Parse("02-00-00-00-00-02");

        static byte[] Ethernet(Packet payload, EthernetType type, PhysicalAddress source = null)
        {
            var ethernet = new EthernetPacket(source ?? From, To, type) { PayloadPacket = payload };
            ethernet.UpdateCalculatedValues();
            return ethernet.Bytes;
        }

        public static byte[] ArpReply(string ip, string mac)
        {
            var senderMac = PhysicalAddress.Parse(mac);
            var arp = new ArpPacket(ArpOperation.Response, To, IPAddress.Parse("192.0.2.200"), senderMac, IPAddress.Parse(ip));
            return Ethernet(arp, EthernetType.Arp, senderMac);
        }

        public static byte[] IPv4(string source, string destination, Packet payload, byte ttl = 64)
        {
            var ip = new IPv4Packet(IPAddress.Parse(source), IPAddress.Parse(destination)) { PayloadPacket = payload, TimeToLive = ttl };
            ip.UpdateCalculatedValues();
            return Ethernet(ip, EthernetType.IPv4);
        }

        public static byte[] IPv6(string source, string destination, Packet payload)
        {
            var ip = new IPv6Packet(IPAddress.Parse(source), IPAddress.Parse(destination)) { PayloadPacket = payload };
            ip.UpdateCalculatedValues();
            return Ethernet(ip, EthernetType.IPv6);
        }

        public static UdpPacket Udp(ushort source, ushort destination, byte[] data)
        {
            return new UdpPacket(source, destination) { PayloadData = data };
        }

        // a host redirect: type 5, code 1, the gateway, then the start of the first datagram
        public static byte[] IcmpRedirect(byte ttl)
        {
            var bytes = new byte[36];
            bytes[0] = 5;
            bytes[1] = 1;
            IPAddress.Parse("192.0.2.1").GetAddressBytes().CopyTo(bytes, 4);
            bytes[8] = 0x45;
            return IPv4("192.0.2.1", "192.0.2.20", new IcmpV4Packet(new ByteArraySegment(bytes)), ttl);
        }

        // a DNS header and one question for the name
        public static byte[] DnsPayload(string name, bool answer = false)
        {
            var bytes = new byte[] { 0x12, 0x34, (byte)(answer ? 0x81 : 0x01), 0x00, 0, 1, 0, 0, 0, 0, 0, 0 }.ToList();
            foreach (var label in name.Split('.'))
            {
                bytes.Add((byte)label.Length);
                bytes.AddRange(Encoding.ASCII.GetBytes(label));
            }
            bytes.AddRange(new byte[] { 0, 0, 1, 0, 1 });
            return bytes.ToArray();
        }

        public static byte[] DnsQuery(string name)
        {
            return IPv4("192.0.2.53", "198.51.100.53", Udp(40000, 53, DnsPayload(name)));
        }

        // a DHCP reply from the server: message type, server ID and router options
        public static byte[] Dhcp(byte messageType, string server)
        {
            var address = IPAddress.Parse(server).GetAddressBytes();
            var bytes = new byte[236].ToList();
            bytes[0] = 2;
            bytes[1] = 1;
            bytes[2] = 6;
            bytes.AddRange(new byte[] { 99, 130, 83, 99, 53, 1, messageType, 54, 4 });
            bytes.AddRange(address);
            bytes.AddRange(new byte[] { 3, 4 });
            bytes.AddRange(address);
            bytes.Add(255);
            return IPv4(server, "255.255.255.255", Udp(67, 68, bytes.ToArray()));
        }
    }
}
