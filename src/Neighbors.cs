/*
 * Finds other domains that point at one blocked IP address, from the Windows DNS client cache over
 * WMI and from a passive DNS history service over HTTPS. Every candidate goes through Name and is
 * dropped if it is already blocked. Fetch downloads a size-capped JSON body for Parse, which keeps
 * only A or AAAA records answering exactly that address and tags each name with a source-and-date
 * note.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Management;

namespace Pauza
{
    sealed class Neighbors
    {
        /// <summary>
        /// Lowercases, strips trailing dots and rejects names over 253 characters or with
        /// characters outside a-z, 0-9, dot and hyphen; the rest returns null unless Core.Domains
        /// yields exactly one name, since Single and any other throw end in the catch.
        /// </summary>
        internal static string Name(string domain)
        {
            string x = (domain ?? "").TrimEnd('.').ToLowerInvariant();
            if (x.Length > 253 || !Regex.IsMatch(x, @"\A[a-z0-9.-]+\z")) return null;
            try { return Core.Domains(x, false).Single(); }
            catch { return null; }
        }

        [DataContract]
        internal class Page
        {
            [DataMember] public int responseCode { get; set; }
            [DataMember] public Record[] data { get; set; }
        }

        [DataContract]
        internal class Record
        {
            [DataMember] public string query { get; set; }
            [DataMember] public string answer { get; set; }
            [DataMember] public string rrtype { get; set; }
            [DataMember] public long lastSeenTimestamp { get; set; }
        }

        /// <summary>
        /// Throws IOException when there is no data array or responseCode is not 200; only the
        /// first 100 records count, and a repeated name keeps the first record's note.
        /// </summary>
        internal static Dictionary<string, string> Parse(Stream stream, string ip, string[] blocked)
        {
            Page result = (Page)new DataContractJsonSerializer(typeof(Page)).ReadObject(stream);
            if (result == null || result.data == null || result.responseCode != 200) throw new IOException("Нет данных от сервиса.");
            var names = new Dictionary<string, string>();
            IPAddress wanted;
            foreach (Record row in result.data.Take(100))
            {
                // The parsed answer is compared in canonical text with ip as passed, and the
                // record type must be "aaaa" when ip has a colon, otherwise "a".
                if (row == null || !IPAddress.TryParse(row.answer, out wanted) || wanted.ToString() != ip) continue;
                if (!string.Equals(row.rrtype, ip.Contains(":") ? "aaaa" : "a", StringComparison.OrdinalIgnoreCase)) continue;
                string name = Name(row.query);
                if (name == null || blocked.Contains(name) || names.ContainsKey(name)) continue;
                string detail = "история DNS";
                // A date is shown only for a positive timestamp under a fixed bound, read as
                // milliseconds since the Unix epoch.
                if (row.lastSeenTimestamp > 0 && row.lastSeenTimestamp < 253402300799000L)
                    detail += " · " + new DateTime(1970, 1, 1).AddMilliseconds(row.lastSeenTimestamp).ToString("dd.MM.yyyy");
                names[name] = detail;
            }
            return names;
        }

        /// <summary>
        /// Only WebExceptions are caught: a 402 or 429 reply becomes the service-limit message, and
        /// any other ends at the generic message below, while IOExceptions from the size cap or
        /// Parse pass through unchanged.
        /// </summary>
        internal static Dictionary<string, string> Fetch(string ip, string[] blocked)
        {
            Firewall.CheckIps(ip);
            if (ServicePointManager.SecurityProtocol != 0) ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create((Environment.GetEnvironmentVariable("PAUZA_HISTORY") ?? "https://api.mnemonic.no/pdns/v3/") + IPAddress.Parse(ip) + "?limit=100&rrType=" + (ip.Contains(":") ? "aaaa" : "a"));
            request.UserAgent = "Pauza/1.5.1"; request.Accept = "application/json"; request.AllowAutoRedirect = false;
            request.Timeout = 6500; request.ReadWriteTimeout = 6500;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var body = new MemoryStream())
                {
                    var buffer = new byte[8192]; int count;
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Reading stops with an error once the body would pass 1048576 bytes, so
                        // an endless reply cannot fill memory.
                        if (body.Length + count > 1048576) throw new IOException("Слишком большой ответ.");
                        body.Write(buffer, 0, count);
                    }
                    body.Position = 0;
                    return Parse(body, ip, blocked);
                }
            }
            catch (WebException error)
            {
                using (var response = error.Response as HttpWebResponse)
                    if (response != null && (response.StatusCode == HttpStatusCode.PaymentRequired || (int)response.StatusCode == 429))
                        throw new IOException("Достигнут лимит сервиса. Попробуй позже.");
            }
            throw new IOException("База DNS недоступна. Попробуй позже.");
        }

        internal static string[] Cached(string ip, string[] blocked)
        {
            var names = new HashSet<string>();
            // Both Name and Entry of each cache row whose Data equals the canonical text of ip are
            // collected, and the HashSet removes repeats.
            string filter = "SELECT Entry,Name,Data FROM MSFT_DNSClientCache WHERE Data='" + IPAddress.Parse(ip) + "'";
            using (var query = new ManagementObjectSearcher(@"root\StandardCimv2", filter))
            {
                query.Options.Timeout = TimeSpan.FromSeconds(5);
                using (var cache = query.Get())
                {
                    foreach (ManagementObject row in cache)
                    using (row)
                        foreach (string column in new[] { "Name", "Entry" })
                        {
                            string name = Name(row[column] as string);
                            if (name != null && !blocked.Contains(name)) names.Add(name);
                        }
                }
            }
            return names.ToArray();
        }
    }
}
