/*
 * Tests Extensions.Update, which moves a session's end time by rewriting its hosts marker and
 * replacing its scheduled tasks. Session creates a hosts file with one session, a later target end
 * and the job changes for it, and stores each task's current XML in tasks. Verify and the replace
 * callback work on that dictionary, so the tests can check the file and every task after a
 * successful update and after a rollback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Pauza.Tests
{
    public class RenewTests
    {
        /// <summary>
        /// tasks holds each task's XML by name and stands in for the task scheduler.
        /// </summary>
        readonly Dictionary<string, string> tasks = new Dictionary<string, string>();
        string path, id;
        DateTime old, next;
        Extensions.Change[] changes;

        void Session()
        {
            path = Path.GetTempFileName();
            File.WriteAllText(path, "127.0.0.1 localhost\r\n");
            old = Core.Start(path, new[] { "a.example" }, 10, (session, until) => { });
            id = Extensions.Groups(Core.Read(path))[0].Id;
            next = Extensions.Target(DateTime.UtcNow, 20);
            string batch = new string('c', 32);
            // The same batch id given twice yields one web task, so the job list is one web task
            // plus the release task.
            changes = Extensions.Jobs(id, new[] { batch, batch }, old, next);
            foreach (var change in changes) tasks[change.Name] = change.Before;
        }

        /// <summary>
        /// Verify throws when a stored task differs from what the change expects, so Update stops
        /// if a task changed behind its back.
        /// </summary>
        void Verify(string name, string xml) { if (!Extensions.Matches(tasks[name], xml)) throw new Exception("mismatch " + name); }

        [Fact]
        public void UpdateRewritesTheMarkerAndEveryTask()
        {
            Session();
            long length = new FileInfo(path).Length;
            Extensions.Update(path, id, old, next, changes, Verify, (name, xml) => tasks[name] = xml);
            Assert.Equal(next, Extensions.Find(Core.Read(path), id).End);
            // The length stays the same, so the marker is rewritten in place with an end of the
            // same width.
            Assert.Equal(length, new FileInfo(path).Length);
            Assert.Equal(new[] { "Pauza-Web-" + new string('c', 32), "Pauza-Release-" + id }, changes.Select(c => c.Name));
            Assert.All(changes, c => Assert.Equal(c.After, tasks[c.Name]));
        }

        [Fact]
        public void UpdateRollsBackWhenAReplaceFails()
        {
            Session();
            string before = Core.Read(path);
            var error = Assert.Throws<Exception>(() => Extensions.Update(path, id, old, next, changes, Verify, (name, xml) =>
            {
                tasks[name] = xml;
                // Only the release task's new XML is refused, after the web task has already been
                // replaced, so rollback must also restore the web task.
                if (name.StartsWith("Pauza-Release-") && xml == changes[1].After) throw new Exception("refused");
            }));
            Assert.StartsWith("Продление отменено.", error.Message);
            Assert.Equal(before, Core.Read(path));
            Assert.All(changes, c => Assert.Equal(c.Before, tasks[c.Name]));
            // Jobs throws when the new end comes before the old one.
            Assert.Throws<InvalidOperationException>(() => Extensions.Jobs(id, new string[0], next, old));
            // After the rollback the marker still holds old, so an update that claims next as the
            // current end must throw.
            Assert.Throws<Exception>(() => Extensions.Update(path, id, next, next.AddDays(1), changes, Verify, (name, xml) => { }));
        }
    }
}
