/*
 * Tests Block.ApplyTo against a hosts file in a fresh working directory and a per-process Mono
 * registry. Workspace seeds the file with an older session and returns the signature that Apply
 * must present. Apply applies a two-name plan and records each callback in calls, so the tests can
 * check the order of steps, the hosts groups and registry values that result, and how each kind of
 * failure ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Pauza.Tests
{
    // Rules.Apply reads Core.Hosts, which on Mono is the file named drivers\etc\hosts in the
    // current directory, set per test here; HKLM lives under MONO_REGISTRY_PATH, which Mono reads
    // once per process, so it is set before the first registry use.
    [CollectionDefinition("hosts", DisableParallelization = true)]
    public class HostsCollection { }

    /// <summary>
    /// Every test here changes the process-wide current directory, so joining the collection keeps
    /// them from running alongside each other.
    /// </summary>
    [Collection("hosts")]
    public class ConfirmTests
    {
        /// <summary>
        /// In Apply the third Unpack field "0;1" gives new.example the first IP (B) and old.example
        /// the second (A), which is why the installs are expected with B for the new group and A
        /// for the older one.
        /// </summary>
        const string A = "93.184.216.34", B = "151.101.1.69";
        readonly List<string> calls = new List<string>();

        static ConfirmTests()
        {
            // A fresh directory for each process keeps keys left by earlier runs out of the
            // registry assertions.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "pauza-registry-" + Guid.NewGuid().ToString("N")));
        }

        /// <summary>
        /// Core.Hosts resolves against the current directory, so switching directories gives each
        /// test its own hosts file.
        /// </summary>
        static string Workspace()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pauza-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
            File.WriteAllText(Core.Hosts, "127.0.0.1 localhost\r\n");
            // An older session that ends later than the new one and already lists old.example.
            Core.Start(Core.Hosts, new[] { "old.example" }, 100, (id, until) => { });
            // The signature is taken after Start, so it covers the older session; ApplyTo throws
            // when handed anything else.
            return Extensions.Signature(Extensions.Groups(Core.Read(Core.Hosts)));
        }

        int Apply(string signature, Func<string, string, int> install, Action<string, string[]> policies = null)
        {
            return Block.ApplyTo(Block.Unpack("new.example,old.example", B + "," + A, "0;1"), 1, signature, Core.Hosts,
                () => calls.Add("preflight"), (id, until) => calls.Add("register " + id),
                policies ?? Rules.Apply, () => calls.Add("flush"), install, Rules.AllApplied);
        }

        [Fact]
        public void ApplyWritesHostsPoliciesAndFirewallPerDeadline()
        {
            string signature = Workspace();
            string older = Extensions.Groups(Core.Read(Core.Hosts))[0].Id;
            // An install result of 0 counts as success for that group.
            Assert.Equal(0, Apply(signature, (id, ips) => { calls.Add("install " + id + " " + ips); return 0; }));
            var groups = Extensions.Groups(Core.Read(Core.Hosts));
            Assert.Equal(2, groups.Length);
            Assert.Equal(new[] { "new.example" }, groups[1].Names);
            // Preflight, register and flush each happen once, before any firewall work; installs
            // then run per group with that group's own IPs.
            Assert.Equal(new[] { "preflight", "register " + groups[1].Id, "flush", "install " + groups[1].Id + " " + B, "install " + older + " " + A }, calls);
            using (var chrome = Registry.LocalMachine.OpenSubKey(Rules.Paths[1]))
                Assert.Equal(new[] { ".new.example", ".old.example" }, chrome.GetValueNames().Select(n => (string)chrome.GetValue(n)).OrderBy(v => v));
            using (var firefox = Registry.LocalMachine.OpenSubKey(Rules.Paths[3]))
                Assert.Contains("*://new.example/*", firefox.GetValueNames().Select(n => (string)firefox.GetValue(n)));
        }

        [Fact]
        public void ApplyStopsOrReportsOnFailure()
        {
            string signature = Workspace();
            string before = Core.Read(Core.Hosts);
            // Dropping the first character and appending "0" keeps the length but changes the
            // value, and the test expects a throw before preflight and an unchanged file.
            Assert.Throws<Exception>(() => Apply(signature.Substring(1) + "0", (id, ips) => 0));
            Assert.Empty(calls);
            Assert.Equal(before, Core.Read(Core.Hosts));

            // Code 4 comes back when the policy step throws, yet the hosts file already lists both
            // names.
            Assert.Equal(4, Apply(signature, (id, ips) => 0, (id, names) => throw new UnauthorizedAccessException()));
            Assert.Equal(2, Core.Listed(Core.Read(Core.Hosts)).Length);

            // The previous call added a group, so the old signature no longer matches.
            signature = Extensions.Signature(Extensions.Groups(Core.Read(Core.Hosts)));
            int installs = 0;
            // installs++ returns 0 on the first call and 1 on the second, so one of two installs
            // fails and the message reports 1 of 2.
            var error = Assert.Throws<Exception>(() => Apply(signature, (id, ips) => installs++));
            Assert.StartsWith("В брандмауэр добавлено IP: 1 из 2.", error.Message);
        }
    }
}
