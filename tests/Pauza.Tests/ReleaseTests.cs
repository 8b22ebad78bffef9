/*
 * Tests the release command built by Core.Command, the task XML from Core.TaskXml and the firewall
 * cleanup task from Firewall.CleanupXml. Release runs only the hosts step of the command under
 * PowerShell, so the tests can confirm that releasing a session removes just its lines and that
 * repeating a release still succeeds. The remaining tests pin down the command's single-line form,
 * which variants Core.SameCommand accepts, and that task XML matches only for the same end time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace Pauza.Tests
{
    public class ReleaseTests
    {
        /// <summary>
        /// Ids are 32 characters, the length the command and task names embed.
        /// </summary>
        static readonly string One = new string('1', 32), Two = new string('2', 32);
        /// <summary>
        /// Past is already over, so the command's time guard never exits early and the release
        /// always runs.
        /// </summary>
        static readonly DateTime Past = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // Runs the hosts step of the registered one-line command (the policy and task steps need
        // Windows) with PowerShell from PATH, in a directory holding a file named drivers\etc\hosts.
        static void Release(string dir, string id)
        {
            string command = Core.Command(id, Past);
            // Cutting before "; $paths =" removes the closing quote of the -Command string as
            // well, so one is appended.
            var info = new ProcessStartInfo("pwsh", command.Substring(0, command.IndexOf("; $paths =")) + "\"")
            { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true };
            using (var run = Process.Start(info))
            {
                // Reading stderr to the end before WaitForExit stops a full pipe from stalling the
                // child process.
                string errors = run.StandardError.ReadToEnd();
                run.WaitForExit();
                Assert.True(run.ExitCode == 0, errors);
            }
        }

        [Fact]
        public void ReleaseRemovesOnlyTheSessionsLines()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pauza-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Core.Hosts is relative here, so combining it with dir puts the file where the
            // process's working directory will find it.
            string hosts = Path.Combine(dir, Core.Hosts), text = "127.0.0.1 localhost";
            text += Core.Latin.GetString(Core.Addition(text, new[] { "a.example", "www.a.example" }, One, Past));
            // first is the text after only session One was added, which releasing Two must restore
            // exactly.
            string first = text;
            text += Core.Latin.GetString(Core.Addition(text, new[] { "b.example" }, Two, Past, separate: true));
            File.WriteAllBytes(hosts, Core.Latin.GetBytes(text));
            Release(dir, Two);
            Assert.Equal(first, Core.Read(hosts));
            Release(dir, One);
            // A second release of the same id finds nothing to remove but must still exit with
            // code 0.
            Release(dir, One);
            Assert.Equal("127.0.0.1 localhost", Core.Read(hosts));
        }

        [Fact]
        public void CommandIsOneLineWithTheRetryLoop()
        {
            string command = Core.Command(One, Past);
            // The command stops on any error and exits 0 while the clock is still before the
            // session's end ticks.
            Assert.StartsWith("-NoLogo -NonInteractive -NoProfile -Command \"$ErrorActionPreference='Stop'; if ([DateTime]::UtcNow.Ticks -lt " + Past.Ticks + "L) { exit 0 };", command);
            Assert.DoesNotContain("\n", command);
            // Apart from array literals, no "@" may appear in the command.
            Assert.DoesNotContain("@", command.Replace("@(", ""));
            // All policy paths from Rules.Paths are embedded as one quoted, comma-separated list.
            Assert.Contains("'" + string.Join("','", Rules.Paths) + "'", command);
            Assert.Contains("DeleteTask('Pauza-Release-" + One + "', 0)", command);
            // Replacing the retry loop with a single open gives a variant that SameCommand must
            // still treat as equal, while swapping the id must not be accepted.
            string single = Regex.Replace(command, @"for \(\$attempt=0.*?Start-Sleep -Milliseconds 250 \} \}", "$f = [IO.File]::Open($path,'Open','ReadWrite','Read')");
            Assert.NotEqual(command, single);
            Assert.True(Core.SameCommand(command, command));
            Assert.True(Core.SameCommand(single, command));
            Assert.False(Core.SameCommand(single.Replace(One, Two), command));
            // An id ending in an uppercase letter is refused.
            Assert.Throws<ArgumentException>(() => Core.Command(One.Substring(1) + "A", Past));
        }

        [Fact]
        public void TasksMatchOnlyTheirOwnEnd()
        {
            string task = Core.TaskXml(One, Past);
            Assert.True(Extensions.Matches(task, task));
            // Moving the end by one second must make the XML stop matching.
            Assert.False(Extensions.Matches(task, Core.TaskXml(One, Past.AddSeconds(1))));
            XElement cleanup = XElement.Parse(Firewall.CleanupXml(Two, Past));
            XElement release = XElement.Parse(task);
            Func<XElement, string, string> value = (xml, name) => xml.Descendants().Single(x => x.Name.LocalName == name).Value;
            // The cleanup task starts at the same boundary as the release task for the same end,
            // even though it belongs to another session.
            Assert.Equal(value(release, "StartBoundary"), value(cleanup, "StartBoundary"));
            // The cleanup task repeats every five minutes.
            Assert.Equal("PT5M", value(cleanup, "Interval"));
            // It removes the TCP and UDP rules named for session Two.
            Assert.Contains("foreach($name in @('Pauza-Web-" + Two + "-TCP','Pauza-Web-" + Two + "-UDP'))", value(cleanup, "Arguments"));
            Assert.Contains("-lt " + Past.Ticks + "L) {exit 0}", value(cleanup, "Arguments"));
            // An id with path characters is refused.
            Assert.Throws<ArgumentException>(() => Firewall.CleanupXml("../x", Past));
        }
    }
}
