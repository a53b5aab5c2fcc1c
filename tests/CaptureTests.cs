/*
 * Each test starts the program with a filter and a check option, sends built frames on the send
 * end, and checks the printed text and, where --log is given, the log file. A frame that should
 * not warn is sent repeatedly until capture is live. Then the frame that should warn is sent once,
 * so a warning count of exactly 1 shows the repeats caused none.
 */
using PacketDotNet;
using Xunit;

namespace NetworkAnalysis.Tests
{
    public class CaptureTests
    {
        [Theory]
        [InlineData("en_US.UTF-8", "[WARNING] ARP spoofing detected!")]
        [InlineData("ru_RU.UTF-8", "[ПРЕДУПРЕЖДЕНИЕ] ARP спуфинг обнаружен!")]
        public void WarnsOfArpSpoofing(string lang, string warning)
        {
            // The theory runs once per LANG value, and the warning text is expected in that
            // language.
            using var analyzer = new Analyzer(lang);
            analyzer.Start($"-p arp --chckarp --log {analyzer.LogFile}");
            // The capture is known to be live when the sender MAC appears in its hyphen-free form.
            analyzer.SendUntilShown(Frames.ArpReply("192.0.2.10", "02-00-00-00-00-0A"), "02000000000A");
            // Same IP address, new MAC: a second binding for 192.0.2.10.
            analyzer.Send(Frames.ArpReply("192.0.2.10", "02-00-00-00-00-0B"));

            // the replies from the first MAC gave none
            Assert.Equal(1, Analyzer.Count(analyzer.WaitFor(warning), warning));
            // The log is checked separately, with its own wait, because the file is read from
            // disk.
            analyzer.WaitForLog(warning);
        }

        [Fact]
        public void WarnsOfIcmpRedirectsWithTtl255()
        {
            using var analyzer = new Analyzer();
            analyzer.Start($"-p icmp --chckicmp --log {analyzer.LogFile}");
            analyzer.SendUntilShown(Frames.IcmpRedirect(64), "ICMP Packet:");
            analyzer.Send(Frames.IcmpRedirect(255));

            // the redirects with TTL 64 gave none
            string warning = "[WARNING] ICMP Redirect detected from 192.0.2.1 to 192.0.2.20";
            Assert.Equal(1, Analyzer.Count(analyzer.WaitFor(warning), warning));
            analyzer.WaitForLog(warning);
        }

        [Fact]
        public void ShowsAllTraffic()
        {
            using var analyzer = new Analyzer();
            analyzer.Start("-p all");
            analyzer.SendUntilShown(Frames.IPv4("192.168.1.5", "198.51.100.1", new TcpPacket(1234, 80)), "Source Port: 1234, Destination Port: 80");
            // UDP to port 1900 with an M-SEARCH line is expected to be shown as SSDP data.
            analyzer.Send(Frames.IPv4("192.0.2.5", "198.51.100.19", Frames.Udp(5000, 1900, System.Text.Encoding.UTF8.GetBytes("M-SEARCH * HTTP/1.1\r\n"))));
            analyzer.Send(Frames.DnsQuery("all.example.test"));
            analyzer.Send(Frames.IPv6("2001:db8::1", "2001:db8::2", Frames.Udp(7, 9, new byte[] { 1 })));
            analyzer.Send(Frames.ArpReply("192.0.2.30", "02-00-00-00-00-0C"));
            analyzer.Send(Frames.ArpReply("192.0.2.30", "02-00-00-00-00-0D"));

            // The spoofing warning comes from the last two frames sent, so the output is read only
            // after it appears.
            analyzer.WaitFor("[WARNING] ARP spoofing detected!");
            string output = analyzer.Output;
            Assert.Contains("Received IP packet", output);
            Assert.Contains("Internal IP packet: Source IP: 192.168.1.5, Destination IP: 198.51.100.1", output);
            Assert.Contains("SSDP Data: M-SEARCH * HTTP/1.1", output);
            Assert.Contains("DNS Query: all.example.test,", output);
            Assert.Contains("Received IPv6 packet", output);
            Assert.Contains("UDP Source Port: 7, Destination Port: 9", output);
        }

        [Fact]
        public void WarnsWhenTheDhcpServerOrGatewayChanges()
        {
            using var analyzer = new Analyzer();
            // Message type 5 is a DHCP ACK and 2 is an OFFER. Frames.Dhcp puts the same address in
            // the server ID and router options, so changing the server changes both.
            analyzer.Start($"-p 67 --chckdhcp --log {analyzer.LogFile}");
            analyzer.SendUntilShown(Frames.Dhcp(5, "192.0.2.1"), "DHCP Server ID: 192.0.2.1");
            analyzer.Send(Frames.Dhcp(5, "192.0.2.1"));
            // Waiting for the second ACK to be shown before sending the changed server keeps the
            // three frames in order.
            analyzer.WaitFor("DHCP Server ID: 192.0.2.1", 2);
            analyzer.Send(Frames.Dhcp(2, "192.0.2.99"));

            string server = "[WARNING] DHCP Server ID has changed!";
            string gateway = "[WARNING] Default gateway has changed!";
            analyzer.WaitFor(server);
            string output = analyzer.WaitFor(gateway);
            // the second ACK from the same server gave none
            Assert.Equal(1, Analyzer.Count(output, server));
            Assert.Equal(1, Analyzer.Count(output, gateway));
            analyzer.WaitForLog(server);
            analyzer.WaitForLog(gateway);
        }
    }
}
