/*
 * Validates domain lists, builds hosts-file entries tagged with a per-session marker, and
 * registers a scheduled task whose PowerShell command removes them at the deadline. Start and Add
 * both read the hosts file with Read, check names with Domains, build bytes with Addition, call a
 * caller-supplied register or verify callback, and then call Commit to append the bytes. Commit
 * rereads the file while holding it open against other writers and writes only if the content
 * still matches what was read. The marker line stores the end time as UTC ticks, which Active and
 * Session parse back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Pauza {
 static class Core {
  /// <summary>
  /// Commit compares old.Length with the file's byte length and re-encodes old to compare bytes, so
  /// this encoding must map each byte to exactly one character and back.
  /// </summary>
  public static readonly Encoding Latin = Encoding.GetEncoding(28591);
  public static readonly string Hosts = Path.Combine(Environment.SystemDirectory, @"drivers\etc\hosts");
  public const int MaxDays = 365;

  [DllImport("dnsapi.dll")] internal static extern bool DnsFlushResolverCache();
  public static string Resource(string name) {
   using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
    using (var r=new StreamReader(s)) return r.ReadToEnd();
  }
  public static string[] Domains(string input, bool www) {
   if (input.Length>200000) throw new Exception("Слишком большой список.");
   var d=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   var idn=new IdnMapping{UseStd3AsciiRules=true};
   foreach (string raw in Regex.Split(input.Trim(),@"[\s,;]+")) if (raw.Length>0) {
    string h=Regex.Replace(raw,"^https?://","",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
    h=h.Split('/','?','#')[0].TrimEnd('.');
    // Only a trailing colon with 1 to 5 digits counts as a port; any other colon stays and is
    // rejected below.
    if (Regex.IsMatch(h,":\\d{1,5}$")) h=h.Substring(0,h.LastIndexOf(':'));
    string err="Проверь адрес «"+raw.Substring(0,Math.Min(raw.Length,50))+"». Нужен домен без * и логина.";
    if (h.Length>253 || h.Length==0 || h.IndexOfAny(new[]{'@',':','\\','%'})>=0) throw new Exception(err);
    // IdnMapping throws ArgumentException for invalid labels, which becomes the same user-facing
    // error.
    try { h=idn.GetAscii(h.ToLowerInvariant()).ToLowerInvariant(); }
    catch (ArgumentException) { throw new Exception(err); }
    // Requires at least two labels of 1 to 63 characters without edge hyphens and a last label
    // starting with a letter; IP literals and .localhost names are refused.
    if (!Regex.IsMatch(h,@"^(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z](?:[a-z0-9-]{0,61}[a-z0-9])?$") ||
        h.Length>253 || IPAddress.TryParse(h,out var _) || h.EndsWith(".localhost")) throw new Exception(err);
    d.Add(h);
    if (www) { if (h.StartsWith("www.")) { if (h.Substring(4).Contains(".")) d.Add(h.Substring(4)); } else if (h.Length<=249) d.Add("www."+h); }
   }
   if (d.Count==0) throw new Exception("Введи хотя бы один домен.");
   // The limits are checked after www expansion, so added variants count toward them.
   if (d.Count>1000 || string.Join(",",d).Length>20000) throw new Exception("Сократи список до 1 000 адресов и 20 000 символов с учётом www.");
   return d.OrderBy(x=>x,StringComparer.Ordinal).ToArray();
  }
  /// <summary>
  /// Reads the end time from the first marker line; ticks are taken as UTC. Returns null when there
  /// is no marker.
  /// </summary>
  public static DateTime? Active(string text) {
   Match m=Regex.Match(text,@"(?m)^# Pauza-[a-f0-9]{32} ([0-9]+) [NJ]\r?$");
   return m.Success ? (DateTime?)new DateTime(long.Parse(m.Groups[1].Value,CultureInfo.InvariantCulture),DateTimeKind.Utc) : null;
  }
  /// <summary>
  /// Rejects reparse points and files over 32 MiB (32&lt;&lt;20 = 33,554,432 bytes) before reading.
  /// </summary>
  public static string Read(string path) {
   if ((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0 || new FileInfo(path).Length>32<<20)
    throw new IOException("Необычный файл hosts. Изменения отменены.");
   return Latin.GetString(File.ReadAllBytes(path));
  }
  /// <summary>
  /// Matches only the IPv4 lines, so each blocked domain appears once even though Addition writes
  /// two lines per domain.
  /// </summary>
  public static string[] Listed(string text) {
   return Regex.Matches(text,@"(?m)^0\.0\.0\.0 ([a-z0-9.-]+) # Pauza-[a-f0-9]{32}\r?$")
    .Cast<Match>().Select(m=>m.Groups[1].Value).ToArray();
  }
  /// <summary>
  /// A failed match yields an empty string here rather than null.
  /// </summary>
  public static string Session(string text) {
   return Regex.Match(text,@"(?m)^# Pauza-([a-f0-9]{32}) [0-9]+ [NJ]\r?$").Groups[1].Value;
  }
  /// <summary>
  /// NUL characters and CR-only line endings are refused. Unless extending or adding a separate
  /// group, an existing marker aborts.
  /// </summary>
  public static byte[] Addition(string old,string[] names,string id,DateTime until,bool extend=false,bool separate=false) {
   if (old.IndexOf('\0')>=0 || (old.Contains("\r") && !old.Contains("\n")))
    throw new Exception("Формат hosts не поддерживается. Требуется UTF-8 или ANSI.");
   if (!extend && !separate && old.Contains("# Pauza-")) throw new Exception("В hosts уже есть записи «Паузы». Проверь состояние сеанса.");
   var wanted=new HashSet<string>(names,StringComparer.OrdinalIgnoreCase);
   // Any requested name already mapped anywhere in hosts aborts, including names in existing
   // marker lines, so Add passes only names not yet listed.
   foreach (string line in old.Split('\n')) {
    // Text after # is dropped; the first field is the address and the rest are host names.
    string[] fields=Regex.Split(line.Split('#')[0].Trim(),@"\s+");
    foreach (string name in fields.Skip(1)) if (wanted.Contains(name.TrimEnd('.')))
     throw new Exception("В hosts уже задан адрес для "+name+". Удали домен из списка.");
   }
   // If the file lacks a final newline, a CRLF is prepended and the marker ends in J instead of N
   // to record that.
   bool needsBreak=old.Length>0 && !old.EndsWith("\n",StringComparison.Ordinal);
   string marker="# Pauza-"+id;
   var sb=new StringBuilder(needsBreak ? "\r\n" : "");
   // Extend mode writes no marker, so new entries share the existing session's id and end time.
   if (!extend) sb.AppendLine(marker+" "+until.Ticks.ToString(CultureInfo.InvariantCulture)+(needsBreak?" J":" N"));
   // Each domain gets an IPv4 and an IPv6 unspecified-address line, both tagged with the marker.
   foreach (string domain in names) { sb.AppendLine("0.0.0.0 "+domain+" "+marker); sb.AppendLine(":: "+domain+" "+marker); }
   return Encoding.ASCII.GetBytes(sb.ToString());
  }
  const string SingleOpen="$f = [IO.File]::Open($path,'Open','ReadWrite','Read')";
  /// <summary>
  /// Tries to open the file up to 12 times, 250 ms apart, and rethrows the IOException on the last
  /// attempt.
  /// </summary>
  const string RetryOpen="for ($attempt=0; $attempt -lt 12; $attempt++) { try { $f = [IO.File]::Open($path,'Open','ReadWrite','Read'); break } catch [IO.IOException] { if ($attempt -ge 11) { throw }; Start-Sleep -Milliseconds 250 } }";
  /// <summary>
  /// Accepts a registered command that matches exactly or that differs only by using the single
  /// open instead of the retry loop.
  /// </summary>
  public static bool SameCommand(string actual,string expected) { return actual==expected || actual==expected.Replace(RetryOpen,SingleOpen); }
  /// <summary>
  /// Fills the placeholders in the embedded script, drops blank and # lines, joins the rest with ";
  /// " into one line, and tidies joins next to braces.
  /// </summary>
  public static string Command(string id,DateTime until) {
   if (!Regex.IsMatch(id,@"\A[0-9a-f]{32}\z")) throw new ArgumentException("id");
   string joined=string.Join("; ",Resource("Release.ps1").Replace("@PATHS@",
     "'"+string.Join("','",Rules.Paths)+"'").Replace("@ID@",id).Replace("@TICKS@",until.Ticks.ToString(CultureInfo.InvariantCulture))
     .Split('\n').Select(l=>l.Trim()).Where(l=>l.Length>0 && !l.StartsWith("#"))
   ).Replace(SingleOpen,RetryOpen).Replace("{; ","{ ").Replace("; }"," }");
   // The whole script goes inside double quotes after -Command, so a quote in it would break the
   // argument.
   if (joined.Contains("\"")) throw new Exception("Ошибка упаковки таймера.");
   return "-NoLogo -NonInteractive -NoProfile -Command \""+joined+"\"";
  }
  /// <summary>
  /// The trigger fires at until as a UTC timestamp and repeats every 5 minutes. New instances are
  /// ignored while one runs, and a missed start runs when the machine is available.
  /// </summary>
  public static string TaskXml(string id,DateTime until) {
   XNamespace ns="http://schemas.microsoft.com/windows/2004/02/mit/task";
   var doc=new XElement(ns+"Task",new XAttribute("version","1.3"),
    new XElement(ns+"RegistrationInfo", new XElement(ns+"Description","Пауза • Снять ограничения сайтов по истечении таймера. При ошибке повтор через 5 минут.")),
    new XElement(ns+"Triggers", new XElement(ns+"TimeTrigger",
      new XElement(ns+"StartBoundary",until.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",CultureInfo.InvariantCulture)),
      new XElement(ns+"Repetition",new XElement(ns+"Interval","PT5M")))),
    new XElement(ns+"Principals", new XElement(ns+"Principal",new XAttribute("id","System"),
      new XElement(ns+"UserId","S-1-5-18"))),
    new XElement(ns+"Settings",
      new XElement(ns+"MultipleInstancesPolicy","IgnoreNew"),
      new XElement(ns+"DisallowStartIfOnBatteries",false),
      new XElement(ns+"StopIfGoingOnBatteries",false),
      new XElement(ns+"StartWhenAvailable",true),
      new XElement(ns+"ExecutionTimeLimit","PT3M")),
    new XElement(ns+"Actions",new XAttribute("Context","System"),
      new XElement(ns+"Exec",new XElement(ns+"Command",Path.Combine(Environment.SystemDirectory,@"WindowsPowerShell\v1.0\powershell.exe")),
        new XElement(ns+"Arguments",Command(id,until)))));
   return doc.ToString();
  }
  public static void Register(string id,DateTime until) {
   dynamic svc=Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service",true));
   svc.Connect();
   dynamic folder=svc.GetFolder(@"\");
   // The task name includes the session id, so each session gets its own task.
   dynamic task=folder.RegisterTask("Pauza-Release-"+id,TaskXml(id,until),2,"SYSTEM",null,5,null);
   // The task is rejected if it comes back disabled or reports state 1.
   if (!(bool)task.Enabled || ((int)task.State==1)) throw new Exception("Таймер отключён. Блокировка отменена.");
  }
  public static void CheckRelease(string id,DateTime until) {
   dynamic svc=Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service",true));
   svc.Connect(); dynamic task=svc.GetFolder(@"\").GetTask("Pauza-Release-"+id);
   string actual=(string)task.Xml;
   // Takes the Arguments text from the stored task XML and compares it with a freshly built
   // command.
   var command=XDocument.Parse(actual).Descendants().Single(x=>x.Name.LocalName=="Arguments").Value;
   if (!(bool)task.Enabled || !SameCommand(command,Command(id,until))) throw new Exception("Не удалось подтвердить таймер этой версии. Добавление отменено.");
  }
  public static void Add(string path,string id,string[] domains,Action<string,DateTime> verify,Action<string,string[]> apply) {
   string old=Read(path);
   // Refuses when the session has no end time or ends within 10 seconds.
   DateTime? until=Extensions.Find(old,id).End;
   if (until==null || until.Value<=DateTime.UtcNow.AddSeconds(10)) throw new Exception("Сеанс уже заканчивается или изменился. Открой «Паузу» заново.");
   string[] listed=Listed(old);
   string[] added=Domains(string.Join(",",domains),false).Except(listed).ToArray();
   if (added.Length==0) throw new Exception("Эти адреса уже добавлены.");
   // Revalidates all listed names plus the additions against the count and length limits.
   Domains(string.Join(",",listed.Concat(added)),false);
   // apply receives the session's existing names plus the new ones.
   string[] all=Extensions.Find(old,id).Names.Concat(added).ToArray();
   byte[] more=Addition(old,added,id,until.Value,extend:true);
   verify(id,until.Value);
   Commit(path,old,more,id,until.Value,all,apply);
  }
  public static DateTime Start(string path,string[] domains,int days,Action<string,DateTime> register,Action<string,string[]> apply=null,bool demo=false,bool separate=false) {
   if (days<1 || days>MaxDays) throw new Exception("Укажи целое число дней от 1 до 365.");
   string[] names=demo ? Domains("example.org",true) : Domains(string.Join(",",domains),false);
   string id=Guid.NewGuid().ToString("N");
   DateTime raw=demo ? DateTime.UtcNow.AddSeconds(120) : DateTime.UtcNow.AddDays(days);
   // Rounds up to a whole second after raw. For example, 10:00:00.4 becomes 10:00:01.4 and is
   // truncated to 10:00:01, matching the second-precision trigger time.
   DateTime until=raw.AddSeconds(1); until=until.AddTicks(-(until.Ticks%TimeSpan.TicksPerSecond));
   string old=Read(path);
   if (separate) {
    // A separate group needs an existing group, and the combined list must still fit the limits.
    if (Extensions.Groups(old).Length==0) throw new Exception("Сеанс завершён.");
    Domains(string.Join(",",Listed(old).Concat(names)),false);
   }
   byte[] more=Addition(old,names,id,until,false,separate);
   if (old.Length+more.Length>32<<20) throw new IOException("Файл hosts слишком большой.");
   // The release task is registered before the hosts write, so entries are not written without a
   // task to remove them.
   register(id,until); Commit(path,old,more,id,until,names,apply);
   return until;
  }
  static void Commit(string path,string old,byte[] more,string id,DateTime until,string[] names,Action<string,string[]> apply) {
   if (old.Length+more.Length>32<<20) throw new IOException("Файл hosts слишком большой.");
   using (FileStream fs=new FileStream(path,FileMode.Open,FileAccess.ReadWrite,FileShare.Read)) {
    // Перед самой записью повторно проверяем прочитанный текст, чтобы чужие изменения не потерялись.
    if (fs.Length!=old.Length || !new BinaryReader(fs).ReadBytes(old.Length).SequenceEqual(Latin.GetBytes(old)))
     throw new IOException("Файл hosts изменился. Повтори запуск.");
    // Writing is refused within 3 seconds of the end, because the release may already be due.
    if (DateTime.UtcNow>=until.AddSeconds(-3)) throw new Exception("Время запуска истекло. Повтори попытку.");
    // A failed write truncates the file back to its original length before rethrowing.
    try { fs.Write(more,0,more.Length); fs.Flush(true); }
    catch { fs.SetLength(old.Length); throw; }
    // An apply failure leaves the hosts entries in place, and the message says so.
    if (apply!=null) { try { apply(id,names); } catch(Exception ex) { throw new Exception("Записи в hosts добавлены. Не удалось записать все правила браузеров. "+ex.Message); } }
   }
  }
  /// <summary>
  /// Returns true only when the current token holds the Administrators role.
  /// </summary>
  public static bool Admin() { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
 }
}
