/*
 * Reads blocking sessions from markers in the hosts text and extends their end time together with
 * the scheduled tasks that belong to them. Groups parses each session marker and its blocked
 * names, and Floor compares a Signature of those groups with the caller's snapshot before raising
 * each earlier-ending session through Apply. Apply collects the session's firewall rules, turns
 * their batch ids into task changes with Jobs and passes them to Update. Update checks every task,
 * replaces each one, then overwrites the end-time digits in the hosts file in place, undoing all
 * steps if any of them fails.
 */
namespace Pauza {

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

internal static class Extensions {
        /// <summary>
        /// One session as parsed from the hosts text: its 32-hex id, its UTC end time and the host
        /// names tagged with that id.
        /// </summary>
        internal class Group {
            public string Id;
            public DateTime End;
            public string[] Names;
        }

        /// <summary>
        /// Each marker line gives one Group, in text order; the trailing N or J flag is matched but
        /// not kept. A session whose marker has no tagged host lines still appears, with an empty
        /// Names array.
        /// </summary>
        internal static Group[] Groups(string text) {
            var list = new List<Group>();
            foreach (Match block in Regex.Matches(text, @"(?m)^# Pauza-([a-f0-9]{32}) ([0-9]+) [NJ]\r?$")) {
                var id = block.Groups[1].Value;
                var names = Regex.Matches(text, @"(?m)^0\.0\.0\.0 ([a-z0-9.-]+) # Pauza-" + id + @"\r?$")
                    .Cast<Match>().Select(x => x.Groups[1].Value).ToArray();
                list.Add(new Group {
                    Id = id,
                    End = new DateTime(long.Parse(block.Groups[2].Value, NumberFormatInfo.InvariantInfo), DateTimeKind.Utc),
                    Names = names
                });
            }
            return list.ToArray();
        }

        internal static Group Find(string text, string id) {
            // Throws when the id is absent, and SingleOrDefault also throws when two markers carry
            // the same id.
            var group = Groups(text).SingleOrDefault(x => x.Id == id);
            if (group == null) throw new Exception("Сеанс изменился. Обнови список.");
            return group;
        }

        internal static DateTime Target(DateTime now, int days) {
            if (days < 1 || days > Core.MaxDays) throw new ArgumentException("Укажи от 1 до 365 дней.");
            var target = now.AddDays(days);
            // Drops the sub-second part so the end time is a whole second, e.g. ticks ending in
            // ...2345678 lose 2345678.
            return target.AddTicks(-(target.Ticks % TimeSpan.TicksPerSecond));
        }

        internal static DateTime NewEnd(DateTime old, DateTime target) {
            // Returns the later of the two, so an end time is never moved earlier.
            return old > target ? old : target;
        }

        /// <summary>
        /// domains and results are parallel arrays, results[i] holding the addresses found for
        /// domains[i]. Each IP is keyed by the id of the latest-ending group that owns a domain
        /// resolving to it; every IP must match some group, or First throws.
        /// </summary>
        internal static Dictionary<string, string[]> ByDeadline(string[] ips, string[] domains, string[][] results, Group[] groups) {
            return ips.GroupBy(ip => groups.Where(g => g.Names.Any(d => {
                var index = Array.IndexOf(domains, d);
                return index >= 0 && results[index].Contains(ip);
            })).OrderByDescending(g => g.End).First().Id).ToDictionary(x => x.Key, x => x.ToArray());
        }

        internal static string Batch(string name, string description, string id) {
            // TCP and UDP rules of one batch share the same 32-hex batch id. The description
            // prefix ties the rule to this session, and null means the rule is not part of it.
            var match = Regex.Match(name ?? "", @"\APauza-Web-([0-9a-f]{32})-(TCP|UDP)\z");
            return match.Success && (description ?? "").StartsWith("Пауза • Сеанс " + id + " • ", StringComparison.Ordinal) ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// Keeps only single-host entries: a bare address or a /32, /128 or all-ones mask. Subnets
        /// and unparsable items are dropped. Addresses are stored in their normalized ToString
        /// form, so duplicates in different spellings collapse.
        /// </summary>
        internal static string[] ParseAddresses(string raw) {
            var result = new HashSet<string>();
            foreach (var item in raw.Split(',')) {
                var parts = item.Trim().Split('/');
                IPAddress address;
                if (IPAddress.TryParse(parts[0], out address) && Firewall.Public(address) && (parts.Length == 1 || parts[1] == "255.255.255.255" || parts[1] == "32" || parts[1] == "128" || parts[1] == "ffff:ffff:ffff:ffff:ffff:ffff:ffff:ffff")) result.Add(address.ToString());
            }
            return result.ToArray();
        }

        private static IEnumerable<dynamic> Rules(string session) {
            RulesGuard(session);
            dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true));
            var result = new List<dynamic>();
            foreach (dynamic rule in policy.Rules) {
                string name = rule.Name;
                // The cheap name-prefix test comes first, so the description COM property is read
                // only for likely candidates.
                if (name != null && name.StartsWith("Pauza-Web-", StringComparison.Ordinal)) {
                    string description = rule.Description;
                    if (Batch(name, description, session) != null) result.Add(rule);
                }
            }
            return result;
        }

