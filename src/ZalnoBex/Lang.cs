/*
 * Translates the Portuguese UI text into English or Spanish using a table loaded from an embedded
 * resource, and stores the chosen language per user in the registry. Init fills the table and
 * picks the starting language, and EnsureChosen asks on first launch when nothing is stored. After
 * that, T converts single strings and TranslateTree walks a window's logical tree and rewrites its
 * text, tooltips and titles in place. Pick is the dialog behind both first launch and the
 * title-bar button; a new choice is saved and then applied through the caller's restart action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace ZalnoBex
{
    // Multi-language support (Brazilian Portuguese / English / Spanish).
    // The *source* strings are Portuguese, so the translation table is keyed by Portuguese text.
    // Translation is applied directly on the UI elements' properties - no binding conversion needed.
    internal static class Lang
    {
        /// <summary>
        /// Every other member treats "pt" as "no translation": T returns its input unchanged and
        /// TranslateTree does nothing.
        /// </summary>
        public static string Code = "pt";          // current language: "pt" / "en" / "es"
        /// <summary>
        /// Gets the trimmed text of each string that has letters but matched nothing, unless that
        /// text is already one of the English or Spanish values.
        /// </summary>
        public static readonly HashSet<string> Missing = new HashSet<string>();  // untranslated strings
        private const string RegKey = @"Software\PrivaFen";
        /// <summary>
        /// Maps each Portuguese key to a two-slot array: index 0 is English and index 1 is Spanish.
        /// </summary>
        private static readonly Dictionary<string, string[]> map = new Dictionary<string, string[]>(StringComparer.Ordinal);
        public static readonly string[] Codes = new[] { "pt", "en", "es" };
        public static readonly string[] Names = new[] { "Português (Brasil)", "English", "Español" };

        // ---- loading / persistence ----
        public static void Init(string forced)
        {
            // Any failure while reading the resource is swallowed, so the program still starts,
            // with whatever entries were read before the error.
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("lang.txt"))
                using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                {
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        if (line.TrimStart().StartsWith("#")) continue;
                        // Each data line is "key || English || Spanish". Lines that do not split
                        // into exactly three fields are skipped, and when a key repeats, its first
                        // line wins.
                        string[] f = line.Split(new[] { " || " }, StringSplitOptions.None);
                        if (f.Length != 3) continue;
                        string key = f[0].Trim();
                        if (key.Length > 0 && !map.ContainsKey(key)) map[key] = new[] { f[1].Trim(), f[2].Trim() };
                    }
                }
            }
            catch { }
            // A forced code takes priority over the stored one, and the stored one over the
            // default. Only the stored value is checked against Codes.
            Code = forced ?? Saved() ?? "pt";
        }

        public static string Saved()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey))
                {
                    string v = k == null ? null : k.GetValue("Language") as string;
                    // Returns a stored value only if it is one of Codes. Anything else, a missing
                    // key or a registry error gives null, which callers read as "not chosen yet".
                    return Array.IndexOf(Codes, v) >= 0 ? v : null;
                }
            }
            catch { return null; }
        }

        private static void Save(string code)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey))
                    k.SetValue("Language", code);
            }
            catch { }
        }

        // ---- the translator ----
        // Two passes: exact match of the trimmed text (keeps surrounding whitespace), then a whole-phrase pass that
        // translates strings spliced from several fragments (e.g. "Vendido a " + price).
        public static string T(string s)
        {
            // Example: s = "  Sair\n" has core "Sair" at index 2. If the key exists, the result is
            // "  " + translation + "\n", so the outer whitespace is kept.
            if (string.IsNullOrEmpty(s) || Code == "pt") return s;
            int col = Code == "en" ? 0 : 1;
            string core = s.Trim();
            if (core.Length == 0) return s;
            string[] tr;
            if (map.TryGetValue(core, out tr))
            {
                int i = s.IndexOf(core, StringComparison.Ordinal);
                return s.Substring(0, i) + tr[col] + s.Substring(i + core.Length);
            }
            // Needs three letters in a row somewhere. Numbers, symbols and short codes are
            // returned untouched and never reported as missing.
            if (!Regex.IsMatch(s, @"\p{L}{3}")) return s;   // nothing worth translating inside

            // longest Portuguese phrases first; whole-word matching so "SUA" doesn't eat inside "SUAS"
            if (phrases == null)
            {
                phrases = new List<KeyValuePair<Regex, int>>();
                phraseKeys = new List<string>();
                // Built on the first call from the table as it is then: keys of four or more
                // characters that contain a letter, longest first. Longer phrases therefore win
                // over shorter phrases found inside them.
                foreach (string k in map.Keys.Where(delegate(string x) { return x.Length >= 4 && Regex.IsMatch(x, @"\p{L}"); }).OrderByDescending(delegate(string x) { return x.Length; }))
                {
                    phrases.Add(new KeyValuePair<Regex, int>(new Regex(@"(?<![\p{L}\p{N}])" + Regex.Escape(k) + @"(?![\p{L}\p{N}])", RegexOptions.CultureInvariant), phraseKeys.Count));
                    phraseKeys.Add(k);
                }
            }
            string r = s;
            List<string> rvals = new List<string>();
            foreach (KeyValuePair<Regex, int> rep in phrases)
            {
                // A cheap ordinal check skips the regex for phrases that cannot occur. A hit here
                // can still fail the regex if letters or digits touch the phrase.
                if (r.IndexOf(phraseKeys[rep.Value], StringComparison.Ordinal) < 0) continue;
                // Matches become numbered markers, not translations, so shorter phrases checked
                // later cannot match inside text that was already translated.
                string marker = "\u0001" + rvals.Count + "\u0002";
                string tv = map[phraseKeys[rep.Value]][col];
                string before = r;
                r = rep.Key.Replace(r, marker);
                // Only phrases that actually changed the string get a slot. The marker numbers
                // therefore stay equal to positions in rvals.
                if (!ReferenceEquals(before, r) && before != r) rvals.Add(tv);
            }
            for (int i = 0; i < rvals.Count; i++) r = r.Replace("\u0001" + i + "\u0002", rvals[i]);
            if (rvals.Count == 0)
            {
                if (values == null) values = new HashSet<string>(map.Values.SelectMany(delegate(string[] v) { return v; }));
                if (!values.Contains(core)) Missing.Add(core);
            }
            return r;
        }

        // ---- walk a window's control tree and translate every visible string ----
        public static void TranslateTree(DependencyObject root)
        {
            if (Code == "pt" || root == null) return;
            Walk(root);
        }

        private static void Walk(object o)
        {
            FrameworkElement fe = o as FrameworkElement;
            // Returning here also skips the element's whole subtree, so anything inside a tagged
            // element keeps its text.
            if (fe != null && "notranslate".Equals(fe.Tag)) return;             // brand names / values
            Window w = o as Window; if (w != null && w.Title != null) w.Title = T(w.Title);
            // A Run holds only text, so there is nothing below it to walk.
            Run run = o as Run; if (run != null) { run.Text = T(run.Text); return; }
            TextBlock tb = o as TextBlock; if (tb != null && tb.Inlines.Count == 0 && !string.IsNullOrEmpty(tb.Text)) tb.Text = T(tb.Text);
            ContentControl cc = o as ContentControl; if (cc != null && cc.Content is string) cc.Content = T((string)cc.Content);
            if (fe != null && fe.ToolTip is string) fe.ToolTip = T((string)fe.ToolTip);

            DependencyObject d = o as DependencyObject; if (d == null) return;
            // The children are copied to a list first, because replacing a ContentControl's string
            // content changes its logical children while they are being walked.
            foreach (object c in LogicalTreeHelper.GetChildren(d).Cast<object>().ToList()) Walk(c);
        }

        // ---- the language picker shown at first launch and on demand ----
        public static string Pick(ImageSource logo, Window owner)
        {
            string chosen = null;
            Window win = new Window
            {
                Width = 440, SizeToContent = SizeToContent.Height, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Background = Brush("#0D0D0D"), BorderBrush = Brush("#E10600"), BorderThickness = new Thickness(1),
                FontFamily = new FontFamily("Segoe UI"), Title = "PrivaFen", Topmost = owner == null
            };
            // An owner that is not visible is not attached. In that case the dialog uses the
            // Topmost flag, which is set only when no owner is passed.
            if (owner != null && owner.IsVisible) win.Owner = owner;

            Grid outer = new Grid();
            outer.Children.Add(new Polygon { Points = new PointCollection(new[] { new Point(0, 0), new Point(160, 0), new Point(130, 6), new Point(0, 6) }), Fill = Brush("#E10600"), VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left });
            StackPanel sp = new StackPanel { Margin = new Thickness(36, 30, 36, 26) };
            if (logo != null) sp.Children.Add(new Image { Source = logo, Height = 48, HorizontalAlignment = HorizontalAlignment.Center });
            sp.Children.Add(new TextBlock { Text = "Escolha o idioma", Foreground = Brushes.White, FontSize = 19, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) });
            sp.Children.Add(new TextBlock { Text = "Choose your language  ·  Elige tu idioma", Foreground = Brush("#888888"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 16) });

            for (int i = 0; i < Codes.Length; i++)
            {
                string cd = Codes[i];
                // The current language is highlighted only when re-picking. On first launch no
                // button is marked.
                bool current = cd == Code && owner != null;
                Button b = new Button { Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(0, 0, 0, 8), Tag = cd };

                // button face: red-tinted when current, lifts red on hover
                FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
                // The template root is named so that the hover trigger's setter can target this
                // Border.
                border.Name = "Bd";
                border.SetValue(Border.BackgroundProperty, Brush(current ? "#3A0B08" : "#161616"));
                border.SetValue(Border.BorderBrushProperty, Brush(current ? "#E10600" : "#2A2A2A"));
                border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
                border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
                border.SetValue(Border.PaddingProperty, new Thickness(16, 12, 16, 12));
                FrameworkElementFactory pres = new FrameworkElementFactory(typeof(ContentPresenter));
                border.AppendChild(pres);
                ControlTemplate tpl = new ControlTemplate(typeof(Button)) { VisualTree = border };
                Trigger hot = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
                hot.Setters.Add(new Setter(Border.BorderBrushProperty, Brush("#E10600"), "Bd"));
                tpl.Triggers.Add(hot);
                b.Template = tpl;

                DockPanel row = new DockPanel();
                TextBlock code = new TextBlock { Text = cd.ToUpperInvariant(), Foreground = Brush("#E10600"), FontWeight = FontWeights.Bold, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(code, Dock.Right);
                row.Children.Add(code);
                row.Children.Add(new TextBlock { Text = Names[i], Foreground = Brushes.White, FontSize = 15, FontWeight = FontWeights.SemiBold });
                b.Content = row;
                // The button's Tag carries its language code, and the handler reads it back before
                // closing the dialog.
                b.Click += delegate(object s, RoutedEventArgs e) { chosen = (string)((Button)s).Tag; win.Close(); };
                sp.Children.Add(b);
            }

            if (owner != null)   // re-pick (from the title bar): allow backing out
            {
                TextBlock cancel = new TextBlock { Text = T("Cancelar"), Foreground = Brush("#777777"), HorizontalAlignment = HorizontalAlignment.Center, Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(0, 6, 0, 0) };
                cancel.MouseLeftButtonUp += delegate { win.Close(); };
                sp.Children.Add(cancel);
            }
            outer.Children.Add(sp);
            win.Content = outer;
            // Lets the borderless window be dragged, and ignores any exception DragMove throws.
            win.MouseLeftButtonDown += delegate { try { win.DragMove(); } catch { } };
            win.ShowDialog();
            // Only an actual choice is stored. Cancelling or closing the window returns null and
            // leaves the registry unchanged.
            if (chosen != null) Save(chosen);
            return chosen;
        }

        // ---- startup hook: first launch asks, otherwise applies the saved language ----
        public static void EnsureChosen(ImageSource logo)
        {
            // A valid stored value means Init has already applied it, so the dialog is not shown.
            if (Saved() != null) return;           // already chose (and applied in Init)
            string got = Pick(logo, null);         // first launch: ask
            Code = got ?? "pt";
            // Storing "pt" after a dismissed dialog makes Saved non-null from then on, so later
            // launches do not ask again.
            if (got == null) Save("pt");           // closed without choosing -> keep Portuguese, don't ask again
        }

        // ---- the little language button that goes in each window's title bar ----
        public static Button TitleButton(Style style, ImageSource logo, Window owner, Action restart)
        {
            Button b = new Button { Style = style, Content = Code.ToUpperInvariant(), FontWeight = FontWeights.Bold, FontSize = 11.5, ToolTip = T("Trocar idioma") };
            b.Click += delegate
            {
                string got = Pick(logo, owner);
                // Nothing is re-translated in place. The caller's restart action is run only when
                // the pick differs from the current language.
                if (got != null && got != Code) restart();   // body is built at startup -> restart to apply cleanly
            };
            return b;
        }

        /// <summary>
        /// Parses a "#RRGGBB" string into a new brush on every call.
        /// </summary>
        private static Brush Brush(string hex) { return (Brush)new BrushConverter().ConvertFrom(hex); }
        /// <summary>
        /// phrases and phraseKeys are filled together in T, and each regex's integer is the index
        /// of its key. values is also built lazily in T, from every English and Spanish entry.
        /// </summary>
        private static List<KeyValuePair<Regex, int>> phrases;   // compiled once
        private static List<string> phraseKeys;                  // key on the same index
        private static HashSet<string> values;
    }
}
