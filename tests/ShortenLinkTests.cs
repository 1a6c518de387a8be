/*
 * Checks that ShortenLink, sent to StubServer's shortener, gives a distinct short link on that
 * server for each long link, and that each short link leads back to its own long link.
 */
using Xunit;

namespace CyviRel.SharedLocations.Tests
{
    public class ShortenLinkTests
    {
        [Fact]
        public void EachShortLinkRedirectsToItsOwnLink()
        {
            var standIn = StandIn.Server.BaseAddress;
            var locations = new SharedLocations();
            var first = locations.ShortenLink("http://example.org/a?b=c&d=e");
            var second = locations.ShortenLink("http://example.org/second");

            Assert.NotEqual(first, second);
            Assert.StartsWith(standIn, first);
            Assert.Equal("http://example.org/a?b=c&d=e", (string)StandIn.Get(first));
            Assert.Equal("http://example.org/second", (string)StandIn.Get(second));
        }
    }
}