        private static void RulesGuard(string session) {
            if (!Regex.IsMatch(session ?? "", @"\A[a-f0-9]{32}\z")) throw new ArgumentException("Не найден идентификатор сеанса.");
        }

        public static string[] Existing(string session) {
            var result = new HashSet<string>();
            // Action 0 is the firewall API's block action; only enabled block rules contribute
            // addresses, merged and sorted as strings.
            foreach (dynamic rule in Rules(session)) if (rule.Enabled && (int)rule.Action == 0) result.UnionWith(ParseAddresses((string)rule.RemoteAddresses));
            return result.OrderBy(ip => ip).ToArray();
        }

        /// <summary>
        /// True only when the installed task has exactly one Exec action and one TimeTrigger that
        /// is not disabled. Its command must match ignoring case, its arguments must pass
        /// Core.SameCommand, and its start time must be the expected instant. StartBoundary is
        /// compared as DateTimeOffset, so two spellings of the same instant are equal.
        /// </summary>
        internal static bool Matches(string xml, string expected) {
            var doc = System.Xml.Linq.XDocument.Parse(xml);
            var wanted = System.Xml.Linq.XDocument.Parse(expected);
            var ns = wanted.Root.Name.Namespace;
            var actions = doc.Root.Element(ns + "Actions"); var triggers = doc.Root.Element(ns + "Triggers");
            if (actions == null || triggers == null || actions.Elements().Count() != 1 || triggers.Elements().Count() != 1) return false;
            var exec = actions.Element(ns + "Exec"); var trigger = triggers.Element(ns + "TimeTrigger");
            return exec != null && trigger != null && (string)trigger.Element(ns + "Enabled") != "false" && string.Equals((string)exec.Element(ns + "Command"), wanted.Descendants(ns + "Command").Single().Value, StringComparison.OrdinalIgnoreCase) && Core.SameCommand((string)exec.Element(ns + "Arguments"), wanted.Descendants(ns + "Arguments").Single().Value) && (DateTimeOffset)trigger.Element(ns + "StartBoundary") == (DateTimeOffset)wanted.Descendants(ns + "StartBoundary").Single();
        }

        internal class Change {
            public string Name; public string Before; public string After;
            public Change(string name, string before, string after) { Name = name; Before = before; After = after; }
        }

        /// <summary>
        /// Adds one change per distinct batch, since TCP and UDP rules repeat it, and puts the
        /// release task last, so the list is never empty.
        /// </summary>
        internal static Change[] Jobs(string session, IEnumerable<string> batches, DateTime old, DateTime next) {
            RulesGuard(session);
            if (next <= old) throw new InvalidOperationException("Срок можно только увеличить.");
            var changes = new List<Change>();
            foreach (var batch in batches.Distinct()) changes.Add(new Change("Pauza-Web-" + batch, Firewall.CleanupXml(batch, old), Firewall.CleanupXml(batch, next)));
            changes.Add(new Change("Pauza-Release-" + session, Core.TaskXml(session, old), Core.TaskXml(session, next)));
            return changes.ToArray();
        }

