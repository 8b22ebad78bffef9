/*
 * Mirrors each blocking session's domain list into the block-list registry policies of six
 * browsers under HKLM. It also keeps a ledger key per session that records which numbered policy
 * value that session wrote, so later passes can tell their own entries from foreign ones. Apply
 * reads the session groups from the text at Core.Hosts and rebuilds every browser's list from all
 * groups, skipping any browser whose policy was set up elsewhere. AllApplied checks that every
 * browser lists a given set of domains. Lookup queries the Windows DNS API and returns the A or
 * AAAA addresses it finds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Pauza
{
    // Браузерные политики списков URL (Chromium и Firefox).
    internal static class Rules
    {
        /// <summary>
        /// Labels and Paths are parallel arrays indexed by browser; index 3 is Firefox, whose
        /// pattern format and policy names differ from the Chromium-based browsers.
        /// </summary>
        public static readonly string[] Labels = { "Яндекс", "Chrome", "Edge", "Firefox", "Brave", "Chromium" };
        public static readonly string[] Paths =
        {
            @"SOFTWARE\Policies\YandexBrowser\URLBlocklist",
            @"SOFTWARE\Policies\Google\Chrome\URLBlocklist",
            @"SOFTWARE\Policies\Microsoft\Edge\URLBlocklist",
            @"SOFTWARE\Policies\Mozilla\Firefox\WebsiteFilter\Block",
            @"SOFTWARE\Policies\BraveSoftware\Brave\URLBlocklist",
            @"SOFTWARE\Policies\Chromium\URLBlocklist"
        };

        /// <summary>
        /// Builds the ledger key path for a session, accepting only 32 lowercase hex characters, so
        /// an id can never add a backslash or another path segment.
        /// </summary>
        public static string Book(string id)
        {
            if (!Regex.IsMatch(id, @"\A[a-f0-9]{32}\z"))
            {
                throw new ArgumentException("Сеанс не найден.");
            }
            return @"SOFTWARE\Pauza\" + id;
        }

        public static string[] Patterns(int i, string[] domains)
        {
            return domains.Select(d => i == 3 ? "*://" + d + "/*" : "." + d).Distinct().ToArray();
        }

        /// <summary>
        /// True only if the values are numbered 1 through Count without gaps and each matches the
        /// ledger entry "i.n"; a set holding "1" and "3" fails because "2" is missing, and an empty
        /// set passes.
        /// </summary>
        public static bool Own(int i, Dictionary<string, string> values, Func<string, string> ledger)
        {
            for (int n = 1; n <= values.Count; n++)
            {
                string number = n.ToString();
                string value;
                if (!values.TryGetValue(number, out value) || value == null || value != ledger(i + "." + number))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Values that are not strings map to null, and expandable strings are kept unexpanded so
        /// comparisons use the raw stored text.
        /// </summary>
        static Dictionary<string, string> Values(RegistryKey key)
        {
            return key.GetValueNames().ToDictionary(n => n, n => key.GetValue(n, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string);
        }

        /// <summary>
        /// Looks at the parent of the managed list key, such as ...\Chrome or ...\WebsiteFilter,
        /// for a block or allow setting stored as a direct value, or an allow subkey with entries;
        /// any of these counts as a policy this code does not manage.
        /// </summary>
        static bool ExistingPolicy(int i)
        {
            string parent = Paths[i].Substring(0, Paths[i].LastIndexOf('\\'));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(parent))
            {
                if (key == null) return false;

                string name = i == 3 ? "Block" : "URLBlocklist";
                string allow = i == 3 ? "Exceptions" : "URLAllowlist";
                if (key.GetValue(name) != null || key.GetValue(allow) != null) return true;

                using (RegistryKey exceptions = key.OpenSubKey(allow))
                {
                    return exceptions != null && exceptions.ValueCount > 0;
                }
            }
        }

        /// <summary>
        /// Every value name must be 1 to 9999 with no leading zero, and a ledger must hold the same
        /// text under "i.name"; an empty set passes, so a new or empty list key is writable.
        /// </summary>
        internal static bool OwnedByGroups(int i, Dictionary<string, string> values, Func<string, string, bool> owns)
        {
            return values.All(v => Regex.IsMatch(v.Key, @"^[1-9][0-9]{0,3}$") && !string.IsNullOrEmpty(v.Value) && owns(i + "." + v.Key, v.Value));
        }

        public static void Apply(string id, string[] names)
        {
            string text;
            // The file is opened with ReadWrite sharing so another writer holding it open does not
            // make this read fail.
            using (FileStream stream = new FileStream(Core.Hosts, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                text = Core.Latin.GetString(new BinaryReader(stream).ReadBytes((int)stream.Length));
            }

            // Groups are ordered by End, latest first, and this order decides the numbering of the
            // written values.
            Extensions.Group[] groups = Extensions.Groups(text).OrderByDescending(g => g.End).ToArray();
            if (!groups.Any(g => g.Id == id)) throw new Exception("Не найден срок для правил браузеров.");

            Dictionary<string, RegistryKey> books = new Dictionary<string, RegistryKey>();
            try
            {
                foreach (Extensions.Group group in groups)
                {
                    // A ledger key is created or opened for every group, not only for id, because
                    // any group may own slots in the rebuilt lists.
                    books.Add(group.Id, Registry.LocalMachine.CreateSubKey(Book(group.Id)));
                }

                for (int i = 0; i < Paths.Length; i++)
                {
                    // Access and I/O errors, including the one raised when a list changes
                    // underneath, give up on only this browser and move on to the next.
                    try
                    {
                        if (ExistingPolicy(i)) continue;

                        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Paths[i]))
                        {
                            Dictionary<string, string> values = Values(key);
                            // Any value that no ledger recorded makes this browser's list off
                            // limits.
                            if (!OwnedByGroups(i, values, (k, v) => books.Values.Any(b => b.GetValue(k) as string == v)))
                            {
                                continue;
                            }

                            var patterns = groups
                                .SelectMany(g => Patterns(i, g.Names).Select(p => new { Id = g.Id, Value = p }))
                                .ToList();

                            // A list is left as it is when there are more than 1000 patterns or
                            // when it holds a value absent from the new set.
                            if (patterns.Count > 1000 || values.Values.Except(patterns.Select(v => v.Value)).Any())
                            {
                                continue;
                            }

                            // Writes from the last slot down to 1; with three patterns the names
                            // are "3", "2", "1".
                            for (int n = patterns.Count - 1; n >= 0; n--)
                            {
                                var pattern = patterns[n];
                                string number = (n + 1).ToString();
                                string bookName = i + "." + number;

                                string value = key.GetValue(number) as string;
                                // Each slot is read again and compared with the snapshot from
                                // Values; a change made since then aborts this browser through the
                                // IOException.
                                if (value != null && (!values.ContainsKey(number) || value != values[number]))
                                {
                                    throw new IOException("Список политик изменился.");
                                }

                                // The ledger entry is written before the policy value, and the
                                // policy value is rewritten only when it differs.
                                books[pattern.Id].SetValue(bookName, pattern.Value, RegistryValueKind.String);
                                if (value != pattern.Value) key.SetValue(number, pattern.Value, RegistryValueKind.String);
                            }

                            foreach (KeyValuePair<string, string> value in values)
                            {
                                // int.Parse cannot fail here because OwnedByGroups has already
                                // checked every name.
                                int n = int.Parse(value.Key);
                                // Slots past the new count are deleted only if they still hold
                                // their snapshot text.
                                if (n > patterns.Count && key.GetValue(value.Key) as string == value.Value)
                                {
                                    key.DeleteValue(value.Key, false);
                                }
                            }

                            foreach (KeyValuePair<string, RegistryKey> book in books)
                            {
                                string[] valueNames = book.Value.GetValueNames();
                                foreach (string item in valueNames.Where(n => n.StartsWith(i + ".")))
                                {
                                    int index;
                                    // Drops ledger entries for slots that no longer exist or now
                                    // belong to another group; if slot 1 holds group A's pattern,
                                    // group B's entry "i.1" is removed.
                                    if (int.TryParse(item.Split('.')[1], out index) && index > 0 && (index > patterns.Count || patterns[index - 1].Id != book.Key))
                                    {
                                        book.Value.DeleteValue(item, false);
                                    }
                                }
                            }
                        }
                    }
                    catch (UnauthorizedAccessException) { }
                    catch (SecurityException) { }
                    catch (IOException) { }
                }
            }
            finally
            {
                foreach (RegistryKey book in books.Values) book.Dispose();
            }
        }

        /// <summary>
        /// Any foreign policy, a missing list key, a missing pattern or any exception gives false;
        /// extra entries do not matter.
        /// </summary>
        public static bool AllApplied(string[] names)
        {
            for (int i = 0; i < Paths.Length; i++)
            {
                try
                {
                    if (ExistingPolicy(i)) return false;
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Paths[i]))
                    {
                        if (key == null || Patterns(i, names).Except(Values(key).Values).Any()) return false;
                    }
                }
                catch { return false; }
            }
            return true;
        }

        [DllImport("dnsapi.dll", EntryPoint = "DnsQuery_W", ExactSpelling = true, CharSet = CharSet.Unicode)]
        static extern int Query(string name, ushort type, uint options, IntPtr extra, out IntPtr list, IntPtr reserved);
        [DllImport("dnsapi.dll", EntryPoint = "DnsRecordListFree")]
        static extern void FreeRecords(IntPtr list, int kind);

        internal static List<IPAddress> Lookup(string name, ushort type, uint flags)
        {
            List<IPAddress> result = new List<IPAddress>();
            IntPtr first = IntPtr.Zero;
            try
            {
                // A nonzero status means the query failed, and the list stays empty.
                if (Query(name, type, flags, IntPtr.Zero, out first, IntPtr.Zero) != 0) return result;

                for (IntPtr current = first; current != IntPtr.Zero;)
                {
                    Header item = (Header)Marshal.PtrToStructure(current, typeof(Header));
                    // Type 1 is an A record with a 4-byte address; any other type is read as a
                    // 16-byte IPv6 address.
                    int length = type == 1 ? 4 : 16;
                    if (item.type == type && item.length >= length)
                    {
                        byte[] address = new byte[length];
                        // The record data starts right after the header, so its managed size
                        // serves as the offset.
                        Marshal.Copy(IntPtr.Add(current, Marshal.SizeOf(typeof(Header))), address, 0, length);
                        result.Add(new IPAddress(address));
                    }
                    current = item.next;
                }
                return result;
            }
            finally
            {
                // Kind 1 frees the whole record list that DnsQuery_W returned.
                if (first != IntPtr.Zero) FreeRecords(first, 1);
            }
        }

        /// <summary>
        /// Field order and sizes must match the native DNS record header, because both the read and
        /// the data offset depend on this layout.
        /// </summary>
        struct Header
        {
            public IntPtr next;
            public IntPtr name;
            public ushort type;
            public ushort length;
            public uint flags;
            public uint ttl;
            public uint reserved;
        }
    }
}
