/*
 * Tests Block.Lookup, which builds a text report for one IP from an injected local lookup and
 * history fetch, and Neighbors.Parse, which turns a JSON reply into other names for that IP. The
 * first test also counts history queries across calls to find the point where Lookup stops making
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace Pauza.Tests
{
    public class ReviewTests
    {
        const string A = "93.184.216.34";

        // The only test that calls Block.Lookup, so it owns the process-wide history slots.
        [Fact]
        public void LookupDescribesOtherDomainsAndLimitsHistoryQueries()
        {
            var plan = Block.Unpack("a.example,www.a.example", A, "0;0");
            int fetched = 0;
            // fetched counts history queries for the limit check below.
            Func<string, string[], Dictionary<string, string>> fetch = (ip, blocked) =>
            {
                fetched++;
                return new Dictionary<string, string> { { "news.example", "история DNS · 01.01.2026" }, { "a.example", "история DNS" } };
            };
            // a.example is already in the plan, so only the other names are listed, and a history
            // note is appended when both sources know a name.
            string text = Block.Lookup(plan, A, CancellationToken.None, (ip, blocked) => new[] { "cdn.example", "news.example" }, fetch);
            Assert.Equal(A + "\r\na.example, www.a.example\r\nДругие домены (2)\r\n  cdn.example\r\n  news.example · история DNS · 01.01.2026", text);

            // Both sources failing produce notes in the text instead of an exception.
            text = Block.Lookup(plan, A, CancellationToken.None, (ip, blocked) => throw new Exception(), (ip, blocked) => throw new IOException());
            Assert.Contains("Другие домены не найдены", text);
            Assert.Contains("История DNS недоступна.", text);
            Assert.Contains("Локальный кеш DNS недоступен.", text);

            // The two calls above plus these eight make ten lookups; the failing fetch took one of
            // them, so fetched reaches 9.
            for (int i = 2; i < 10; i++) Block.Lookup(plan, A, CancellationToken.None, (ip, blocked) => new string[0], fetch);
            Assert.Equal(9, fetched);
            // The eleventh lookup makes no history query and reports history as unavailable.
            text = Block.Lookup(plan, A, CancellationToken.None, (ip, blocked) => new string[0], fetch);
            Assert.Equal(9, fetched);
            Assert.Contains("История DNS недоступна.", text);
        }

        static Stream Json(string s) { return new MemoryStream(Encoding.UTF8.GetBytes(s)); }

        [Fact]
        public void ParseKeepsMatchingRecordsOnce()
        {
            // Parse lowercases the query, strips its trailing dot and accepts "A" in either case.
            // news.example appears twice but yields one entry, with the date taken from the record
            // that has a nonzero timestamp. The AAAA record, the other IP, the blocked name and
            // the IP-literal query are all dropped.
            var names = Neighbors.Parse(Json("{\"responseCode\":200,\"data\":[" +
                "{\"query\":\"News.Example.\",\"answer\":\"93.184.216.34\",\"rrtype\":\"A\",\"lastSeenTimestamp\":1767225600000}," +
                "{\"query\":\"news.example\",\"answer\":\"93.184.216.34\",\"rrtype\":\"a\",\"lastSeenTimestamp\":0}," +
                "{\"query\":\"six.example\",\"answer\":\"93.184.216.34\",\"rrtype\":\"aaaa\"}," +
                "{\"query\":\"other.example\",\"answer\":\"93.184.216.35\",\"rrtype\":\"a\"}," +
                "{\"query\":\"a.example\",\"answer\":\"93.184.216.34\",\"rrtype\":\"a\"}," +
                "{\"query\":\"1.2.3.4\",\"answer\":\"93.184.216.34\",\"rrtype\":\"a\"}," +
                "{\"query\":\"plain.example\",\"answer\":\"93.184.216.34\",\"rrtype\":\"a\"}]}"), A, new[] { "a.example" });
            Assert.Equal(new Dictionary<string, string> { { "news.example", "история DNS · 01.01.2026" }, { "plain.example", "история DNS" } }, names);
            // A response code other than 200, or a reply without data, throws IOException.
            Assert.Throws<IOException>(() => Neighbors.Parse(Json("{\"responseCode\":402,\"data\":[]}"), A, new string[0]));
            Assert.Throws<IOException>(() => Neighbors.Parse(Json("{\"responseCode\":200}"), A, new string[0]));
        }
    }
}