        internal static void Update(string path, string session, DateTime old, DateTime next, Change[] changes, Action<string, string> verify, Action<string, string> replace) {
            RulesGuard(session);
            if (next <= old || changes.Length == 0) throw new InvalidOperationException("Срок можно только увеличить.");
            Core.Read(path);
            // FileShare.Read keeps other writers out while the marker is checked and rewritten.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read)) {
                // The 32 MiB cap keeps the (int) length cast and the full read bounded.
                if (stream.Length > 33554432L) throw new IOException("Файл hosts слишком большой.");
                var bytes = new BinaryReader(stream).ReadBytes((int)stream.Length);
                var current = Core.Latin.GetString(bytes);
                // Compares against the end the caller planned from, so a session changed in the
                // meantime is refused.
                if (Find(current, session).End != old) throw new Exception("Сеанс изменился. Проверь новый срок.");
                var before = old.Ticks.ToString(NumberFormatInfo.InvariantInfo); var after = next.Ticks.ToString(NumberFormatInfo.InvariantInfo);
                var marker = Regex.Match(current, @"(?m)^# Pauza-" + session + " (" + before + @") [NJ]\r?$");
                // The digits are overwritten in place, so old and new tick strings must have equal
                // length or the rest of the file would shift. offset is a character index that is
                // used as a byte position.
                if (!marker.Success || before.Length != after.Length) throw new Exception("Не удалось проверить отметку срока.");
                var offset = marker.Groups[1].Index;
                // Every task must match its old XML before anything is changed.
                foreach (var change in changes) verify(change.Name, change.Before);
                // Refuses when the old end is within 15 seconds, and the loop stops once it is
                // within 5, so the old timers are not replaced at the moment they are due.
                if (old <= DateTime.UtcNow.AddSeconds(15)) throw new Exception("До конца сеанса слишком мало времени для изменения срока.");
                var done = new Stack<Change>();
                var wroteClock = false;
                try {
                    foreach (var change in changes) {
                        if (old <= DateTime.UtcNow.AddSeconds(5)) throw new Exception("Сеанс заканчивается.");
                        // Pushed before replace, so a task whose replacement fails partway is
                        // still restored.
                        done.Push(change);
                        replace(change.Name, change.After);
                        verify(change.Name, change.After);
                    }
                    // Set before writing, so a partial write of the marker is also reverted.
                    wroteClock = true;
                    stream.Position = offset;
                    stream.Write(Encoding.ASCII.GetBytes(after), 0, after.Length);
                    stream.Flush(true);
                    stream.Position = offset;
                    // Reads the digits back from disk to confirm the flushed write.
                    if (!new BinaryReader(stream).ReadBytes(after.Length).SequenceEqual(Encoding.ASCII.GetBytes(after))) throw new IOException("Запись срока не подтверждена.");
                }
                catch (Exception error) {
                    var failures = new List<string>();
                    if (wroteClock) try { stream.Position = offset; stream.Write(Encoding.ASCII.GetBytes(before), 0, before.Length); stream.Flush(true); } catch { failures.Add("hosts"); }
                    // The stack restores tasks in reverse order, and each restore is checked
                    // against the old XML. Failures are collected rather than thrown, so every
                    // remaining step is still attempted.
                    foreach (var change in done) try { replace(change.Name, change.Before); verify(change.Name, change.Before); } catch { failures.Add(change.Name); }
                    if (failures.Count > 0) throw new Exception("Не удалось восстановить исходный срок. Проверь вручную: " + string.Join(", ", failures) + ". " + error.Message);
                    throw new Exception("Продление отменено. Сохранён прежний срок. " + error.Message);
                }
            }
        }

        public static void Floor(DateTime target, string expected) {
            // Accepts targets later than now and at most 365 days plus 2 seconds ahead, the slack
            // covering time passed since Target.
            if (target > DateTime.UtcNow.AddDays(Core.MaxDays).AddSeconds(2) || target <= DateTime.UtcNow) throw new Exception("Недопустимая дата.");
            var groups = Groups(Core.Read(Core.Hosts));
            // The caller's Signature must still match, so the list the user reviewed is the one
            // that gets changed.
            if (Signature(groups) != expected) throw new Exception("Список изменился. Проверь новые сроки и повтори.");
            // Raises only sessions ending before the target, earliest first. Sessions already done
            // stay extended if a later one fails, and the message reports how many were done.
            var old = groups.Where(g => g.End < target).OrderBy(g => g.End).ToArray();
            int done = 0;
            try { foreach (var group in old) { Apply(group.Id, group.End, target); done++; } } catch (Exception error) { throw new Exception("Обновлено групп: " + done + " из " + old.Length + ". " + error.Message); }
        }

        public static string Signature(Group[] groups) {
            // Hashes "id=ticks:name,name" joined by ";" in text order; reordering, renaming or
            // re-timing any group changes the uppercase hex result.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join(";", groups.Select(g => g.Id + "=" + g.End.Ticks + ":" + string.Join(",", g.Names)))))).Replace("-", "");
        }

        private static void Apply(string id, DateTime old, DateTime next) {
            // Returns at once when next is not later than old.
            if (NewEnd(old, next) == old) return;
            var rules = Rules(id).ToList();
            var batches = rules.Select(o => new { Name = (string)o.Name, Description = (string)o.Description }).Select(o => Batch(o.Name, o.Description, id)).ToArray();
            var changes = Jobs(id, batches, old, next);
            dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true));
            service.Connect();
            var root = service.GetFolder("\\");
            Update(Core.Hosts, id, old, next, changes, (name, expected) => {
                dynamic task = root.GetTask(name);
                // State 3 is the scheduler's ready state; a task that is disabled, running or
                // different from the expected XML fails verification.
                if (!(task.Enabled && task.State == 3) || !Matches((string)task.Xml, expected)) throw new Exception("Не удалось подтвердить таймер " + name + ".");
            }, (name, xml) => root.RegisterTask(name, xml, 4, "SYSTEM", null, 5, null));
            // The new text keeps the session prefix that Batch looks for, so the rules still match
            // afterwards. Errors are ignored because the description only shows the end date.
            foreach (dynamic rule in rules) try { rule.Description = "Пауза • Сеанс " + id + " • до " + next.ToLocalTime().ToString("s"); } catch { }
        }
}

}
