/*
 * Tests of the DNS check against the test network's dnsmasq. The program is given a domain, and a
 * captured query is resent until the lookup result with its TTL is shown. The tests check for a
 * warning when the TTL is above 3500, a fresh prompt for a domain without a dot, an exit when
 * input closes at that prompt, and a flooding warning that depends on a per-name time window.
 */
using System;
using System.Threading;
using Xunit;

namespace NetworkAnalysis.Tests
{
    // run.sh's dnsmasq serves long.test with TTL 3600 and short.test with TTL 300
    public class DnsTests
    {
        [Fact]
        public void WarnsOfARecordTtlOver3500()
        {
            using var analyzer = new Analyzer();
            // 3600 is above 3500, so the warning is expected.
            analyzer.Start($"-p 53 --chckdns long.test --log {analyzer.LogFile}");
            analyzer.SendUntilShown(Frames.DnsQuery("www.example.test"), "Queried long.test, TTL: 3600 s");
            analyzer.WaitFor("[WARNING] Expected TTL");
            analyzer.WaitForLog("[WARNING] Expected TTL");
        }

        [Fact]
        public void AsksForACorrectDomainAndGivesNoWarningUnder3500()
        {
            using var analyzer = new Analyzer();
            // "nodot" has no dot, so the program asks for a domain instead.
            analyzer.Start("-p 53 --chckdns nodot");
            analyzer.WaitFor("Please enter a domain for DNS spoofing check:");
            analyzer.Type("short.test");
            // 300 is below 3500, so no warning should follow.
            analyzer.SendUntilShown(Frames.DnsQuery("www.example.test"), "Queried short.test, TTL: 300 s");
            analyzer.Send(Frames.DnsQuery("next.example.test"));
            // The output is read once the second query's line is shown, and it must hold no
            // warning of any kind.
            Assert.DoesNotContain("[WARNING]", analyzer.WaitFor("DNS Query: next.example.test,"));
        }

        [Fact]
        public void EndsWhenTheInputEndsAtTheDomainPrompt()
        {
            using var analyzer = new Analyzer();
            analyzer.Start("-p 53 --chckdns nodot");
            analyzer.WaitFor("Please enter a domain for DNS spoofing check:");
            // Stdin is closed at the prompt; the result is true only if the process exits within
            // the 20 s limit.
            Assert.True(analyzer.EndInput());
        }

        [Fact]
        public void WarnsOfFloodingWithin3SecondsOfTheWindowStart()
        {
            using var analyzer = new Analyzer();
            analyzer.Start("-p 53 --chckdns short.test");
            analyzer.SendUntilShown(Frames.DnsQuery("start.example.test"), "DNS Query: start.example.test,");

            // 12 queries are each shown once, and are no flood
            for (int i = 0; i < 12; i++)
            {
                analyzer.Send(Frames.DnsQuery("flood.example.test"));
            }
            // The fence query is sent after the 12, so its line marks where all of them should
            // already be shown.
            analyzer.Send(Frames.DnsQuery("fence.example.test"));
            string output = analyzer.WaitFor("DNS Query: fence.example.test,");
            Assert.Equal(12, Analyzer.Count(output, "DNS Query: flood.example.test,"));
            Assert.DoesNotContain("Potential DNS flooding", output);

            // a burst more than 3 s after the name was first seen starts a new window
            Thread.Sleep(TimeSpan.FromSeconds(3.5));
            // 60 sends within the new window: the warning is checked at the 50th request.
            for (int i = 0; i < 60; i++)
            {
                analyzer.Send(Frames.DnsQuery("flood.example.test"));
            }
            analyzer.WaitFor("DNS Query flood.example.test has been requested 50 times");
        }
    }
}
