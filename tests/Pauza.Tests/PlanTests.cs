/*
 * Tests how Block.Resolve builds a plan from user input and an injected resolver, that Pack and
 * Unpack round-trip it, which forged packed fields Unpack refuses, and how Core.Domains normalises
 * or rejects names.
 */
using System;
using System.Linq;
using Xunit;

namespace Pauza.Tests
{
    public class PlanTests
    {
        const string A = "93.184.216.34", B = "151.101.1.69";

        [Fact]
        public void ResolvedPlanSurvivesPackAndUnpack()
        {
            var plan = Block.Resolve("Example.com, https://blocked.example/path", name =>
                name == "example.com" ? new[] { A, A } : name == "www.example.com" ? new[] { A, B } : name == "blocked.example" ? throw new Exception() : new string[0]);
            Assert.Equal(new[] { "blocked.example", "example.com", "www.blocked.example", "www.example.com" }, plan.Names);
            Assert.Equal(new[] { "blocked.example", "www.blocked.example" }, plan.Missing);
            // Duplicate answers collapse, so the A, A answer adds A only once.
            Assert.Equal(new[] { B, A }, plan.Ips);
            // Sites lists the names that resolved to the given IP.
            Assert.Equal(new[] { "example.com", "www.example.com" }, plan.Sites(A));
            // Pack emits three space-separated fields in the order Unpack takes them.
            string[] parts = plan.Pack().Split(' ');
            var back = Block.Unpack(parts[0], parts[1], parts[2]);
            Assert.Equal(plan.Names, back.Names);
            Assert.Equal(plan.Ips, back.Ips);
            Assert.Equal(plan.Addresses, back.Addresses);
        }

        [Fact]
        public void ResolveWithoutPublicAddressesThrows()
        {
            Assert.Throws<Exception>(() => Block.Resolve("example.com", name => new string[0]));
        }

        [Fact]
        public void PublicAddressesBeside192ReservedRangesAreKept()
        {
            // Addresses just outside the reserved 192 blocks are kept, while those inside them
            // leave no usable address and Resolve throws.
            Assert.Equal(new[] { "192.0.43.10", "192.88.1.1" }, Block.Resolve("example.com", name => new[] { "192.0.43.10", "192.88.1.1" }).Ips);
            foreach (string reserved in new[] { "192.0.0.8", "192.0.2.1", "192.88.99.1" })
                Assert.Throws<Exception>(() => Block.Resolve("example.com", name => new[] { reserved }));
        }

        [Fact]
        public void UnpackRefusesTamperedPlans()
        {
            // Refused cases in turn: names out of order, two IPs where the indexes use only the
            // first, an index past the IP list, fewer index entries than names, and a private
            // address.
            Assert.ThrowsAny<Exception>(() => Block.Unpack("b.example,a.example", A, "0;0"));
            Assert.ThrowsAny<Exception>(() => Block.Unpack("a.example,b.example", A + "," + B, "0;0"));
            Assert.ThrowsAny<Exception>(() => Block.Unpack("a.example,b.example", A, "0;1"));
            Assert.ThrowsAny<Exception>(() => Block.Unpack("a.example,b.example", A, "0"));
            Assert.ThrowsAny<Exception>(() => Block.Unpack("a.example", "10.0.0.1", "0"));
        }

        [Fact]
        public void DomainsNormaliseAndRefuse()
        {
            // Scheme, port, path and query are dropped, a trailing dot is removed, case is folded,
            // the non-ASCII name is converted to its xn-- form, whitespace, newlines and
            // semicolons all separate names, and duplicates are merged.
            Assert.Equal(new[] { "example.com", "www.example.com", "xn--e1afmkfd.com" },
                Core.Domains("HTTP://www.Example.com:8080/x?y  example.com.\nпример.com;www.example.com", false));
            Assert.Equal(new[] { "a.example", "www.a.example" }, Core.Domains("www.a.example", true));
            Assert.Equal(new[] { "www.com" }, Core.Domains("www.com", true));
            foreach (string bad in new[] { "1.2.3.4", "user@a.example", "*.a.example", "a.example:80:80", "localhost", "a.localhost", "-a.example", "a.123", " , " })
                Assert.Throws<Exception>(() => Core.Domains(bad, false));
            // 501 names pass when the flag is false but must throw when it is true.
            string many = string.Join(",", Enumerable.Range(0, 501).Select(i => "s" + i + ".example"));
            Core.Domains(many, false);
            Assert.Throws<Exception>(() => Core.Domains(many, true));
        }
    }
}
