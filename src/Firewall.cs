/*
 * Checks and adds temporary outbound web-port rules for a short list of public addresses, bound to
 * an active pause session, and can probe whether an address answers. Install validates the list
 * with CheckIps and Public, confirms the session has time left and every active firewall profile
 * is enabled, then registers a Task Scheduler cleanup built by CleanupXml before it adds a TCP
 * rule and a UDP rule. Both rules and the task share the name prefix plus one random batch id,
 * which the cleanup script uses to find and delete them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Pauza
{
    internal static class Firewall
    {
        private const string Prefix = "Pauza-Web-";
        internal static bool Public(IPAddress ip)
        {
            if (IPAddress.IsLoopback(ip)) return false;
            byte[] b = ip.GetAddressBytes();
            if (b.Length == 16)
                return (b[0] & 0xe0) == 0x20 && !(b[0]==0x20 && b[1]==0x1 && b[2]==0xd && b[3]==0xb8) && !(b[0]==0x20 && b[1]==0x02);
            return !(b[0]==0 || b[0]==10 || b[0]==127 || b[0]>=224 || (b[0]==100 && b[1]>=64 && b[1]<128) || (b[0]==169 && b[1]==254) || (b[0]==172 && b[1]>=16 && b[1]<=31) || (b[0]==192 && (b[1]==168 || (b[1]==0 && (b[2]==0 || b[2]==2)) || (b[1]==88 && b[2]==99))) || (b[0]==198 && (b[1]==18 || b[1]==19 || (b[1]==51 && b[2]==100))) || (b[0]==203 && b[1]==0 && b[2]==113));
        }
        public static string[] Resolve(string host)
        {
            var found = new HashSet<string>();
            // Record types 1 and 28 are A and AAAA, and the trailing dot makes the name fully
            // qualified. The HashSet drops duplicates, and sorting gives a stable order.
            foreach (ushort t in new ushort[]{1,28})
                foreach (IPAddress a in Rules.Lookup(host + ".", t, 2496u))
                    if (Public(a)) found.Add(a.ToString());
            return found.OrderBy(s => s).ToArray();
        }
        public static string CleanupXml(string batch, DateTime until)
        {
            // The batch is pasted into a PowerShell command and a task name, so only 32 lowercase
            // hex characters, the Guid "N" form, are accepted. \z also refuses a trailing newline.
            if (!Regex.IsMatch(batch, @"\A[a-f0-9]{32}\z")) throw new ArgumentException("batch");
            XElement root=XElement.Parse(Core.TaskXml(batch,until));XNamespace ns=root.Name.Namespace;
            root.Descendants(ns+"Description").Single().Value="Пауза • Удалить два временных правила брандмауэра для веб-соединений.";
            string name=Prefix+batch;
            // The tick check makes an early trigger exit without doing anything. Because until is
            // compared with UtcNow, it must be a UTC time. The script then removes both rules and
            // deletes its own task.
            string payload="$ErrorActionPreference='Stop'; if ([DateTime]::UtcNow.Ticks -lt "+until.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)+"L) {exit 0}; $fw=New-Object -ComObject HNetCfg.FwPolicy2; foreach($name in @('"+name+"-TCP','"+name+"-UDP')) { $fw.Rules.Remove($name) }; $s=New-Object -ComObject Schedule.Service; $s.Connect(); $s.GetFolder('\\').DeleteTask('"+name+"',0)";
            root.Descendants(ns+"Arguments").Single().Value="-NoLogo -NoProfile -NonInteractive -Command \""+payload+"\"";return root.ToString();
        }
        private static void Schedule(string batch,DateTime until)
        {
            dynamic svc=Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service",true));
            svc.Connect();
            dynamic folder=svc.GetFolder("\\");
            // Flag 2 creates the task, and logon type 5 runs it as the SYSTEM service account.
            // State 1 means disabled.
            dynamic task=folder.RegisterTask(Prefix+batch,CleanupXml(batch,until),2,"SYSTEM",null,5,null);
            if(!task.Enabled||((int)task.State==1)) throw new Exception("Таймер не зарегистрирован.");
        }
        internal static string[] CheckIps(string raw)
        {
            string[] items=raw.Split(',').Distinct().ToArray();
            if(items.Length==0||items.Length>128)throw new Exception("За один раз можно добавить до 128 IP.");
            IPAddress ip;foreach(var item in items)if(!IPAddress.TryParse(item,out ip)||!Public(ip)||ip.ToString()!=item||item.Contains("%"))throw new Exception("В списке присутствует недопустимый адрес.");
            return items;
        }
        public static void Preflight()
        {
            dynamic fw=Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2",true));
            // Bits 1, 2 and 4 are the domain, private and public profiles. Each active profile
            // must have the firewall on.
            int mask=fw.CurrentProfileTypes;int[] bits={1,2,4};
            foreach(int b in bits)if((mask&b)!=0&&!(bool)fw.FirewallEnabled[b])throw new Exception("Брандмауэр отключён. Новые правила не добавлены.");
            if(mask==0)throw new Exception("Нет активных профилей брандмауэра.");
        }
        public static int Install(string session,string raw)
        {
            string[] ips=CheckIps(raw);var group=Extensions.Find(Core.Read(Core.Hosts),session);
            if(group.End<=DateTime.UtcNow.AddSeconds(20))throw new Exception("Сеанс истёк или скоро закончится.");
            Core.CheckRelease(session,group.End);
            string batch=Guid.NewGuid().ToString("N");
            dynamic fw = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true));
            int mask = fw.CurrentProfileTypes; int[] bits={1,2,4};
            foreach(int b in bits)if((mask&b)!=0&&!(bool)fw.FirewallEnabled[b])throw new Exception("Брандмауэр Windows отключён в активном профиле. Правила не добавлены.");
            // Holding the hosts file open with FileShare.Read blocks writers while the session end
            // is re-read and compared. A changed end, or less than 15 seconds left, returns 3
            // without adding rules.
            using(var stream=new FileStream(Core.Hosts,FileMode.Open,FileAccess.Read,FileShare.Read)){
                // Conservatively reject a session with less than 15 seconds left.
                if(Extensions.Find(Core.Latin.GetString(new BinaryReader(stream).ReadBytes((int)stream.Length)),session).End!=group.End||DateTime.UtcNow.AddSeconds(15)>=group.End)return 3;
                // The cleanup task is registered before any rule exists, so each added rule
                // already has a removal scheduled.
                Schedule(batch,group.End);
                var names=new List<string>();try{foreach(int proto in new[]{6,17}){
                    if(DateTime.UtcNow.AddSeconds(3)>=group.End)throw new Exception("Время сеанса истекло.");
                    dynamic rule=Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule",true));
                    string name=Prefix+batch+(proto==6?"-TCP":"-UDP"); rule.Name=name;
                    rule.Description="Пауза • Сеанс "+session+" • до "+group.End.ToLocalTime().ToString("s"); rule.Direction=2; rule.Protocol=proto; rule.RemotePorts="80,443"; rule.RemoteAddresses=string.Join(",",ips);rule.Profiles=int.MaxValue; rule.Action=0; rule.Enabled=true;
                    fw.Rules.Add(rule);names.Add(name);
                    dynamic saved=fw.Rules.Item(name);
                    // The rule is read back, and its Enabled, Action, Direction and Protocol must
                    // match what was set.
                    if(!saved.Enabled||(int)saved.Action!=0||(int)saved.Direction!=2||(int)saved.Protocol!=proto)throw new Exception("Запись правила не подтверждена.");
                }}catch{foreach(string name in names){try{fw.Rules.Remove(name);}catch{}}throw;}
                return 0;}
        }
        internal static async Task<int> Direct(string raw)
        {
            IPAddress a=IPAddress.Parse(raw);if(!Public(a))return 0;
            using(var c=new TcpClient(a.AddressFamily)){
                try{
                    // Returns 1 if the connection succeeds within 4 seconds. It returns 0 for a
                    // non-public address, a timeout or another socket error.
                    Task t=c.ConnectAsync(a,443);
                    if(await Task.WhenAny(t,Task.Delay(4000))!=t)return 0;
                    await t;return 1;
                }catch(SocketException ex){
                    // AccessDenied is legitimate during a pause.
                    return ex.SocketErrorCode==SocketError.AccessDenied?-1:0;}
            }
        }
    }
}
