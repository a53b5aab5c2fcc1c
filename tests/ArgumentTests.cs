/*
 * Drives the program through an Analyzer process to check its argument handling. An out-of-range
 * interface index and an unknown option each lead back to a prompt, and an unknown filter value is
 * asked for again until one is accepted. The DNS name extraction is also called directly on
 * payloads built by Frames.DnsPayload, including a truncated one.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace NetworkAnalysis.Tests
{
    public class ArgumentTests
    {
        [Fact]
        public void ListsInterfacesAndAsksAgainForBadArguments()
        {
            using var analyzer = new Analyzer();
            // The numbered interface list is printed before the first prompt, so the text returned
            // here holds every list line.
            string list = analyzer.WaitFor("Enter command line arguments");
            var numbers = Regex.Matches(list, @"^(\d+): ", RegexOptions.Multiline);
            // Numbering starts at 1, and numbers.Count gives the top of the range that the error
            // message below must name.
            Assert.Equal("1", numbers[0].Groups[1].Value);

            analyzer.Type("-i 99 -p all");
            analyzer.WaitFor($"Invalid interface index: 99. Available interfaces are from 1 to {numbers.Count}.");
            // The count is 2: the first prompt plus the one repeated after the bad index.
            analyzer.WaitFor("Enter command line arguments", 2);

            // Interface waits for the capture end's list line, which is already in the output, so
            // it returns at once.
            analyzer.Type($"-i {analyzer.Interface} --bogus");
            analyzer.WaitFor("Enter new command line arguments or type 'exit' to close:");
            analyzer.Type("exit");
            analyzer.WaitFor("Exiting program.");
        }

        [Fact]
        public void AsksForFilterOptionsUntilAKnownOne()
        {
            using var analyzer = new Analyzer();
            analyzer.Start("-p udp");
            analyzer.WaitFor("Enter correct filter options:");
            analyzer.Type("tcp");
            // The count is 2 because both udp and tcp were refused; arp is accepted, and the
            // captured ARP frame proves it.
            analyzer.WaitFor("Enter correct filter options:", 2);
            analyzer.Type("arp");
            analyzer.SendUntilShown(Frames.ArpReply("192.0.2.7", "02-00-00-00-00-07"), "Received ARP packet");
        }

        [Fact]
        public void ExtractsTheQueryNameOfQueriesAndAnswers()
        {
            Assert.Equal(("www.example.test", false), NetworkAnalyzer.ExtractDnsQueryName(Frames.DnsPayload("www.example.test")));
            // Byte 2 of the header is 0x01 for a query and 0x81 for an answer, and only the high
            // bit differs.
            Assert.Equal(("www.example.test", true), NetworkAnalyzer.ExtractDnsQueryName(Frames.DnsPayload("www.example.test", answer: true)));

            // the second label says 10 bytes, but only 2 follow
            byte[] truncated = Frames.DnsPayload("abc.xy")[..18];
            // Index 16 is the second label's length byte: 12 header bytes, then the length 3 and
            // "abc". The call must return, not throw, with the first label read.
            truncated[16] = 10;
            var (name, isAnswer) = NetworkAnalyzer.ExtractDnsQueryName(truncated);
            Assert.StartsWith("abc", name);
            Assert.False(isAnswer);
        }
    }
}
