/*
 * Turns a site list into a block plan and applies it. Resolve maps names to addresses, Pack and
 * Unpack turn a plan into one string and back with checks, and ApplyTo writes missing names to
 * hosts, then installs the addresses in the firewall by deadline group. Lookup describes one
 * address from cache and history neighbors, with history queries rate limited process-wide.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace Pauza
{
    internal static class Block
    {
        /// <summary>
        /// Addresses[i] holds the IPs of Names[i], and Ips is their distinct union, so Missing
        /// lists names with no address and Sites lists names sharing one IP.
        /// </summary>
        internal sealed class Plan
        {
            public string[] Names, Ips;
            public string[][] Addresses;
            public string[] Missing { get { return Names.Where((name, i) => Addresses[i].Length == 0).ToArray(); } }
            public string[] Sites(string ip) { return Names.Where((name, i) => Addresses[i].Contains(ip)).ToArray(); }
            public string Pack()
            {
                string map = string.Join(";", Addresses.Select(row => row.Length == 0 ? "-" : string.Join(",", row.Select(v => Array.IndexOf(Ips, v)))));
                string packed = string.Join(",", Names) + " " + string.Join(",", Ips) + " " + map;
                if (packed.Length > 29000) throw new Exception("Слишком большой список. Раздели его на части.");
                return packed;
            }
        }

        /// <summary>
        /// Names must re-join to exactly the given text, and every IP must be used by some name; a
        /// bad map index throws from int.Parse or the array lookup.
        /// </summary>
        internal static Plan Unpack(string names, string raw, string map)
        {
            var plan = new Plan { Names = Core.Domains(names, false), Ips = Firewall.CheckIps(raw) };
            if (string.Join(",", plan.Names) != names) throw new Exception("Некорректный список адресов.");
            plan.Addresses = map.Split(';').Select(s => s == "-" ? new string[0] : s.Split(',').Select(i => plan.Ips[int.Parse(i)]).ToArray()).ToArray();
            if (plan.Addresses.Length != plan.Names.Length || plan.Ips.Except(plan.Addresses.SelectMany(x => x)).Any()) throw new Exception("Несоответствие адресов.");
            return plan;
        }

        internal static Plan Resolve(string text, Func<string, string[]> resolver)
        {
            var plan = new Plan { Names = Core.Domains(text, true) };
            plan.Addresses = new string[plan.Names.Length][];
            Parallel.For(0, plan.Names.Length, new ParallelOptions { MaxDegreeOfParallelism = 5 }, i =>
            {
                // Up to five lookups run at once, each writing only its own slot; a throwing
                // resolver leaves an empty array, so that name lands in Missing.
                try { plan.Addresses[i] = resolver(plan.Names[i]).Distinct().ToArray(); }
                catch { plan.Addresses[i] = new string[0]; }
            });
            plan.Ips = plan.Addresses.SelectMany(row => row).Distinct().OrderBy(x => x).ToArray();
            if (plan.Ips.Length == 0) throw new Exception("Не найдено публичных IP. Проверь адрес и соединение. Блокировка не запускалась.");
            Firewall.CheckIps(string.Join(",", plan.Ips));
            // The packed text is dropped; this call only enforces the size limit.
            plan.Pack();
            return plan;
        }

        internal static string Describe(Plan plan, string ip,
            IEnumerable<string> local, Dictionary<string, string> external, bool localError, bool remoteError)
        {
            string[] others = local.Concat(external.Keys).Except(plan.Names).Distinct().OrderBy(v => v).ToArray();
            string text = ip + "\r\n" + string.Join(", ", plan.Sites(ip)) + "\r\n";
            if (others.Length > 0) text += "Другие домены (" + others.Length + ")\r\n" + string.Join("\r\n", others.Select(s => "  " + s + (external.ContainsKey(s) ? " · " + external[s] : "")));
            else text += "Другие домены не найдены. Список может быть неполным.";
            if (remoteError) text += "\r\nИстория DNS недоступна.";
            if (localError) text += "\r\nЛокальный кеш DNS недоступен.";
            return text;
        }

        static readonly object Gate = new object();
        static readonly Queue<DateTime> Requests = new Queue<DateTime>();
        /// <summary>
        /// Allows at most ten grants per sliding minute, shared under a lock. Ten grants at seconds
        /// 0 to 30 make an eleventh at second 40 fail; from second 60 the first has expired.
        /// </summary>
        static bool Slot()
        {
            lock (Gate)
            {
                while (Requests.Count > 0 && Requests.Peek() <= DateTime.UtcNow.AddMinutes(-1)) Requests.Dequeue();
                if (Requests.Count >= 10) return false;
                Requests.Enqueue(DateTime.UtcNow);
                return true;
            }
        }

        public static string Details(Plan p, string ip, System.Threading.CancellationToken token)
        {
            return Lookup(p, ip, token, Neighbors.Cached, Neighbors.Fetch);
        }
        /// <summary>
        /// Cancellation is checked only before each source. Failures set flags instead of throwing,
        /// a refused slot counts as a remote failure, and a slot is spent even if the fetch then
        /// fails.
        /// </summary>
        internal static string Lookup(Plan p, string ip, System.Threading.CancellationToken token,
            Func<string, string[], string[]> cached, Func<string, string[], Dictionary<string, string>> fetch)
        {
            token.ThrowIfCancellationRequested();
            string[] local = new string[0];
            bool localError = false, remoteError = false;
            Dictionary<string, string> recent = new Dictionary<string, string>();
            try { local = cached(ip, p.Names); }
            catch { localError = true; }
            token.ThrowIfCancellationRequested();
            if (Slot())
            {
                try { recent = fetch(ip, p.Names); }
                catch { remoteError = true; }
            }
            else remoteError = true;
            return Describe(p, ip, local, recent, localError, remoteError);
        }

        public static int Apply(Plan p, int days, string signature)
        {
            return ApplyTo(p, days, signature, Core.Hosts, Firewall.Preflight, Core.Register, Rules.Apply, () => Core.DnsFlushResolverCache(), Firewall.Install,
                Rules.AllApplied);
        }
        internal static int ApplyTo(Plan p, int days, string signature, string path, Action preflight,
            Action<string, DateTime> register, Action<string, string[]> policies, Action flush, Func<string, string, int> install,
            Func<string[], bool> verify)
        {
            if (days < 1 || days > Core.MaxDays) throw new ArgumentException("Укажи срок от 1 до 365 дней.");
            string hosts = Core.Read(path);
            var groupsBefore = Extensions.Groups(hosts);
            // The run stops before preflight or any write if the hosts groups no longer match
            // signature.
            if (Extensions.Signature(groupsBefore) != signature) throw new Exception("Список изменился. Проверь адреса ещё раз.");
            string[] add = p.Names.Except(Core.Listed(hosts)).ToArray();
            bool policyError = false;
            preflight();
            // When every name is already listed, Start, the policy callback and the flush are all
            // skipped.
            if (add.Length > 0)
            {
                // Policy errors are only recorded, so the hosts entries stay and the result turns
                // into 4.
                Core.Start(path, add, days, register,
                    (id, domains) => { try { policies(id, domains); } catch { policyError = true; } },
                    false, groupsBefore.Length > 0);
                try { flush(); } catch { }
            }
            string current = Core.Read(path);
            if (p.Names.Except(Core.Listed(current)).Any()) throw new Exception("Не все имена добавлены в hosts. Проверь список.");
            int attempted = 0;
            try
            {
                // attempted counts the IPs of groups that install accepted; if a first group of
                // three passes and the second of two returns nonzero, the message reports 3 of 5.
                foreach (var group in Extensions.ByDeadline(p.Ips, p.Names, p.Addresses, Extensions.Groups(current)))
                {
                    if (install(group.Key, string.Join(",", group.Value)) != 0) throw new Exception("Срок изменился или истёк.");
                    attempted += group.Value.Length;
                }
            }
            catch (Exception error)
            {
                throw new Exception("В брандмауэр добавлено IP: " + attempted + " из " + p.Ips.Length
                    + ". Записи доменов сохранены. Повтори «Блокировать адрес» для этих же сайтов.\n\n" + error.Message);
            }
            // A result of 4 leaves the hosts and firewall changes in place.
            return !policyError && verify(p.Names) ? 0 : 4;
        }
    }
}
