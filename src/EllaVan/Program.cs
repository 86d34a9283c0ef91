/*
 * Starts the application from command-line flags. Main first offers the arguments to
 * Atualizacao.TratarArgs, then reads -Lang, --overlay and --screen into static fields, and either
 * renders the mini overlay to a PNG or builds a ToolsApp and runs it. ToolsApp loads its window
 * and dialogs from embedded XAML, fits and scales the window to the work area, and registers five
 * Tool instances as tab buttons whose views share one Host grid. Select keeps only the chosen
 * tool's view visible and calls OnHide and OnShow around each switch. ForcedLang and TestScreen
 * must be set before ToolsApp is constructed, because its constructor calls Lang.Init and
 * FitToScreen.
 */
using System;
using System.IO;
using System.Media;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Windows.Markup;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Diagnostics;
using ZalnoBex;
using Microsoft.Win32;
using System.Management;
using ObtaLin;

namespace EllaVan
{
    static class Program
    {
        /// <summary>
        /// Lower-cased value that follows -Lang, e.g. "-Lang EN" gives "en"; stays null when -Lang
        /// is absent or is the last argument.
        /// </summary>
        public static string ForcedLang;
        /// <summary>
        /// True when --overlay appears anywhere in the arguments, compared case-insensitively.
        /// </summary>
        public static bool AutoOverlay;

        /// <summary>
        /// WPF requires the UI thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // When TratarArgs reports true, the process exits with code 0 before any flag is
            // parsed or any window is created.
            if (ZalnoBex.Atualizacao.TratarArgs(args)) return 0;

            int li = Array.FindIndex(args, a => a.Equals("-Lang", StringComparison.OrdinalIgnoreCase));
            if (li >= 0 && li + 1 < args.Length) ForcedLang = args[li + 1].ToLowerInvariant();
            AutoOverlay = Array.Exists(args, a => a.Equals("--overlay", StringComparison.OrdinalIgnoreCase));

            // --screen takes a WxH value, e.g. "1366x768" splits into 1366 and 768 and becomes
            // TestScreen (0,0,1366,768); a value like "1366" or "ax768" is ignored.
            int si = Array.FindIndex(args, a => a.Equals("--screen", StringComparison.OrdinalIgnoreCase));
            if (si >= 0 && si + 1 < args.Length)
            {
                var sz = args[si + 1].ToLowerInvariant().Split('x');
                double sw, sh;
                if (sz.Length == 2 && double.TryParse(sz[0], out sw) && double.TryParse(sz[1], out sh))
                    ToolsApp.TestScreen = new Rect(0, 0, sw, sh);
            }

            // --overlayshot returns early without building the main window; the style argument
            // defaults to "full", and only the exact value "compact" switches the overlay to
            // compact.
            int oi = Array.FindIndex(args, a => a.Equals("--overlayshot", StringComparison.OrdinalIgnoreCase));
            if (oi >= 0 && oi + 1 < args.Length)
                return OverlayShot(args[oi + 1], oi + 2 < args.Length ? args[oi + 2] : "full");

            var app = new Application();
            // Closing the window that the ToolsApp constructor sets as MainWindow ends app.Run.
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            app.Exit += (s, e) => FpsCounter.Stop();
            var shell = new ToolsApp(app);
            int i = Array.FindIndex(args, a => a.Equals("--shot", StringComparison.OrdinalIgnoreCase));
            int ti = Array.FindIndex(args, a => a.Equals("--tab", StringComparison.OrdinalIgnoreCase));
            // A tab given right after the --shot path wins over --tab, e.g. "--shot a.png ping
            // --tab mouse" picks "ping"; without --shot, --tab alone still chooses the first tab.
            string sTab = i >= 0 && i + 2 < args.Length ? args[i + 2]
                          : (ti >= 0 && ti + 1 < args.Length ? args[ti + 1] : null);
            shell.Run(i >= 0 && i + 1 < args.Length ? args[i + 1] : null, sTab);
            return 0;
        }

