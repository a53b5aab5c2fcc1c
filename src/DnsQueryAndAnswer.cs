/*
 * Records a DNS query name with its carrying IPv4 packet's time-to-live.
 */
namespace NetworkAnalysis
{
    using PacketDotNet;

    public class DnsQueryAndAnswer
    {
        public string Domain { get; private set; }
        public int Ttl { get; private set; }

        public DnsQueryAndAnswer(IPv4Packet ipPacket, string dnsQueryName)
        {
            Domain = ExtractDomain(dnsQueryName);
            // This is the IPv4 header hop limit, not a DNS record TTL.
            Ttl = ipPacket.TimeToLive;
        }

        private string ExtractDomain(string dnsQueryName)
        {
            return dnsQueryName;
        }
    }
}
