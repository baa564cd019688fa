/*
 * Runs a WPF desktop program that measures how stable the network connection is. Main creates one
 * MainApp, which loads the main window from embedded XAML, wires its controls and starts a
 * one-second DispatcherTimer; each tick calls Refresh, which redraws every tile from a Monitor
 * snapshot. Each test replaces the Monitor. Refresh notices when that Monitor has finished and
 * calls OnFinished once, which shows the verdict, writes the automatic report and releases the
 * keep-awake request. Pro status comes from a license key or an online account, and it controls
 * test length, the report and the CSV export. Command-line switches load demo data or run an
 * unattended mode that renders the window to a PNG and then exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using PelvoTor;
using Microsoft.Win32;

namespace MelvoRia
{
    /// <summary>
    /// Main creates a single instance. Its fields are read and replaced by the timer tick, the
    /// button handlers and the dialog callbacks, all of which run on the window's dispatcher.
    /// </summary>
    public class MainApp
    {
        // ------------------------------------------------------------
        // Standby / ecran pornit
        // ------------------------------------------------------------
        // În versiunea Premium testul poate dura ore sau o noapte
        // întreagă, iar un laptop adormit pus la culcare întrerupe
        // măsurătorile. Cât timp e selectat un test, îi cerem lui
        // Windows să nu adoarmă și să nu oprească ecranul. La stop
        // (manual, scurs sau închidere aplicație) cerem înapoi
        // comportamentul normal al calculatorului.
        // ES_CONTINUOUS ține solicitarea activă până se cheamă din nou
        // cu ES_CONTINUOUS singur, iar ES_DISPLAY_REQUIRED cere ca
        // ecranul să rămână pornit, nu doar să evite somnul.

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint flags);

        /// <summary>
        /// Longest test, in minutes, allowed without Pro. It is also the fallback when no duration
        /// button is checked. The only other duration allowed without Pro is 15.
        /// </summary>
        private const int FreeMinutes = 60;

        /// <summary>
        /// Current test. StartTest replaces it with a fresh instance, so chart.Source must be
        /// pointed at the new object every time this field changes.
        /// </summary>
        private Monitor mon;
        private Chart chart;
        /// <summary>
        /// Main window loaded from XAML. F and T look names up in its namescope, so Build must
        /// assign it before any lookup.
        /// </summary>
        private Window win;
        /// <summary>
        /// Starts as an empty account so that Pro and LicName can read it before Cont.Load runs.
        /// Logout resets it to a new empty account.
        /// </summary>
        private Account acct = new Account();
        /// <summary>
        /// Key returned by Licensing.Load. It becomes null after RemoveBtn, and both Pro and
        /// LicName check for that.
        /// </summary>
        private License lic;
        /// <summary>
        /// One-second tick that drives Refresh for as long as the window exists.
        /// </summary>
        private DispatcherTimer timer;
        // ------------------------------------------------------------
        // Wake lock — testul nu trebuie întrerupt de standby
        // ------------------------------------------------------------

        private static void Awake(bool on)
        {
            // Exceptions from the native call are swallowed, so failing to keep the machine awake
            // never stops or blocks a test. The request is made from the UI thread, and
            // Awake(false) sends the plain continuous flag that the note above describes as ending
            // it.
            try { SetThreadExecutionState(on ? 0x80000003u : 0x80000000u); }
            catch (Exception) { }
        }

        /// <summary>
        /// Either source grants Pro: a key whose IsPro holds, or an account whose IsPremium holds.
        /// With neither, only 15 and FreeMinutes are allowed, and NeedPro blocks saving.
        /// </summary>
        private bool Pro { get { return (lic != null && lic.IsPro) || acct.IsPremium; } }

        private string LicName
        {
            get
            {
                // The account name takes priority over the key holder's name. With no premium
                // account and no key, the result is an empty string.
                if (acct.IsPremium) return acct.DisplayName;
                return lic == null ? "" : lic.Name;
            }
        }

        /// <summary>
        /// True while the window shows the --demo data. StartTest clears it. While it is set,
        /// Refresh keeps the latency tiles filled even though nothing is running.
        /// </summary>
        private bool demo;
        /// <summary>
        /// Guards OnFinished so the end-of-test work runs only once per test. StartTest resets it.
        /// </summary>
        private bool finishedShown;
        /// <summary>
        /// Null unless the current test runs with Pro. FolderBtn falls back to TestsDir when this
        /// is null or the folder no longer exists.
        /// </summary>
        private string testDir;   // folderul cu raportul automat de la Premium

        public static string TestsDir
        {
            // Root folder for the automatic per-test folders. Each Pro test gets its own
            // timestamped subfolder below it.
            get { return System.IO.Path.Combine(Licensing.AppDataDir, "Teste"); }
        }

        /// <summary>
        /// WPF requires the main thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Licensing.UseWifiStabil();

            Application app = new Application();
            // Closing the main window ends the process. The capture mode relies on this after it
            // calls win.Close.
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            // Unhandled exceptions on the UI thread are shown in a message box and marked handled,
            // so the program keeps running instead of terminating.
            app.DispatcherUnhandledException += delegate(object s, DispatcherUnhandledExceptionEventArgs e) {
                MessageBox.Show("A apărut o eroare:\n\n" + e.Exception.Message,
                    "Wi-Fi Stabil", MessageBoxButton.OK, MessageBoxImage.Error);
                e.Handled = true;
            };
            // Build creates and wires the window. Run then shows it and blocks until shutdown.
            MainApp m = new MainApp();
            m.Build();
            app.Run(m.win);
        }

        private static Brush B(string hex)
        {
            // Parses a colour string such as #22C55E and returns a new brush on every call.
            return (Brush)new BrushConverter().ConvertFromString(hex);
        }

        private static Window LoadWindow(string res)
        {
            // Loads the XAML resource embedded under exactly the manifest name passed in. The
            // stream is disposed once XamlReader has built the window.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(res))
                return (Window)XamlReader.Load(s);
        }

        private T F<T>(string name) where T : class
        {
            // Returns null when the name is absent or the element has a different type. Callers
            // dereference the result directly, so the XAML names must match.
            return win.FindName(name) as T;
        }

        private TextBlock T(string name)
        {
            return F<TextBlock>(name);
        }

        // --nume întoarce "", --nume=valoare întoarce valoarea, lipsa întoarce null.
        private static string Arg(string name)
        {
            // Scans every process argument; the first argument, the executable path, is checked
            // like the rest. A plain switch gives an empty string, so callers test for null to
            // mean absent and for empty to mean given without a value.
            foreach (string a in Environment.GetCommandLineArgs())
            {
                if (a.Equals("--" + name, StringComparison.OrdinalIgnoreCase)) return "";
                // Example: for name marime and the argument --marime=1280x720, the code skips 6 +
                // 3 characters (two dashes and the equals sign) and returns 1280x720.
                if (a.StartsWith("--" + name + "=", StringComparison.OrdinalIgnoreCase))
                    return a.Substring(name.Length + 3);
            }
            return null;
        }

        private void Build()
        {
            win = LoadWindow("MainWindow.xaml");
            Rect area = SystemParameters.WorkArea;
            // Outside capture mode, a window larger than the work area minus a 20-pixel margin is
            // clamped and maximized. For example, a 1400×900 window on a 1366×728 work area
            // becomes 1366×728 and opens maximized. Capture mode skips this and lays the content
            // out at its own size later.
            if (Arg("captura") == null && (win.Width > area.Width - 20 || win.Height > area.Height - 20))
            {
                // The minimums are lowered first; otherwise they would override the smaller Width
                // and Height assigned next.
                win.MinWidth = Math.Min(win.MinWidth, area.Width);
                win.MinHeight = Math.Min(win.MinHeight, area.Height);
                win.Width = Math.Min(win.Width, area.Width);
                win.Height = Math.Min(win.Height, area.Height);
                win.WindowState = WindowState.Maximized;
            }
            try
            {
                // The window icon is taken from the executable's own icon. Any failure leaves the
                // default icon.
                win.Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location).Handle,
                    Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            catch (Exception) { }

            chart = new Chart();
            // The chart is created in code and placed inside the ChartHost border. It draws
            // whatever Monitor its Source points to.
            F<Border>("ChartHost").Child = chart;
            // An idle Monitor lets Refresh run before the first test is started.
            mon = new Monitor();
            chart.Source = mon;

            lic = Licensing.Load();
            Licensing.CopyToExeDirIfMissing(lic);
            // In capture mode the empty account is kept, so screenshots never show a saved login,
            // and RefreshAccountAsync also returns at once.
            if (Arg("captura") == null) acct = Cont.Load();
            // Labels are set from the cached state first. RefreshAccountAsync may update them
            // again once the server answers.
            UpdateLicenseUi();
            RefreshAccountAsync();

            // The licence badge, the Free banner and the Pro button all open the same activation
            // dialog.
            MouseButtonEventHandler openPro = delegate { ShowActivation(); };
            F<Border>("LicBadge").MouseLeftButtonUp += openPro;
            F<Border>("FreeBanner").MouseLeftButtonUp += openPro;
            F<Button>("ProBtn").Click += delegate { ShowActivation(); };
            // One button toggles between two actions: it stops a running test or starts a new one.
            // StartTest and OnFinished switch its label, icon and colour to match.
            F<Button>("StartBtn").Click += delegate {
                if (mon.Running) StopTest();
                else StartTest();
            };
            F<Button>("ReportBtn").Click += delegate { SaveReport(); };
            F<Button>("CsvBtn").Click += delegate { SaveCsv(); };
            F<Button>("FolderBtn").Click += delegate {
                // Opens the current test's folder when it still exists, otherwise the general
                // tests folder. The folder is created first so Explorer has something to open, and
                // failures are ignored.
                string dir = testDir != null && Directory.Exists(testDir) ? testDir : TestsDir;
                try
                {
                    Directory.CreateDirectory(dir);
                    Process.Start("explorer.exe", "\"" + dir + "\"");
                }
                catch (Exception) { }
            };
            F<Border>("WarnBox").MouseLeftButtonUp += delegate {
                // Only the location warning carries the locatie tag, so only that warning opens
                // the Windows privacy settings when clicked.
                if (F<Border>("WarnBox").Tag as string == "locatie")
                {
                    try { Process.Start("ms-settings:privacy-location"); }
                    catch (Exception) { }
                }
            };

            RoutedEventHandler durChecked = delegate(object s, RoutedEventArgs e) {
                RadioButton r = (RadioButton)s;
                if (!Pro && Minutes(r) != 15 && Minutes(r) != FreeMinutes)
                {
                    // The change is queued on the dispatcher, so checking the free duration
                    // happens after the current Checked event has finished, and the activation
                    // dialog then opens.
                    Dispatcher.CurrentDispatcher.BeginInvoke(new Action(delegate {
                        SelectMinutes(FreeMinutes);
                        ShowActivation();
                    }));
                }
            };
            // The handler is attached to every RadioButton in DurPanel; other children are
            // skipped.
            foreach (var o in F<WrapPanel>("DurPanel").Children)
            {
                RadioButton r = o as RadioButton;
                if (r != null) r.Checked += durChecked;
            }

            win.Closing += delegate(object s, System.ComponentModel.CancelEventArgs e) {
                // While a test runs outside capture mode, closing needs confirmation. Any answer
                // other than Yes cancels the close and the test keeps running.
                if (mon.Running && Arg("captura") == null)
                {
                    if (MessageBox.Show(win, "Testul încă rulează. Îl opresc și închid aplicația?", "Wi-Fi Stabil",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        e.Cancel = true;
                        return;
                    }
                    // Stops the test with the inchidere reason and writes the Pro report before
                    // the window goes away, because OnFinished will not get another tick.
                    mon.Stop("inchidere");
                    FinishFiles();
                }
                // Runs on every close that is not cancelled, so the keep-awake request never
                // outlives the window.
                Awake(false);
            };

            // Created after all handlers are wired, so the first tick never meets a half-built
            // window.
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += delegate { Refresh(); };
            timer.Start();

            // --demo loads canned data into the idle Monitor. The first StartTest replaces that
            // Monitor and clears demo.
            if (Arg("demo") != null)
            {
                demo = true;
                mon.LoadDemo(6);
                win.Title = "Wi-Fi Stabil — demonstrație";
            }
            // In demo, the adapter details come from the demo data. Otherwise the adapter is
            // queried once and the result is stored on the Monitor that Refresh reads.
            WifiInfo wi = demo ? mon.Wifi : Wlan.Query();
            if (!demo) mon.Wifi = wi;
            // This warning stays visible until Refresh replaces it. Refresh only hides warnings
            // when an adapter was found or demo is on.
            if (!wi.Found && !demo)
                ShowWarn("Nu am găsit o placă Wi-Fi pe acest calculator. Testul verifică atunci conexiunea pe cablu.", null);
            Refresh();

            // ContentRendered can fire more than once. The flag makes the capture start only once,
            // after the first frame has been drawn.
            bool captureStarted = false;
            if (Arg("captura") != null)
            {
                win.ContentRendered += delegate {
                    if (captureStarted) return;
                    captureStarted = true;
                    CaptureAndExit();
                };
            }
        }

        private static int Minutes(RadioButton r)
        {
            int n; int.TryParse(r.Tag as string, out n); return n;
        }

        private void SelectMinutes(int m)
        {
            foreach (var o in F<WrapPanel>("DurPanel").Children)
            {
                RadioButton r = o as RadioButton;
                // Checking one RadioButton unchecks the others in its group, so this leaves only
                // the matching duration selected. If no button has that Tag, nothing changes.
                if (r != null && Minutes(r) == m) r.IsChecked = true;
            }
        }

        private int SelectedMinutes()
        {
            foreach (var o in F<WrapPanel>("DurPanel").Children)
            {
                RadioButton r = o as RadioButton;
                // The first checked button wins. If none is checked, the free limit is returned.
                if (r != null && r.IsChecked == true) return Minutes(r);
            }
            return FreeMinutes;
        }

        private void StartTest()
        {
            int maxMin = SelectedMinutes();
            if (!Pro && (maxMin == 0 || maxMin > FreeMinutes))
            {
                maxMin = FreeMinutes;       // Free: maximum 1 oră
                SelectMinutes(FreeMinutes);
            }
            // A new Monitor for each test drops the previous samples and events. The chart is
            // re-pointed at it right away.
            mon = new Monitor();
            mon.MaxMinutes = maxMin;
            chart.Source = mon;
            demo = false;
            finishedShown = false;
            testDir = null;
            // Only Pro tests get an automatic folder. SaveDir tells the Monitor where to write,
            // and testDir is kept for FinishFiles and FolderBtn.
            if (Pro)
            {
                // The timestamp runs to the second, so consecutive tests get distinct, sortable
                // folder names.
                testDir = System.IO.Path.Combine(TestsDir,
                    "Test_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
                mon.SaveDir = testDir;
            }
            mon.IncidentStarted += delegate {
                // Marshalled to the window's dispatcher because it reads a CheckBox, so it works
                // whichever thread raises the event.
                win.Dispatcher.BeginInvoke(new Action(delegate {
                    if (F<CheckBox>("BeepBox").IsChecked == true) System.Media.SystemSounds.Hand.Play();
                }));
            };
            // The Monitor is started before the keep-awake request. The duration picker stays
            // disabled until OnFinished re-enables it.
            mon.Start();
            Awake(true);
            F<Border>("VerdictBox").Visibility = Visibility.Collapsed;
            F<WrapPanel>("DurPanel").IsEnabled = false;
            T("StartLabel").Text = "Oprește testul";
            T("StartIcon").Text = "\uE71A";
            F<Button>("StartBtn").Background = B("#DC2626");
            // Refreshing at once makes the state ring change without waiting for the next tick.
            Refresh();
        }

        private void StopTest()
        {
            mon.Stop("manual");
            // Waits on the UI thread for at most 40 × 50 ms = 2 s for Finished. If the Monitor
            // takes longer, a later tick sees Finished and runs OnFinished then.
            for (int i = 0; i < 40 && !mon.Finished; i++) Thread.Sleep(50);
            Refresh();
        }

        private void OnFinished()
        {
            // Set first, so the next Refresh tick cannot run this again for the same test.
            finishedShown = true;
            Awake(false);
            F<WrapPanel>("DurPanel").IsEnabled = true;
            T("StartLabel").Text = "Pornește un test nou";
            T("StartIcon").Text = "\uE768";
            F<Button>("StartBtn").Background = B("#16A34A");
            // The button and picker are restored before this check, so a test with no samples can
            // still be restarted.
            if (mon.Snap(false).Total == 0) return;
            ShowVerdict();
            // FinishFiles does nothing without Pro or without a test folder.
            FinishFiles();
            // The summary dialog appears only when the Monitor stopped with reason durata and the
            // program is neither in demo nor in capture mode. Manual stops and closing never show
            // it.
            if (!demo && mon.StopReason == "durata" && Arg("captura") == null)
            {
                win.Activate();
                // The extra Free note is added only when the test had no Pro and ran the full
                // FreeMinutes limit.
                string extra = (!Pro && mon.MaxMinutes >= FreeMinutes)
                    ? "\n\nÎn versiunea Free testul durează cel mult o oră. " +
                      "Cu Premium (25 lei/lună sau 5 lei/zi) îl poți lăsa toată noaptea."
                    : "";
                MessageBox.Show(win, "Testul s-a terminat.\n\n" + T("VerdictTitle").Text +
                    "\n" + T("VerdictText").Text + extra,
                    "Wi-Fi Stabil", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // ------------------------------------------------------------
        // Interfața
        // ------------------------------------------------------------

        private void FinishFiles()
        {
            // Writes raport.html into the test folder. It runs after OnFinished and again on a
            // confirmed close, and any write error is ignored so closing can continue.
            if (testDir == null || !Pro) return;
            try
            {
                Report.SaveHtml(System.IO.Path.Combine(testDir, "raport.html"),
                    mon, mon.Snap(true), LicName, true);
            }
            catch (Exception) { }
        }

        private void ShowWarn(string text, string tag)
        {
            Border b = F<Border>("WarnBox");
            // Passing null text hides the box. The tag and cursor keep their previous values until
            // the next warning is shown.
            if (text == null) { b.Visibility = Visibility.Collapsed; return; }
            T("WarnText").Text = text;
            b.Tag = tag;
            // The hand cursor appears only when a tag makes the box clickable.
            b.Cursor = tag != null ? Cursors.Hand : null;
            b.Visibility = Visibility.Visible;
        }

        private void Refresh()
        {
            // One snapshot plus the running and finished flags feed the whole redraw for this
            // tick.
            Monitor.Snapshot s = mon.Snap(false);
            bool running = mon.Running;
            bool done = mon.Finished;

            // OnFinished runs once per test. The verdict appears only if at least one measurement
            // exists: a test stopped before its first sample leaves the screen in the "ready" state.
            if (done && !finishedShown) OnFinished();

            WifiInfo wi = mon.Wifi;
            // big counts incidents lasting at least ThresholdSec; small is the rest. Example: 5
            // incidents, 2 of them at or over the threshold, give big 2 and small 3.
            int big = s.Big(mon.ThresholdSec);
            int small = s.Incidents.Count - big;

            // inc is the last incident, but only while it is still ongoing; otherwise it is null.
            Incident inc = s.Incidents.Count > 0 && s.Incidents[s.Incidents.Count - 1].Ongoing
                ? s.Incidents[s.Incidents.Count - 1] : null;
            string col, state, sub, icon;
            // While running, an ongoing incident sets the colour and text; with no samples yet the
            // ring shows "starting"; otherwise it shows "connected". After a test it shows the
            // Level result, and with no data it shows "ready".
            if (running)
            {
                if (inc != null)
                {
                    col = Monitor.StateColor(inc.Type);
                    // Type 3 on a wired adapter is reported as a cable disconnect rather than by
                    // its usual name.
                    state = (inc.Type == 3 && mon.AdapterKind == "Cablu") ? "Cablu deconectat" : Monitor.StateName(inc.Type);
                    sub = "de " + Monitor.Dur(inc.Seconds);
                    icon = inc.Type == 3 ? "\uEB5E" : "\uE7BA";
                }
                else if (s.Total == 0) { col = "#3B82F6"; state = "Pornesc…"; sub = "prima măsurătoare"; icon = "\uE701"; }
                else { col = "#22C55E"; state = "Conectat"; sub = "totul merge"; icon = "\uE701"; }
            }
            else if (s.Total > 0)
            {
                int v = Level(s);
                // Level 0 gives green, 1 gives yellow and 2 gives red.
                col = (v == 0) ? "#22C55E" : (v == 1) ? "#EAB308" : "#EF4444";
                state = demo ? "Test de 6 ore" : "Test încheiat";
                sub = (v == 0) ? "conexiune stabilă" : (v == 1) ? "întreruperi ocazionale" : "conexiune instabilă";
                icon = (v == 0) ? "\uE73E" : "\uE7BA";
            }
            else { col = "#475569"; state = "Pregătit"; sub = "alege durata și pornește testul"; icon = "\uE701"; }

            F<Ellipse>("StateRing").Stroke = B(col);
            F<Ellipse>("StateGlow").Fill = B(col);
            F<Ellipse>("StateGlow").Opacity = 0.14;
            T("StateIcon").Foreground = B(col);
            T("StateIcon").Text = icon;
            T("StateText").Text = state;
            T("StateSub").Text = sub;

            // trei cifre
            double elapsed = (s.Total > 0) ? (s.End - s.Start).TotalSeconds : 0;
            // Elapsed time is the span between the first and last sample, not wall-clock time
            // since StartTest, and it stays 0 before the first sample.
            T("ElapsedText").Text = s.Total > 0 ? Monitor.Dur(elapsed) : "—";
            if (running && mon.MaxMinutes > 0)
            {
                T("RemainLabel").Text = "MAI RĂMÂN";
                // Example: MaxMinutes 60 with 1500 s elapsed shows 2100 s remaining. Math.Max
                // keeps the value at 0 once the span passes the limit.
                T("RemainText").Text = Monitor.Dur(Math.Max(0, mon.MaxMinutes * 60 - elapsed));
            }
            else if (running)
            {
                T("RemainLabel").Text = "OPRIRE"; T("RemainText").Text = "manuală";
            }
            else if (s.Total > 0)
            {
                // After a test, the tile shows the local clock time of the last sample.
                T("RemainLabel").Text = "TERMINAT LA"; T("RemainText").Text = s.End.ToString("HH:mm");
            }
            else
            {
                T("RemainLabel").Text = "DURATĂ";
                int sel = SelectedMinutes();
                // Dur takes seconds here, so the 240-minute choice becomes 14400 s.
                T("RemainText").Text = sel == 0 ? "nelimitată" : Monitor.Dur(sel * 60);
            }

            // indicatorii de sub cele trei cifre
            bool has = s.Total > 0;
            // Uses Romanian culture, so the value has a decimal comma. Colours: 99.5 or more is
            // green, 98 or more is yellow, anything lower is red, and the neutral colour is used
            // before the first sample.
            T("AvailText").Text = has ? (s.Availability.ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("ro-RO")) + " %") : "—";
            T("AvailText").Foreground = B(!has ? "#E6EAF2" : s.Availability >= 99.5 ? "#4ADE80" : s.Availability >= 98 ? "#FACC15" : "#F87171");

            T("IncText").Text = has ? big.ToString() : "—";
            // 0 long incidents is green, 1–2 is yellow, 3 or more is red.
            T("IncText").Foreground = B(!has ? "#E6EAF2" : big == 0 ? "#4ADE80" : big <= 2 ? "#FACC15" : "#F87171");
            // The subtitle mentions short losses only when there are any; otherwise it states the
            // threshold.
            T("IncSub").Text = (small > 0)
                ? ("+ " + small + " pierderi scurte (sub " + mon.ThresholdSec + "s)")
                : ("de " + mon.ThresholdSec + " secunde sau mai mult");

            // Shows 0s when samples exist but no incidents do, and a dash when there are no
            // samples.
            T("LongText").Text = has && s.Incidents.Count > 0 ? Monitor.Dur(s.Longest) : (has ? "0s" : "—");
            T("LongSub").Text = has && s.Offline > 0 ? ("în total " + Monitor.Dur(s.Offline) + " offline") : "fără conexiune";

            // A negative Signal means no reading, so the tile is filled only when connected with a
            // value of 0 or more. Colours: 60 or more is green, 40 or more is yellow, lower is
            // red.
            bool hasSig = wi.Connected && wi.Signal >= 0;
            T("SigText").Text = hasSig ? (wi.Signal.ToString() + " %") : "—";
            T("SigText").Foreground = B(!hasSig ? "#E6EAF2" : wi.Signal >= 60 ? "#4ADE80" : wi.Signal >= 40 ? "#FACC15" : "#F87171");
            // An Rssi of 0 is treated as missing. The quality word follows the percentage: 70, 50
            // and 35 are the cut-offs.
            T("SigSub").Text = hasSig && wi.Rssi != 0
                ? (wi.Rssi + " dBm" + (wi.Signal >= 70 ? " · foarte bun" : wi.Signal >= 50 ? " · bun" : wi.Signal >= 35 ? " · slab" : " · foarte slab"))
                : (wi.AccessDenied ? "necesită permisiunea Locație" : "");

            // măsurătorile de latență
            T("NetText").Text = (running || demo) && mon.NetMs >= 0 ? (mon.NetMs + " ms") : "—";
            // Red means no latency reading while running after the first sample; over 150 ms turns
            // yellow.
            T("NetText").Foreground = B(running && mon.NetMs < 0 && s.Total > 0 ? "#F87171" : mon.NetMs > 150 ? "#FACC15" : "#E6EAF2");
            // Lists every latency target, separated by dots.
            T("NetSub").Text = string.Join(" · ", mon.Targets);

            // amănunte
            T("RouterText").Text = (running || demo) && mon.GwMs >= 0 ? (mon.GwMs + " ms") : "—";
            // Router latency, like internet latency, is shown only while running or in demo.
            T("RouterSub").Text = mon.Gateway.Length > 0 ? mon.Gateway : "";
            // Fallback order: the SSID; a hidden-name note if connected; "not connected" if an
            // adapter exists; a cable note on a wired adapter; otherwise a dash.
            T("SsidText").Text = wi.Ssid.Length > 0 ? wi.Ssid : (wi.Connected ? "(ascuns de Windows)" : (wi.Found ? "neconectat" : (mon.AdapterKind == "Cablu" ? "conexiune pe cablu" : "—")));
            T("BssidText").Text = wi.Bssid.Length > 0 ? wi.Bssid : "—";
            // The band is appended only when it is known. A channel of 0 or less shows a dash.
            T("ChanText").Text = wi.Channel > 0 ? (wi.Channel + (wi.Band.Length > 0 ? " · " + wi.Band : "")) : "—";
            T("PhyText").Text = wi.Phy.Length > 0 ? wi.Phy : "—";
            T("RateText").Text = wi.RxMbps > 0 ? (wi.RxMbps + " / " + wi.TxMbps + " Mbps") : "—";
            T("GwText").Text = mon.Gateway.Length > 0 ? mon.Gateway : "—";
            // The Monitor's adapter name is preferred; the Wi-Fi query's name is used only when it
            // is empty.
            string ad = mon.AdapterName.Length > 0 ? mon.AdapterName : wi.Adapter;
            T("AdapterText").Text = ad.Length > 0 ? ad : "—";

            // Priority order: missing location permission, then a second wired connection, then no
            // warning. If neither of the first two applies and no adapter was found outside demo,
            // the earlier no-adapter warning stays.
            if (wi.AccessDenied)
                ShowWarn("Windows nu dă aplicației numele rețelei și semnalul. " +
                         "Clic aici → Setări › Confidențialitate și securitate › Locație: " +
                         "pornește Locația și „Permite aplicațiilor desktop să acceseze locația”. " +
                         "Testul de întreruperi merge oricum.", "locatie");
            else if (mon.WiredAlso)
                ShowWarn("Este conectat și un cablu de rețea. Scoate-l pe durata testului, " +
                         "altfel se poate măsura cablul în loc de Wi-Fi.", null);
            else if (wi.Found || demo) ShowWarn(null, null);


            var incs = new List<Incident>();
            // Keeps long or ongoing incidents only. Insert(0) reverses the order, so the newest
            // appears first.
            foreach (var i in s.Incidents)
                if (i.Seconds >= mon.ThresholdSec || i.Ongoing) incs.Insert(0, i);
            F<ItemsControl>("IncList").ItemsSource = incs;
            T("IncEmpty").Visibility = incs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The empty text differs before any samples, after only short losses, and with no
            // losses at all.
            T("IncEmpty").Text = !has ? "Întreruperile apar aici, cu ora, durata și cauza." :
                                 (small > 0 ? ("Nicio întrerupere reală. " + small + " pierderi scurte de pachete (normale în Wi-Fi).")
                                            : "Nicio întrerupere până acum.");

            // Copied before reversing so the snapshot's own list is left untouched, and the newest
            // event is shown first.
            var evs = new List<NetEvent>(s.Events);
            evs.Reverse();
            F<ItemsControl>("EvList").ItemsSource = evs;
            T("EvEmpty").Visibility = evs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Repaints the chart on every tick, even when no new sample has arrived.
            chart.InvalidateVisual();
        }

        private static int Level(Monitor.Snapshot s)
        {
            // Uses a fixed 3-second cut rather than mon.ThresholdSec. Examples: 0 long incidents
            // at 99.7 % gives 0; 0 at 99.2 % gives 1; 2 at 99.0 % gives 1; 3 long incidents gives
            // 2 at any availability.
            int big = s.Big(3);
            if (big == 0 && s.Availability >= 99.5) return 0;
            if (big <= 2 && s.Availability >= 99.0) return 1;
            return 2;
        }

        private void ShowVerdict()
        {
            // Builds the title and body from the same snapshot. It returns without showing the box
            // when there are no samples.
            Monitor.Snapshot s = mon.Snap(true);
            if (s.Total == 0) return;
            int lvl = Level(s);
            int big = s.Big(mon.ThresholdSec);
            var cnt = new int[4];
            // Counts long incidents by Type, so every Type here must be between 0 and 3 or the
            // index throws.
            foreach (var i in s.Incidents)
                if (i.Seconds >= mon.ThresholdSec) cnt[i.Type]++;
            int worst = 1;
            // The search starts at type 1 and a type replaces the current choice only with a
            // strictly larger count. Ties and an all-zero count therefore fall to the lower type,
            // and type 0 is never chosen. Example: counts 2, 2, 1 for types 1–3 pick type 1.
            for (int i = 1; i < 4; i++) if (cnt[i] > cnt[worst]) worst = i;
            string title, body;
            double secs = (s.End - s.Start).TotalSeconds;
            if (lvl == 0)
            {
                title = "Conexiune stabilă";
                body = "Nicio întrerupere reală în " + Monitor.Dur(secs) + ".";
            }
            else
            {
                title = lvl == 1 ? "Întreruperi ocazionale" : "Conexiune instabilă";
                body = big + " întreruperi în " + Monitor.Dur(secs) + ", cea mai lungă de " + Monitor.Dur(s.Longest) + ". ";
                if (worst == 3)
                    body += "Majoritatea sunt deconectări de la Wi-Fi: semnal slab, " +
                            "interferențe pe canal, driverul plăcii sau economisirea de " +
                            "energie a plăcii.";
                else if (worst == 2)
                    body += "Laptopul rămâne pe Wi-Fi, dar routerul nu mai răspunde: " +
                            "routerul se blochează, se repornește sau e suprasolicitat.";
                else
                    body += "Wi-Fi-ul și routerul merg, dar internetul cade: problema " +
                            "e la furnizor sau la modem.";
            }
            // Samples with a negative Signal have no reading and are skipped. minSig starts above
            // any percentage so the first reading replaces it.
            int minSig = 101, sigCount = 0;
            double sum = 0;
            foreach (var p in s.Samples)
                if (p.Signal >= 0) { sum += p.Signal; sigCount++; if (p.Signal < minSig) minSig = p.Signal; }
            // A weak-signal note is added when the average is under 50 or any reading is under 30.
            // Example: 80, 80, 20 averages 60, but the minimum of 20 adds the note.
            if (sigCount > 0 && (sum / sigCount < 50 || minSig < 30))
                body += " Semnalul e slab (medie " + (int)Math.Round(sum / sigCount) + "%, minim " + minSig + "%).";

            T("VerdictTitle").Text = title;
            // The title and background colours follow Level: green, yellow or red.
            T("VerdictTitle").Foreground = B(lvl == 0 ? "#4ADE80" : lvl == 1 ? "#FACC15" : "#F87171");
            T("VerdictText").Text = body;
            F<Border>("VerdictBox").Background = B(lvl == 0 ? "#0B2A1F" : lvl == 1 ? "#2A2210" : "#2A0E0E");
            F<Border>("VerdictBox").Visibility = Visibility.Visible;
        }

        // ------------------------------------------------------------
        // Salvare
        // ------------------------------------------------------------
        private bool NeedPro(string what)
        {
            // Returns true, meaning the caller should stop, for every user without Pro, even if
            // they answer Yes and open activation. They must start the save again after
            // activating.
            if (Pro) return false;
            if (MessageBox.Show(win, what + " e disponibil în Premium (25 lei/lună sau 5 lei/zi).\n\n" +
                "Vrei să activezi Premium acum?", "Wi-Fi Stabil",
                MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                ShowActivation();
            return true;
        }

        private string BaseName()
        {
            Monitor.Snapshot s = mon.Snap(false);
            // Uses the first SSID from the comma-separated list, or the computer name when there
            // is none. Example: "Home, Guest" gives Home.
            string net = s.Ssids.Length > 0 ? s.Ssids.Split(',')[0].Trim() : Environment.MachineName;
            // Every character that is invalid in a file name is replaced with an underscore, so
            // the SSID cannot break the path.
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) net = net.Replace(c, '_');
            // The name carries the test's start time, or the current time when there are no
            // samples.
            return "WiFi_" + net + "_" + (s.Total > 0 ? s.Start : DateTime.Now).ToString("yyyy-MM-dd_HH-mm");
        }

        private void SaveReport()
        {
            // The no-data check comes first, so users without Pro are not offered Premium for an
            // empty test.
            if (mon.Snap(false).Total == 0) { MessageBox.Show(win, "Pornește întâi un test.", "Wi-Fi Stabil"); return; }
            if (NeedPro("Raportul cu grafice pentru client")) return;
            SaveFileDialog d = new SaveFileDialog();
            d.Filter = "Pagină web (*.html)|*.html";
            d.FileName = "Raport_" + BaseName() + ".html";
            d.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            if (d.ShowDialog(win) != true) return;
            // The last argument tells the report whether the Monitor has already stopped. After
            // saving, the file is opened with its default handler.
            try { Report.SaveHtml(d.FileName, mon, mon.Snap(true), LicName, !mon.Running); Process.Start(d.FileName); }
            catch (Exception ex) { MessageBox.Show(win, "Nu am putut salva raportul: " + ex.Message, "Wi-Fi Stabil", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void SaveCsv()
        {
            if (mon.Snap(false).Total == 0) { MessageBox.Show(win, "Pornește întâi un test.", "Wi-Fi Stabil"); return; }
            if (NeedPro("Exportul în Excel")) return;
            SaveFileDialog d = new SaveFileDialog();
            d.Filter = "Fișier Excel CSV (*.csv)|*.csv";
            d.FileName = BaseName() + ".csv";
            d.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            if (d.ShowDialog(win) != true) return;
            // Passes the sampling interval along with the snapshot; errors are shown, not thrown.
            try { Report.SaveCsv(d.FileName, mon.Snap(true), mon.IntervalSec); }
            catch (Exception ex) { MessageBox.Show(win, "Nu am putut salva fișierul: " + ex.Message, "Wi-Fi Stabil", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        // ------------------------------------------------------------
        // Cont Premium
        // ------------------------------------------------------------
        private static void OpenSite(string path)
        {
            // Appends the path to Cont.Server and opens it with the default handler; failures are
            // ignored.
            try { Process.Start(Cont.Server + path); }
            catch (Exception) {}
        }

        private void RefreshAccountAsync()
        {
            // Does nothing for a logged-out account or in capture mode, so screenshots never wait
            // on the network.
            if (!acct.LoggedIn || Arg("captura") != null) return;
            Account a = acct;
            // The worker is a background thread, so a slow server never keeps the process alive
            // after the window closes.
            new Thread(delegate() {
                string err = Cont.Refresh(a);
                win.Dispatcher.BeginInvoke(new Action(delegate() {
                    // The account is replaced only when the refresh succeeded or the account is no
                    // longer logged in. A failed refresh of a logged-in account keeps the cached
                    // state on screen.
                    if (err == null || !a.LoggedIn) { acct = a.LoggedIn ? a : new Account(); UpdateLicenseUi(); }
                }));
            })
            { IsBackground = true }.Start();
        }

        private void UpdateLicenseUi()
        {
            TextBlock title = T("LicTitle"), sub = T("LicSub");
            Border badge = F<Border>("LicBadge");
            Button pro = F<Button>("ProBtn");
            // The Pro branch shows the holder's name and expiry. soon turns the subtitle amber and
            // reveals the renew button.
            if (Pro)
            {
                title.Text = "PREMIUM · " + LicName;
                title.Foreground = B("#4ADE80");
                bool soon;
                if (acct.IsPremium)
                {
                    // Example: premium ending 2 days from now counts as soon; ending 5 days from
                    // now does not.
                    soon = (acct.PremiumUntilLocal - DateTime.Now).TotalDays <= 3;
                    sub.Text = "activ până la " + acct.UntilText;
                }
                else
                {
                    // A key counts as soon when it is not lifetime and has 30 or fewer days left.
                    // This branch runs only when the key grants Pro, so lic is set here.
                    soon = !lic.Lifetime && lic.DaysLeft <= 30;
                    sub.Text = lic.Lifetime ? "licență fără expirare" : "valabilă până la " + lic.ExpiresText;
                }
                sub.Foreground = B(soon ? "#FBBF24" : "#86EFAC");
                badge.Background = B("#0B2A1F");
                // In the Pro branch the button appears only to renew something that is about to
                // end; a lifetime key never shows it.
                pro.Visibility = soon && (acct.IsPremium || !lic.Lifetime) ? Visibility.Visible : Visibility.Collapsed;
                ((TextBlock)((StackPanel)pro.Content).Children[1]).Text = "Prelungește";
                win.Title = "Wi-Fi Stabil Premium — " + LicName;
            }
            else
            {
                // Account states when Pro is off: an account whose premium ended, or a paid
                // account that has gone too long without being verified online.
                bool expiredAccount = acct.LoggedIn && acct.PremiumUntil > 0 && !acct.HasPaid;
                bool offlineAccount = acct.LoggedIn && acct.HasPaid && acct.OfflineTooLong;
                title.Text = acct.LoggedIn ? acct.DisplayName : "Versiunea Free";
                title.Foreground = B("#94A3B8");
                // Precedence: the offline notice, then the expired notice, then the plain account
                // or Free text.
                sub.Text = offlineAccount ? "conectează-te la internet ca să verific Premium" : expiredAccount ? "Premium a expirat pe " + acct.UntilText : (acct.LoggedIn ? "cont fără Premium" : "teste de până la 1 oră");
                sub.Foreground = B(offlineAccount || expiredAccount ? "#FBBF24" : "#8A96B0");
                badge.Background = B("#1E293B");
                pro.Visibility = Visibility.Visible;
                ((TextBlock)((StackPanel)pro.Content).Children[1]).Text = acct.LoggedIn ? "Cumpără Premium" : "Premium";
                win.Title = "Wi-Fi Stabil (Free) — Dorsavel";
            }
            // The Free banner is visible exactly when Pro is off.
            F<FrameworkElement>("FreeBanner").Visibility = Pro ? Visibility.Collapsed : Visibility.Visible;
            foreach (var o in F<WrapPanel>("DurPanel").Children)
            {
                RadioButton r = o as RadioButton;
                if (r == null) continue;
                int m = Minutes(r);
                string txt = (m == 480 ? "8 ore" : m == 240 ? "4 ore" : m == 60 ? "1 oră" : m == 15 ? "15 min" : "Până opresc eu");
                // Without Pro, every duration except 15 and FreeMinutes gets the Premium suffix.
                r.Content = Pro || m == 15 || m == FreeMinutes ? txt : txt + " · Premium";
            }
        }

        private void ShowActivation()
        {
            // Each call builds a new modal dialog from Premium.xaml, owned by the main window so
            // it stays on top of it.
            Window d = LoadWindow("Premium.xaml");
            d.Owner = win;
            TextBox email = (TextBox)d.FindName("EmailBox");
            PasswordBox pass = (PasswordBox)d.FindName("PassBox");
            TextBox key = (TextBox)d.FindName("KeyBox");
            TextBlock err = (TextBlock)d.FindName("ErrText");
            TextBlock ok = (TextBlock)d.FindName("OkText");
            Button loginBtn = (Button)d.FindName("LoginBtn");
            Button refreshBtn = (Button)d.FindName("RefreshBtn");

            // fail and good share one message area: each hides the other's text before showing its
            // own.
            Action<string> fail = delegate(string m) { ok.Visibility = Visibility.Collapsed; err.Text = m; err.Visibility = Visibility.Visible; };
            Action<string> good = delegate(string m) { err.Visibility = Visibility.Collapsed; ok.Text = m; ok.Visibility = Visibility.Visible; };

            // show redraws the account and key sections from the current acct and lic. Every
            // action that changes either one calls it again.
            Action show = delegate() {
                Border accBox = (Border)d.FindName("AccBox");
                TextBlock accTitle = (TextBlock)d.FindName("AccTitle");
                TextBlock accSub = (TextBlock)d.FindName("AccSub");
                accBox.Visibility = acct.LoggedIn ? Visibility.Visible : Visibility.Collapsed;
                ((FrameworkElement)d.FindName("LoginPanel")).Visibility = acct.LoggedIn ? Visibility.Collapsed : Visibility.Visible;
                if (acct.LoggedIn)
                {
                    if (acct.IsPremium)
                    {
                        accTitle.Text = "Premium activ — " + acct.DisplayName;
                        accSub.Text = acct.Email + " · până la " + acct.UntilText;
                        accBox.Background = B("#0B2A1F");
                        accTitle.Foreground = B("#4ADE80");
                    }
                    else
                    {
                        accTitle.Text = "Conectat: " + acct.DisplayName;
                        accSub.Text = acct.Email + (acct.HasPaid && acct.OfflineTooLong
                            ? " · Premium plătit până la " + acct.UntilText + ", dar nu l-am mai putut verifica de 7 zile. Conectează-te la internet și apasă „Verifică din nou”."
                            : acct.PremiumUntil > 0
                            ? " · Premium a expirat pe " + acct.UntilText + ". Apasă „Cumpără Premium” pentru prelungire."
                            : " · contul nu are Premium. Apasă „Cumpără Premium”; după confirmarea plății apasă „Verifică din nou”.");
                        accBox.Background = B("#1E293B");
                        accTitle.Foreground = B("#E6EAF2");
                    }
                    accSub.Foreground = B("#C7CFDF");
                }
                // An expired key is still Valid, so it is listed with its expiry date and can be
                // removed.
                bool hasKey = lic != null && lic.Valid;
                ((FrameworkElement)d.FindName("CurBox")).Visibility = hasKey ? Visibility.Visible : Visibility.Collapsed;
                ((FrameworkElement)d.FindName("RemoveBtn")).Visibility = hasKey ? Visibility.Visible : Visibility.Collapsed;
                if (hasKey)
                    ((TextBlock)d.FindName("CurText")).Text = (lic.IsPro ? "Cheie activă — " : "Cheie expirată — ") +
                        lic.Name + " · " + (lic.IsPro ? "valabilă până la " : "a expirat pe ") + lic.ExpiresText;
                // The key section is expanded whenever a key is present.
                if (hasKey) ((Expander)d.FindName("KeyExp")).IsExpanded = true;
            };
            show();

            loginBtn.Click += delegate {
                // Requires at least 3 characters of trimmed e-mail and a non-empty password before
                // anything is sent.
                if (email.Text.Trim().Length < 3 || pass.Password.Length == 0) { fail("Scrie adresa de e-mail și parola contului."); return; }
                loginBtn.IsEnabled = false;
                d.Cursor = Cursors.Wait;
                // The values are read on the UI thread before the worker starts, because WPF
                // controls cannot be read from another thread.
                string em = email.Text.Trim(), pw = pass.Password;
                new Thread(delegate() {
                    Account outAcc; string e = Cont.Login(em, pw, out outAcc);
                    d.Dispatcher.BeginInvoke(new Action(delegate() {
                        loginBtn.IsEnabled = true; d.Cursor = null;
                        if (e != null) { fail(e); return; }
                        // On success the password box is cleared, and both the dialog and the main
                        // window are redrawn.
                        acct = outAcc; pass.Clear(); show(); UpdateLicenseUi();
                        if (acct.IsPremium) good("Premium e activ. Poți porni teste nelimitate.");
                        else good("Te-ai conectat. Contul nu are încă Premium.");
                    }));
                })
                { IsBackground = true }.Start();
            };

            refreshBtn.Click += delegate {
                refreshBtn.IsEnabled = false;
                d.Cursor = Cursors.Wait;
                // Refreshes the same account object. If the refresh leaves it logged out, it is
                // replaced with an empty account.
                Account a = acct;
                new Thread(delegate() {
                    string e = Cont.Refresh(a);
                    d.Dispatcher.BeginInvoke(new Action(delegate() {
                        refreshBtn.IsEnabled = true; d.Cursor = null;
                        if (!a.LoggedIn) acct = new Account();
                        show(); UpdateLicenseUi();
                        if (e != null) fail(e);
                        else good(acct.IsPremium ? "Premium e activ până la " + acct.UntilText + "." : "Contul nu are Premium activ.");
                    }));
                })
                { IsBackground = true }.Start();
            };

            ((Button)d.FindName("LogoutBtn")).Click += delegate {
                // Logs out through Cont, then resets to an empty account and redraws both windows.
                Cont.Logout(acct); acct = new Account(); show(); UpdateLicenseUi(); good("Ai ieșit din cont.");
            };
            ((Button)d.FindName("SignupBtn")).Click += delegate { OpenSite("/cont/nou"); };
            ((Button)d.FindName("BuyBtn")).Click += delegate { OpenSite(acct.LoggedIn ? "/cont" : "/premium"); };

            ((Button)d.FindName("FileBtn")).Click += delegate {
                OpenFileDialog o = new OpenFileDialog();
                o.Filter = "Licență Wi-Fi Stabil (*.wfs)|*.wfs|Toate fișierele|*.*";
                // Loads the chosen file's trimmed text into the key box. It is not activated until
                // KeyBtn is pressed.
                if (o.ShowDialog(d) == true)
                {
                    try { key.Text = File.ReadAllText(o.FileName).Trim(); }
                    catch (Exception x) { fail(x.Message); }
                }
            };

            ((Button)d.FindName("KeyBtn")).Click += delegate {
                // Both invalid and expired keys are rejected with the message from
                // Licensing.Parse, and nothing is saved.
                License v = Licensing.Parse(key.Text);
                if (!v.Valid) { fail(v.Error); return; }
                if (v.Expired) { fail(v.Error); return; }
                // The save is attempted before lic changes, so a failed write leaves the old key
                // in use.
                try { Licensing.Save(v, Licensing.CanWriteExeDir); }
                catch (Exception x) { fail("Nu pot salva licența: " + x.Message); return; }
                lic = v; key.Clear(); show(); UpdateLicenseUi();
                good("Cheia e activă pentru " + v.Name + ", până la " + v.ExpiresText + ".");
            };

            ((Button)d.FindName("RemoveBtn")).Click += delegate {
                if (MessageBox.Show(d, "Elimin cheia de licență de pe acest calculator?",
                    "Wi-Fi Stabil", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                // Removes the stored key and clears lic. A premium account, if any, still grants
                // Pro.
                Licensing.Remove();
                lic = null;
                show(); UpdateLicenseUi();
            };

            ((Button)d.FindName("CloseBtn")).Click += delegate { d.Close(); };
            // Blocks until the dialog closes, then redraws the main window once more.
            d.ShowDialog();
            UpdateLicenseUi();
        }

        // ------------------------------------------------------------
        // Capturi de ecran automate
        // ------------------------------------------------------------
        private void CaptureAndExit()
        {
            // Target PNG path from --captura.
            string file = Arg("captura");
            int fw = 1920, fh = 1080;
            string sz = Arg("marime");
            // Example: --marime=1280x720 gives 1280 by 720. A value with no x changes only the
            // width and keeps 1080.
            if (!string.IsNullOrEmpty(sz))
            {
                string[] parts = sz.Split('x');
                int.TryParse(parts[0], out fw);
                if (parts.Length > 1) int.TryParse(parts[1], out fh);
            }
            int waitSec = 3;
            // --porneste runs a real test first and waits 14 s instead of 3, so some samples exist
            // before the capture.
            if (Arg("porneste") != null) { StartTest(); waitSec = 14; }
            DispatcherTimer t = new DispatcherTimer();
            t.Interval = TimeSpan.FromSeconds(waitSec);
            t.Tick += delegate {
                t.Stop();
                try {
                    Refresh();
                    if (demo) ShowVerdict();
                    // The content is moved from the window into a new Grid. Background, resources,
                    // font and foreground are copied so it looks the same when rendered outside
                    // the window at the requested size.
                    FrameworkElement ui = (FrameworkElement)win.Content;
                    win.Content = null;
                    Grid host = new Grid();
                    host.Background = win.Background;
                    host.Resources = win.Resources;
                    TextElement.SetFontFamily(host, win.FontFamily);
                    TextElement.SetForeground(host, win.Foreground);
                    TextOptions.SetTextFormattingMode(host, TextFormattingMode.Display);
                    host.Children.Add(ui);
                    // Three measure and arrange passes at the target size let the chart and any
                    // size-dependent layout settle.
                    for (int pass = 0; pass < 3; pass++)
                    {
                        host.Measure(new Size(fw, fh));
                        host.Arrange(new Rect(0, 0, fw, fh));
                        host.UpdateLayout();
                        chart.InvalidateVisual();
                        // An empty call at Background priority lets queued layout and render work
                        // run before the next pass.
                        win.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
                    }
                    // At 96 DPI one layout unit is one pixel, so the PNG is exactly fw by fh.
                    RenderTargetBitmap bmp = new RenderTargetBitmap(fw, fh, 96, 96, PixelFormats.Pbgra32);
                    bmp.Render(host);
                    PngBitmapEncoder enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(bmp));
                    using (FileStream fs = File.Create(file)) enc.Save(fs);
                    // A diagnostics file is written next to the PNG when the Monitor reports an
                    // error, or when a started test still has no samples.
                    if (mon.LastError.Length > 0 || (Arg("porneste") != null && mon.Snap(false).Total == 0))
                        File.WriteAllText(file + ".diag.txt", "Masuratori: " + mon.Snap(false).Total + "\r\nRunning: " + mon.Running + "\r\nEtapa: " + mon.Stage + "\r\n" + mon.LastError);
                    // --raport also saves an HTML report with an empty holder name.
                    if (Arg("raport") != null) Report.SaveHtml(Arg("raport"), mon, mon.Snap(true), "", true);
                }
                catch (Exception ex) { try { File.WriteAllText(file + ".eroare.txt", ex.ToString()); } catch (Exception) {} }
                // Stops the test and closes the window even after an error. The close handler
                // skips its prompt in capture mode, and closing the main window ends the program.
                mon.Stop("captura");
                win.Close();
            };
            t.Start();
        }
    }
}
