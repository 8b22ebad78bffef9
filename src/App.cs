/*
 * The class both drives a WPF window and acts as its own elevated worker. With no arguments it
 * shows the window built from the embedded "Main.xaml". With "--block" or "--floor" it runs as an
 * administrator child process and exits with a code. The window switches between four grids: Home
 * reads the hosts text into groups and a signature, Edit checks the day count, Review resolves
 * addresses in the background and fills pending, and Renew computes a new end date. Confirm and
 * Renew relaunch this executable elevated, and the shared busy flag keeps the two from
 * overlapping.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

namespace Pauza
{
    class App
    {
        /// <summary>
        /// Every control lookup goes through FindName on this window, so the string names used
        /// below must match names in the XAML.
        /// </summary>
        readonly Window window = (Window)XamlReader.Parse(Core.Resource("Main.xaml"));
        /// <summary>
        /// Each tick rereads the hosts text, but only while Home is showing and no elevated child
        /// is running.
        /// </summary>
        readonly DispatcherTimer refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        /// <summary>
        /// Set only after every IP's details have finished without cancellation; Confirm does
        /// nothing while this is null.
        /// </summary>
        Block.Plan pending;
        string page;
        int days;
        bool busy;
        CancellationTokenSource search;
        /// <summary>
        /// Last end date computed by PreviewEnd; Renew copies it before awaiting, because
        /// PreviewEnd runs again in its finally block.
        /// </summary>
        DateTime target;
        Extensions.Group[] groups = new Extensions.Group[0];
        /// <summary>
        /// Signature of the last loaded groups. Read skips rebuilding the list when it is
        /// unchanged, and both elevated commands pass it to the child.
        /// </summary>
        string signature = "";

        public App()
        {
            // Opening the editor clears the sites and resets the day count to 1; Duration then
            // recomputes the Next button and the end-date hint.
            Btn("BlockButton").Click += (s, e) => { Page("Edit"); Box("Sites").Clear(); Box("Days").Text = "1"; Duration(); Box("Sites").Focus(); };
            Box("Sites").TextChanged += (s, e) => Duration();
            Box("Days").TextChanged += (s, e) => Duration();
            Box("Days").GotKeyboardFocus += (s, e) => Box("Days").SelectAll();
            Btn("Cancel").Click += (s, e) => Home();
            Btn("Next").Click += (s, e) => Preview();
            Btn("Back").Click += (s, e) => Page("Edit");
            Btn("Confirm").Click += (s, e) => Confirm();
            Btn("RenewButton").Click += (s, e) => { Page("Renew"); Box("NewDays").Clear(); PreviewEnd(); Box("NewDays").Focus(); };
            Btn("RenewBack").Click += (s, e) => Home();
            Btn("RenewNow").Click += (s, e) => Renew();
            Box("NewDays").TextChanged += (s, e) => PreviewEnd();
            refresh.Tick += (s, e) => { if (page == "Home" && !busy) Read(); };
            // Cancelling the search lets any Preview continuations still in flight return without
            // touching the closed window.
            window.Closed += (s, e) => { refresh.Stop(); if (search != null) search.Cancel(); };
        }

        /// <summary>
        /// Home fills the list before ShowDialog, which blocks until the window closes.
        /// </summary>
        void Show() { Home(); refresh.Start(); window.ShowDialog(); }
        T Get<T>(string key) where T : class { return (T)window.FindName(key); }
        TextBox Box(string n) { return Get<TextBox>(n); }
        Button Btn(string n) { return Get<Button>(n); }
        TextBlock Label(string n) { return Get<TextBlock>(n); }
        /// <summary>
        /// Stored times are UTC and are converted to local time only for display.
        /// </summary>
        static string When(DateTime time) { return time.ToLocalTime().ToString("dd.MM.yyyy HH:mm"); }

        /// <summary>
        /// Exit codes: 0 means success, 2 means the process is not elevated or the arguments are
        /// not recognised, and 1 means an exception whose message was shown. The "--block" code
        /// comes from Block.Apply.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                if (args.Length == 0) { new App().Show(); return 0; }
                if (!Core.Admin()) return 2;
                if (args.Length == 3 && args[0] == "--floor")
                {
                    // The child receives the target as raw ticks, e.g. "--floor <signature>
                    // 638..."; here they are rebuilt as a UTC DateTime.
                    Extensions.Floor(new DateTime(long.Parse(args[2]), DateTimeKind.Utc), args[1]);
                    return 0;
                }
                if (args.Length == 6 && args[0] == "--block")
                    return Block.Apply(Block.Unpack(args[3], args[4], args[5]), int.Parse(args[1]), args[2]);
                return 2;
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, "Пауза", MessageBoxButton.OK, MessageBoxImage.Warning);
                return 1;
            }
        }

        /// <summary>
        /// Picks the Russian plural form from the last one and two digits. For example, 21 gives
        /// "21 день", 3 gives "3 дня", 12 gives "12 дней", and 111 gives "111 дней" because its
        /// last two digits fall in 11–14.
        /// </summary>
        public static string DayText(int n)
        {
            int one = n % 10, two = n % 100;
            return n + " " + (two >= 11 && two <= 14 ? "дней" : one == 1 ? "день" : one >= 2 && one <= 4 ? "дня" : "дней");
        }

        /// <summary>
        /// Returns 0 for anything invalid, and callers treat 0 as "no valid value".
        /// NumberStyles.None rejects signs and inner spaces, so "+5" gives 0 while " 05 " gives 5;
        /// values outside 1–365 also give 0.
        /// </summary>
        internal static int Days(string value)
        {
            int n;
            return int.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out n) && n >= 1 && n <= Core.MaxDays ? n : 0;
        }

        /// <summary>
        /// Cancelling here makes an in-flight Preview stop updating controls once the user leaves
        /// the Review page.
        /// </summary>
        void Page(string name)
        {
            if (search != null) { search.Cancel(); search = null; }
            page = name;
            foreach (string n in new[] { "Home", "Edit", "Review", "Renew" })
                Get<Grid>(n).Visibility = n == name ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// One row is added per site name, ordered by group end, so names sharing a group show the
        /// same end date.
        /// </summary>
        void List()
        {
            StackPanel list = Get<StackPanel>("List");
            list.Children.Clear();
            foreach (Extensions.Group group in groups.OrderBy(g => g.End))
                foreach (string item in group.Names)
                {
                    var row = new DockPanel { Margin = new Thickness(1, 10, 1, 10) };
                    var end = new TextBlock { Text = When(group.End), Foreground = Label("Status").Foreground, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
                    DockPanel.SetDock(end, Dock.Right);
                    row.Children.Add(end);
                    row.Children.Add(new TextBlock { Text = item, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold });
                    list.Children.Add(row);
                }
            Label("Empty").Visibility = list.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Renewing needs at least one group that has not ended yet.
            Btn("RenewButton").IsEnabled = !busy && groups.Any(g => g.End > DateTime.UtcNow);
            Btn("BlockButton").IsEnabled = !busy;
        }

        /// <summary>
        /// Clearing the signature forces Read to rebuild the list. A non-empty note replaces the
        /// status text that Read has just written.
        /// </summary>
        void Home(string note = "")
        {
            Page("Home");
            signature = "";
            Read();
            if (note.Length > 0) Label("Status").Text = note;
        }

        void Read()
        {
            try
            {
                var loaded = Extensions.Groups(Core.Read(Core.Hosts));
                string next = Extensions.Signature(loaded);
                // Even when the hosts text is unchanged, time passes, so the Renew button state is
                // recomputed in case the last group has expired.
                if (signature == next) { Btn("RenewButton").IsEnabled = !busy && groups.Any(g => g.End > DateTime.UtcNow); return; }
                groups = loaded;
                signature = next;
                List();
                Label("Status").Text = groups.Length == 0 ? "" : "Ближайшее окончание: " + When(groups.Min(g => g.End));
            }
            catch (Exception error) { Label("Status").Text = "Не удалось прочитать hosts. " + error.Message; }
        }

        void Duration()
        {
            days = Days(Box("Days").Text);
            // Next requires a valid day count and some non-blank site text.
            Btn("Next").IsEnabled = days > 0 && !string.IsNullOrWhiteSpace(Box("Sites").Text);
            Label("End").Text = days == 0 ? "Укажи целое число от 1 до 365." : "Для новых адресов до " + When(DateTime.UtcNow.AddDays(days));
        }

        string Summary(Block.Plan p)
        {
            // Counts planned names already present in any group. For example, a plan for a and b
            // with b already listed gives old = 1.
            int old = p.Names.Intersect(groups.SelectMany(g => g.Names)).Count();
            return "IP: " + p.Ips.Length + "   ·   Для новых адресов: " + DayText(days) +
                (old == 0 ? "" : "\nУже в списке: " + old + ". Их срок не изменится.");
        }

        static string Missing(Block.Plan p)
        {
            return p.Missing.Length == 0 ? "" :
                "Без публичного IP, только правила по имени:\r\n" + string.Join(", ", p.Missing) + "\r\n\r\n";
        }

        /// <summary>
        /// Each run creates its own token source. Page or a later Preview cancels it, so every
        /// await checks this run's token before writing to the controls.
        /// </summary>
        async void Preview()
        {
            // The guard repeats the button's validity check at the moment of the click.
            if (!Btn("Next").IsEnabled) return;
            string input = Box("Sites").Text;
            Page("Review");
            pending = null;
            CancellationTokenSource generation = search = new CancellationTokenSource();
            CancellationToken token = generation.Token;
            Btn("Confirm").IsEnabled = false;
            Label("Summary").Text = "Проверяем адреса…";
            Box("Details").Text = "Запрашиваем IP у DNS-сервера Windows.";
            try
            {
                Block.Plan p = await Task.Run(() => Block.Resolve(input, Firewall.Resolve));
                if (token.IsCancellationRequested) return;
                Label("Summary").Text = Summary(p);
                // Each IP starts with a placeholder, and each finished lookup replaces only its
                // own slot before the whole text is rebuilt.
                var results = new string[p.Ips.Length];
                for (int i = 0; i < results.Length; i++)
                    results[i] = p.Ips[i] + "\r\nИщем другие домены…";
                Box("Details").Text = Missing(p) + string.Join("\r\n\r\n", results);
                // At most four Block.Details calls run at once. Their continuations resume on the
                // UI thread, so writing to results and the text box here is serialized.
                var throttle = new SemaphoreSlim(4);
                var work = p.Ips.Select(async (ip, index) =>
                {
                    await throttle.WaitAsync(token);
                    try
                    {
                        string text = await Task.Run(() => Block.Details(p, ip, token), token);
                        if (token.IsCancellationRequested) return;
                        results[index] = text;
                        Box("Details").Text = Missing(p) + string.Join("\r\n\r\n", results);
                    }
                    finally
                    {
                        throttle.Release();
                    }
                }).ToArray();
                // If cancellation happens while waiting, WaitAsync throws; the catch below returns
                // quietly because the token is cancelled.
                await Task.WhenAll(work);
                if (token.IsCancellationRequested) return;
                pending = p;
                Btn("Confirm").IsEnabled = true;
            }
            catch (Exception error)
            {
                if (token.IsCancellationRequested) return;
                Label("Summary").Text = "Блокировка не запускалась";
                Box("Details").Text = error.GetBaseException().Message;
            }
        }

        /// <summary>
        /// The runas verb relaunches this same executable through the UAC prompt. The wait runs on
        /// a pool thread so the window stays responsive, and the child's exit code is returned.
        /// </summary>
        async Task<int> Admin(string args)
        {
            var info = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, args) { UseShellExecute = true, Verb = "runas" };
            using (var child = Process.Start(info)) { await Task.Run(() => child.WaitForExit()); return child.ExitCode; }
        }

        async void Confirm()
        {
            if (pending == null || busy) return;
            Block.Plan p = pending;
            busy = true;
            Btn("Back").IsEnabled = Btn("Confirm").IsEnabled = false;
            try
            {
                // The child receives the days, the current signature and the packed plan as
                // separate arguments.
                int code = await Admin("--block " + days + " " + signature + " " + p.Pack());
                // Exit code 4 continues with a warning, while any other non-zero code returns to
                // Home without probing.
                if (code != 0 && code != 4) { busy = false; Home("Не все правила подтверждены. Проверь список."); return; }
                Label("Summary").Text = "Проверяем соединение по TCP 443…";
                int ok = 0, blocked = 0;
                // Probes run in batches of eight. Firewall.Direct results count 1 as reachable and
                // -1 as refused; any other value counts as neither. For example, with 10 IPs, ok =
                // 0 and blocked = 7, the last message reports 7 of 10.
                for (int i = 0; i < p.Ips.Length; i += 8)
                {
                    var results = await Task.WhenAll(p.Ips.Skip(i).Take(8).Select(Firewall.Direct));
                    ok += results.Count(x => x == 1);
                    blocked += results.Count(x => x == -1);
                }
                string text = ok > 0 ? "Есть доступ по TCP 443 к " + ok + " из " + p.Ips.Length + " IP."
                    : blocked == p.Ips.Length ? "Windows отклонила прямое подключение ко всем выбранным IP на порту 443."
                    : "Правила записаны. Прямой запрет подтверждён для " + blocked + " из " + p.Ips.Length + " IP.";
                if (code == 4) text += " Часть правил браузеров не подтверждена.";
                // busy is cleared before Home so that List re-enables the Block and Renew buttons.
                busy = false;
                Home(text);
            }
            catch (Win32Exception error) { if (error.NativeErrorCode != 1223) MessageBox.Show(window, error.Message); }
            catch (Exception error) { MessageBox.Show(window, error.Message); }
            finally { busy = false; Btn("Back").IsEnabled = Btn("Confirm").IsEnabled = true; }
        }

        /// <summary>
        /// Changes are counted per site name, not per group. Extensions.NewEnd decides each group's
        /// new end, and a group whose end is unchanged counts as kept. Renew is enabled only if at
        /// least one name would change.
        /// </summary>
        void PreviewEnd()
        {
            int count = Days(Box("NewDays").Text);
            Btn("RenewNow").IsEnabled = false;
            if (count == 0) { Label("Target").Text = "Введи число от 1 до 365."; Box("Changes").Clear(); Label("Counts").Text = ""; return; }
            target = Extensions.Target(DateTime.UtcNow, count);
            int done = 0, kept = 0;
            var text = new StringBuilder();
            foreach (Extensions.Group group in groups.OrderBy(g => g.End))
            {
                DateTime next = Extensions.NewEnd(group.End, target);
                foreach (string item in group.Names)
                {
                    text.AppendLine(item);
                    if (next == group.End) { kept++; text.AppendLine(When(group.End) + "   ·   без изменений"); }
                    else { done++; text.AppendLine(When(group.End) + "  →  " + When(next)); }
                    text.AppendLine();
                }
            }
            Label("Target").Text = "Новая дата: " + When(target);
            Label("Counts").Text = "Продлится: " + done + "   ·   Без изменений: " + kept;
            Box("Changes").Text = text.ToString();
            Btn("RenewNow").IsEnabled = done > 0;
        }

        async void Renew()
        {
            if (busy) return;
            // Recomputing first makes target match the current input before the button state is
            // checked.
            PreviewEnd();
            if (!Btn("RenewNow").IsEnabled) return;
            busy = true;
            Btn("RenewBack").IsEnabled = Btn("RenewNow").IsEnabled = Box("NewDays").IsEnabled = false;
            DateTime until = target;
            try
            {
                int code = await Admin("--floor " + signature + " " + until.Ticks);
                busy = false;
                Home("");
                // Success is reported only if the child exited with 0 and, after the reread, every
                // group ends at or after until. For example, a group still ending before until
                // shows the warning.
                Label("Status").Text = code == 0 && groups.Length > 0 && groups.All(g => g.End >= until) ? "Таймер обновлён." : "Проверь даты. Обновлены не все сроки.";
            }
            catch (Win32Exception error) { if (error.NativeErrorCode != 1223) MessageBox.Show(window, error.Message); }
            catch (Exception error) { MessageBox.Show(window, error.Message); }
            finally { busy = false; Btn("RenewBack").IsEnabled = Box("NewDays").IsEnabled = true; PreviewEnd(); }
        }
    }
}
