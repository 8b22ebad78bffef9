/*
 * Builds hosts text from two Core.Addition calls and checks that Extensions.Groups returns each
 * session's id, names and UTC end, and that Signature depends on the end time.
 */
using System;
using System.Linq;
using Xunit;

namespace Pauza.Tests
{
    public class HomeTests
    {
        [Fact]
        public void GroupsListEverySessionWithItsNamesAndEnd()
        {
            var a = new DateTime(2027, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            var b = a.AddDays(3);
            string text = "127.0.0.1 localhost\r\n";
            // Addition receives the existing text and returns only the bytes to append.
            text += Core.Latin.GetString(Core.Addition(text, new[] { "a.example", "www.a.example" }, new string('a', 32), a));
            // With separate set, b.example forms its own group instead of joining the first
            // session's.
            text += Core.Latin.GetString(Core.Addition(text, new[] { "b.example" }, new string('b', 32), b, separate: true));
            var groups = Extensions.Groups(text);
            Assert.Equal(new[] { new string('a', 32), new string('b', 32) }, groups.Select(g => g.Id));
            Assert.Equal(new[] { "a.example", "www.a.example" }, groups[0].Names);
            Assert.Equal(new[] { "b.example" }, groups[1].Names);
            Assert.Equal(b, groups[1].End);
            Assert.Equal(DateTimeKind.Utc, groups[1].End.Kind);
            string before = Extensions.Signature(groups);
            // A one-second change must alter the signature, so it covers the end down to the
            // second.
            groups[1].End = b.AddSeconds(1);
            Assert.NotEqual(before, Extensions.Signature(groups));
        }
    }
}