        // Renderiza o Mini Overlay em PNG
        static int OverlayShot(string path, string style)
        {
            // This path never constructs ToolsApp, so it initialises Lang itself.
            var app = new Application();
            // No main window is set here, so the app keeps running until the timer calls Shutdown.
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Lang.Init(ForcedLang);
            OverlaySettings.Compact = style == "compact";
            OverlaySettings.AutoHide = false;
            var ov = new MiniOverlay();
            ov.Show();
            var tmr = new DispatcherTimer();
            // Waits 3.5 seconds so the overlay has been laid out and rendered before it is
            // captured.
            tmr.Interval = TimeSpan.FromSeconds(3.5);
            tmr.Tick += (s, e) =>
            {
                // Stopping first makes the capture run only once.
                tmr.Stop();
                var c = (FrameworkElement)ov.Content;
                // Bitmap size is the content size rounded up plus 2 pixels, e.g. 211.4 by 48
                // becomes 214 by 50; at 96 DPI one unit maps to one pixel.
                var rtb = new RenderTargetBitmap((int)Math.Ceiling(c.ActualWidth) + 2,
                                                 (int)Math.Ceiling(c.ActualHeight) + 2, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(c);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(rtb));
                using (var fs = File.Create(path)) enc.Save(fs);
                ov.Close();
                // Shutdown makes app.Run return, and OverlayShot then returns 0 as the process
                // exit code.
                app.Shutdown();
            };
            tmr.Start();
            app.Run();
            return 0;
        }
    }

    /// <summary>
    /// Base for each tab: ToolsApp.Add assigns Shell and places View, Id is matched against the
    /// --shot/--tab argument, and Select calls OnHide on the old tool and OnShow on the new one.
    /// </summary>
    abstract class Tool
    {
        public ToolsApp Shell;
        /// <summary>
        /// Must already be set when Add runs, since the view is put into the Host grid only there;
        /// a null View gives a tab with no content.
        /// </summary>
        public FrameworkElement View { get; protected set; }
        public abstract string Id { get; }
        public abstract string Title { get; }
        public virtual void OnShow() { }
        public virtual void OnHide() { }
    }

    class ToolsApp
    {
        /// <summary>
        /// When set, replaces the system work area for all sizing, so --screen can simulate a
        /// smaller display.
        /// </summary>
        public static Rect? TestScreen;
        const string DiscordUrl = "https://discord.gg/example";
        /// <summary>
        /// Layout size the window is designed for; smaller windows scale the content down from it.
        /// </summary>
        const double DesignW = 1120, DesignH = 760;

        readonly Application app;
        readonly Window win;
        readonly BitmapImage logo;
        readonly List<Tool> tools = new List<Tool>();
        readonly Dictionary<Tool, Button> tabByTool = new Dictionary<Tool, Button>();
        /// <summary>
        /// Selected tool; null until Run makes the first Select.
        /// </summary>
        Tool current;

        /// <summary>
        /// Order matters: Lang.Init runs before Lang.TitleButton, and the title button is inserted
        /// at index 0 before FitToScreen places the maximize button right after BtnMin.
        /// </summary>
        public ToolsApp(Application app)
        {
            this.app = app;
            logo = LoadPng("logo.png");
            Lang.Init(Program.ForcedLang);
            win = (Window)LoadXaml("MainWindow.xaml");
            // Making this the MainWindow lets ShutdownMode.OnMainWindowClose end the app when it
            // closes.
            app.MainWindow = win;
            ((Image)C("LogoHeader")).Source = logo;
            ((Panel)((Button)C("BtnMin")).Parent).Children.Insert(0,
                Lang.TitleButton((Style)win.FindResource("TitleBtn"), logo, win, () => Restart()));
            FitToScreen();

            // Deferred to Loaded so the visual tree exists; any failure is swallowed so startup
            // continues.
            win.Loaded += (s, e) => { try { MoreBelow.AttachAll(win, L("↓ Role para ver mais")); } catch { } };
            ((FrameworkElement)C("TitleBar")).MouseLeftButtonDown += (s, e) =>
            {
                // A double click toggles maximize; dragging is skipped while maximized so the
                // window stays on the work area, and a DragMove exception is ignored.
                if (e.ClickCount == 2) { ToggleMax(); return; }
                if (!maxed) { try { win.DragMove(); } catch { } }
            };
            ((Button)C("BtnMin")).Click += (s, e) => win.WindowState = WindowState.Minimized;
            ((Button)C("BtnClose")).Click += (s, e) => win.Close();
            ((TextBlock)C("DiscordLink")).MouseLeftButtonUp += (s, e) => OpenDiscord();

            // Tabs appear in this order, and the first one is the default when no tab argument
            // matches.
            Add(new PingTool(this));
            Add(new MouseTool(this));
            Add(new MonitorTool(this));
            Add(new BenchTool(this));
            Add(new LatencyTool(this));
        }

        static Rect WorkArea()
        {
            return TestScreen ?? SystemParameters.WorkArea;
        }

        /// <summary>
        /// Caps the start size at the design size or the work area, e.g. a 1366 by 728 work area
        /// gives 1120 by 728. The zero-height caption removes the system title bar, which is why
        /// TitleBar handles dragging, while the 6-pixel border keeps resizing possible.
        /// </summary>
        void FitToScreen()
        {
            var wa = WorkArea();
            win.Width = Math.Min(DesignW, wa.Width);
            win.Height = Math.Min(DesignH, wa.Height);
            win.MinWidth = 640;
            win.MinHeight = 440;
            win.ResizeMode = ResizeMode.CanResize;
            WindowChrome.SetWindowChrome(win, new WindowChrome
            {
                CaptionHeight = 0,
                ResizeBorderThickness = new Thickness(6),
                GlassFrameThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false,
            });
            var root = (FrameworkElement)win.Content;
            win.SizeChanged += (s, e) =>
            {
                // Scale factor never exceeds 1, e.g. an 840 by 760 window gives min(1, 0.75, 1) =
                // 0.75.
                double k = Math.Min(1.0, Math.Min(win.ActualWidth / DesignW, win.ActualHeight / DesignH));
                var st = root.LayoutTransform as ScaleTransform;
                // Replaces the transform only when the factor moves by more than 0.003, so tiny
                // resizes do not trigger a new layout pass each time.
                if (st == null || Math.Abs(st.ScaleX - k) > 0.003)
                    root.LayoutTransform = new ScaleTransform(k, k);
            };
            var min = (Button)C("BtnMin");
            var bar = (Panel)min.Parent;
            // Maximize button built in code with BtnMin's style and inserted just after it.
            bMax = new Button
            {
                Style = min.Style,
                Content = "□",
                FontSize = 15,
                ToolTip = "Maximizar",
            };
            bMax.Click += (s, e) => ToggleMax();
            bar.Children.Insert(bar.Children.IndexOf(min) + 1, bMax);
        }

        Button bMax;
        bool maxed;
        /// <summary>
        /// Window bounds saved on maximize and restored on the next toggle.
        /// </summary>
        Rect normalBounds;

        /// <summary>
        /// Maximizes by moving and sizing the window to WorkArea rather than by setting
        /// WindowState, so it follows TestScreen as well.
        /// </summary>
        void ToggleMax()
        {
            var wa = WorkArea();
            if (!maxed)
            {
                normalBounds = new Rect(win.Left, win.Top, win.Width, win.Height);
                win.Left = wa.Left;
                win.Top = wa.Top;
                win.Width = wa.Width;
                win.Height = wa.Height;
                maxed = true;
                bMax.Content = "❐";
                bMax.ToolTip = L("Restaurar");
            }
            else
            {
                win.Width = normalBounds.Width;
                win.Height = normalBounds.Height;
                win.Left = normalBounds.Left;
                win.Top = normalBounds.Top;
                maxed = false;
                bMax.Content = "□";
                bMax.ToolTip = L("Maximizar");
            }
        }

        // ---- Helpers compartilhados pelas tools ----
        public object C(string n) { return win.FindName(n); }
        /// <summary>
        /// Parses a hex colour such as "#E10600" into a new brush on every call.
        /// </summary>
        public static Brush B(string hex) { return (Brush)new BrushConverter().ConvertFrom(hex); }
        public static string L(string s) { return Lang.T(s); }

        // Dono das caixas de aviso
        public Window Window { get { return win; } }

        /// <summary>
        /// FindResource throws when the key does not exist.
        /// </summary>
        public Style Res(string key)
        {
            return (Style)win.FindResource(key);
        }

        /// <summary>
        /// Callers pass source-language text, which is translated through L before display.
        /// </summary>
        public void SetStatus(string t)
        {
            ((TextBlock)C("TxtStatus")).Text = L(t);
        }

        /// <summary>
        /// Runs the action at once on the UI thread; from other threads it is queued, and Ui
        /// returns before the action runs.
        /// </summary>
        public void Ui(Action a)
        {
            if (win.Dispatcher.CheckAccess()) a();
            else win.Dispatcher.BeginInvoke(a);
        }

        static Stream ResStream(string n)
        {
            // Returns null when no manifest resource has exactly this name.
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(n);
        }

        object LoadXaml(string n)
        {
            using (var s = ResStream(n)) return XamlReader.Load(s);
        }

        /// <summary>
        /// Copies the resource into memory and decodes it with OnLoad at EndInit, so the resource
        /// stream can be disposed. Freeze makes the image immutable and usable from any thread.
        /// </summary>
        static BitmapImage LoadPng(string n)
        {
            var bi = new BitmapImage();
            using (var s = ResStream(n))
            {
                var mem = new MemoryStream();
                s.CopyTo(mem);
                mem.Position = 0;
                bi.BeginInit();
                bi.StreamSource = mem;
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.EndInit();
                bi.Freeze();
            }
            return bi;
        }

        static void OpenDiscord()
        {
            // Launches through the shell; any launch error is ignored.
            try { Process.Start(new ProcessStartInfo(DiscordUrl) { UseShellExecute = true }); } catch { }
        }

        void Restart()
        {
            // Starts a new instance of this executable without the current arguments; the app
            // shuts down even when starting it fails.
            try { Process.Start(Process.GetCurrentProcess().MainModule.FileName); } catch { }
            app.Shutdown();
        }

        void Add(Tool t)
        {
            t.Shell = this;
            var tab = new Button
            {
                Content = t.Title,
                Tag = t.Id,
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 8, 0),
                FontWeight = FontWeights.SemiBold,
            };
            var tplFactory = new FrameworkElementFactory(typeof(Border));
            tplFactory.Name = "Bd";
            // Binding the template's Border to the button's Background and BorderBrush makes the
            // colours set in Select visible.
            tplFactory.SetBinding(Border.BackgroundProperty,
                new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            tplFactory.SetBinding(Border.BorderBrushProperty,
                new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            tplFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            tplFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(14));
            tplFactory.SetValue(Border.PaddingProperty, new Thickness(18, 5, 18, 5));
            tplFactory.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            tab.Template = new ControlTemplate(typeof(Button)) { VisualTree = tplFactory };
            tab.Click += (s, e) => Select(t);
            tabByTool[t] = tab;
            ((Panel)C("Tabs")).Children.Add(tab);

            if (t.View != null)
            {
                // Views start collapsed in the shared Host grid; only Select makes one visible.
                t.View.Visibility = Visibility.Collapsed;
                ((Grid)C("Host")).Children.Add(t.View);
            }
            tools.Add(t);
        }

        void Select(Tool t)
        {
            // Reselecting the current tab does nothing, so OnShow is not fired again.
            if (current == t) return;
            if (current != null)
            {
                current.OnHide();
                if (current.View != null) current.View.Visibility = Visibility.Collapsed;
            }
            current = t;
            foreach (var kv in tabByTool)
            {
                bool on = kv.Key == t;
                // Selected tab is red with white text; all the others are dark grey.
                kv.Value.Background = B(on ? "#E10600" : "#151515");
                kv.Value.BorderBrush = B(on ? "#FF2A1F" : "#2A2A2A");
                kv.Value.Foreground = B(on ? "#FFFFFF" : "#BBBBBB");
            }
            if (t.View != null) t.View.Visibility = Visibility.Visible;
            t.OnShow();
        }

        public void Run(string shot, string shotTab)
        {
            // Language choice and translation of the window happen before the first tab is shown
            // and before the window appears.
            Lang.EnsureChosen(logo);
            Lang.TranslateTree(win);
            // Falls back to the first added tool when the tab argument is null or matches no Id.
            var first = tools.FirstOrDefault(x => x.Id == shotTab) ?? tools[0];
            Select(first);
            // Screenshot mode waits 3 seconds after the first render, saves the window as a PNG
            // and shuts down.
            if (shot != null) win.ContentRendered += (s, e) =>
            {
                var tt = new DispatcherTimer();
                tt.Interval = TimeSpan.FromSeconds(3);
                tt.Tick += (s2, e2) =>
                {
                    tt.Stop();
                    // Casting truncates the size, e.g. a width of 1120.6 gives 1120 pixels.
                    var rtb = new RenderTargetBitmap((int)win.ActualWidth, (int)win.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                    rtb.Render(win);
                    var png = new PngBitmapEncoder();
                    png.Frames.Add(BitmapFrame.Create(rtb));
                    using (var fs = File.Create(shot)) png.Save(fs);
                    app.Shutdown();
                };
                tt.Start();
            };
            win.Show();
            // The update check runs only outside screenshot mode and receives a callback that
            // shuts the app down.
            if (shot == null) Atualizacao.VerificarAoAbrir("tools", logo, win, () => app.Shutdown());
            app.Run();
        }
        /// <summary>
        /// Builds a modal box from Notice.xaml: warn swaps the check icon for an exclamation icon,
        /// and ask shows a cancel column and an OK label defaulting to "Confirmar". Only an ask box
        /// can return false.
        /// </summary>
        public bool Notice(string title, string big, string small, bool ask, bool warn, string okText)
        {
            var nw = (Window)LoadXaml("Notice.xaml");
            ((TextBlock)nw.FindName("NTitle")).Text = title;
            ((TextBlock)nw.FindName("NBig")).Text = big;
            ((TextBlock)nw.FindName("NSmall")).Text = small;
            if (warn)
            {
                ((UIElement)nw.FindName("NCheck")).Visibility = Visibility.Collapsed;
                ((UIElement)nw.FindName("NBang")).Visibility = Visibility.Visible;
            }
            if (ask)
            {
                ((UIElement)nw.FindName("NCancel")).Visibility = Visibility.Visible;
                ((ColumnDefinition)nw.FindName("NCancelCol")).Width = new GridLength(1, GridUnitType.Star);
                ((ColumnDefinition)nw.FindName("NGapCol")).Width = new GridLength(10);
                ((Button)nw.FindName("NOk")).Content = okText ?? "Confirmar";
            }
            // Captured by the OK handler; closing the box any other way leaves it false.
            bool ok = false;
            ((Button)nw.FindName("NOk")).Click += (s, e) => { ok = true; nw.Close(); };
            ((Button)nw.FindName("NCancel")).Click += (s, e) => nw.Close();
            nw.MouseLeftButtonDown += (s, e) => { try { nw.DragMove(); } catch { } };
            // Owner is set only when the main window is visible, because WPF rejects an owner that
            // has never been shown.
            if (win.IsVisible) nw.Owner = win;
            if (warn) SystemSounds.Exclamation.Play(); else SystemSounds.Asterisk.Play();
            Lang.TranslateTree(nw);
            nw.ShowDialog();
            // Without ask the result is always true, whichever way the box was closed.
            return ask ? ok : true;
        }
    }
}
