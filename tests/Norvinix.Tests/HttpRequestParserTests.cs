/*
 * Checks that the request-line decoder returns the request target between the method and the
 * protocol, and returns null when the line has no protocol.
 */
using Norvinix.Util;
using Xunit;

namespace Norvinix.Tests
{
    public class HttpRequestParserTests
    {
        [Fact]
        public void RequestLineGivesItsPath()
        {
            Assert.Equal("/cb?code=1&state=x", new HttpRequestParser("GET /cb?code=1&state=x HTTP/1.1\r\n").HttpDecodeRequestLine());
        }

        [Fact]
        public void LineWithoutProtocolGivesNull()
        {
            Assert.Null(new HttpRequestParser("GET /cb?code=1\r\n").HttpDecodeRequestLine());
        }
    }
}
