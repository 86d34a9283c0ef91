/*
 * Checks a server list of versions, downloads a newer build of the running app and swaps it in
 * place. Procurar fetches the list, accepts it only if Licenca.VerificarAssinado does, and returns
 * the first entry for the app only when its version is above the entry assembly's.
 * VerificarAoAbrir asks once at startup through the Perguntar dialog, while Automatica polls on a
 * dispatcher timer; both end in BaixarEInstalar, which checks size and SHA-256 and starts the
 * downloaded exe with --instalar, this exe's path and process id. That new process runs
 * TratarArgs, which copies itself over the old path and relaunches it with --atualizado; a later
 * ordinary start deletes the leftover .old files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Web.Script.Serialization;

namespace ZalnoBex
{
    public static class Atualizacao
    {
        /// <summary>
        /// Falls back to the untranslated text on any exception from Lang.T, so messages still
        /// appear when translation fails, including inside catch blocks.
        /// </summary>
        static string T(string s) { try { return ZalnoBex.Lang.T(s); } catch { return s; } }
        public static Version VersaoAtual { get { return Assembly.GetEntryAssembly().GetName().Version; } }

        /// <summary>
        /// Runs when the process is the downloaded copy: args must hold --instalar, then the target
        /// path and parent id, and optionally Base64 UTF-8 arguments for the relaunch. Returns true
        /// whenever that install mode ran, even if it failed and only showed a message; otherwise
        /// it clears leftover .old files and returns false.
        /// </summary>
        public static bool TratarArgs(string[] args)
        {
            var i = Array.FindIndex(args, a => a.Equals("--instalar", StringComparison.OrdinalIgnoreCase));
            // Needs two values after the flag: with args {"--instalar", "C:\app.exe"} i is 0 and 0
            // + 2 >= 2, so this is treated as a normal start.
            if (i < 0 || i + 2 >= args.Length) { LimparSobras(); return false; }
            var meuPath = args[i + 1];
            // An unparsable id leaves pai at 0, which skips the wait below.
            int pai; int.TryParse(args[i + 2], out pai);
            var extra = i + 3 < args.Length ? Encoding.UTF8.GetString(Convert.FromBase64String(args[i + 3])) : "";
            try
            {
                // Waits up to 20 seconds for the old process to exit so its exe is no longer in
                // use; if that process is already gone the call throws and the error is ignored.
                try { if (pai > 0) Process.GetProcessById(pai).WaitForExit(20000); } catch { }
                var fonte = Process.GetCurrentProcess().MainModule.FileName;
                Exception ultimo = null;
                // Up to 20 attempts, 500 ms apart, about ten seconds in all, for files that are
                // still held open.
                for (int t = 0; t < 20; t++)
                {
                    try
                    {
                        // If an earlier .old file can't be deleted, a tick-stamped name is used
                        // instead, which the pattern in LimparSobras still matches.
                        var antigo = meuPath + ".old";
                        try { if (File.Exists(antigo)) File.Delete(antigo); }
                        catch { antigo = meuPath + "." + DateTime.Now.Ticks + ".old"; }
                        // Moving the old exe aside first leaves the target path free for the copy
                        // below.
                        if (File.Exists(meuPath)) File.Move(meuPath, antigo);
                        // A failed copy puts the original back, so the next try starts over and a
                        // last failure still leaves the app its exe.
                        try { File.Copy(fonte, meuPath, true); }
                        catch { if (File.Exists(antigo) && !File.Exists(meuPath)) File.Move(antigo, meuPath); throw; }
                        ultimo = null;
                        break;
                    }
                    catch (Exception ex) { ultimo = ex; Thread.Sleep(500); }
                }
                // After the last failed attempt the final error is rethrown to the message box
                // below.
                if (ultimo != null) throw ultimo;
                // The relaunch gets the original arguments plus --atualizado, which
                // AbertoDepoisDeAtualizar detects; Trim drops the leading space when there were no
                // original arguments.
                Process.Start(new ProcessStartInfo(meuPath, (extra + " --atualizado").Trim()) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                try { MessageBox.Show(T("Não deu para instalar a atualização:") + " " + ex.Message, "PrivaFen"); } catch { }
            }
            return true;
        }

        /// <summary>
        /// Deletes files in the exe's folder named like the exe followed by anything and .old, such
        /// as app.exe.old and its tick-stamped variants; files still locked are left for a later
        /// start.
        /// </summary>
        static void LimparSobras()
        {
            try
            {
                var fonte = Process.GetCurrentProcess().MainModule.FileName;
                foreach (var f in Directory.GetFiles(Path.GetDirectoryName(fonte), Path.GetFileName(fonte) + "*.old"))
                { try { File.Delete(f); } catch { } }
            }
            catch { }
        }

        /// <summary>
        /// One entry of the version list; Sha256 is kept lowercase so it compares directly with the
        /// hash computed in BaixarEInstalar.
        /// </summary>
        public class Item { public string App, Versao, Arquivo, Sha256, Notas; public long Tamanho; }

        public static Item Procurar(string app)
        {
            // Adds TLS 1.2 to the enabled protocols without dropping the others.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            string txt;
            using (var wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers["User-Agent"] = "PrivaFen";
                // The tick query value changes on every call, so caches in between can't serve an
                // older list.
                txt = wc.DownloadString(Licenca.Servidor + "/versoes.json?t=" + DateTime.UtcNow.Ticks);
            }
            var js = new JavaScriptSerializer();
            var env = js.Deserialize<Dictionary<string, object>>(txt);
            // The signed payload is rebuilt as the data and signature fields joined by a dot; a
            // missing key throws KeyNotFoundException to the caller.
            var pacote = Convert.ToString(env["dados"]) + "." + Convert.ToString(env["assinatura"]);
            Dictionary<string, object> d;
            // Only a list that VerificarAssinado accepts is used, and its decoded contents come
            // back in d.
            if (!Licenca.VerificarAssinado(pacote, out d))
                throw new Exception(T("A lista de versões não tem a assinatura da PrivaFen."));
            var itens = d.ContainsKey("itens") ? d["itens"] as System.Collections.IEnumerable : null;
            if (itens == null) return null;
            // Only the first entry whose app matches is considered; any later entry for the same
            // app is never reached.
            foreach (var o in itens)
            {
                var it = o as Dictionary<string, object>; if (it == null) continue;
                if (!string.Equals(Convert.ToString(it["app"]), app, StringComparison.OrdinalIgnoreCase)) continue;
                var r = new Item { App = app, Versao = Convert.ToString(it["versao"]),
                    Arquivo = Convert.ToString(it["arquivo"]), Sha256 = Convert.ToString(it["sha256"]).ToLowerInvariant(),
                    Tamanho = Convert.ToInt64(it["tamanho"]), Notas = it.ContainsKey("notas") ? Convert.ToString(it["notas"]) : "" };
                Version nova;
                return Version.TryParse(r.Versao, out nova) && nova > VersaoAtual ? r : null;
            }
            return null;
        }

        /// <summary>
        /// Blocks the calling thread until the download finishes, so both callers run it on a
        /// worker task. On success it only starts the installer and returns; closing the current
        /// app is left to the caller, and TratarArgs in the new process waits for this one to exit.
        /// </summary>
        public static void BaixarEInstalar(Item it, Action<int> progresso, string argsParaReabrir)
        {
            var pasta = Path.Combine(Path.GetTempPath(), "PrivaFen-atualizacao");
            Directory.CreateDirectory(pasta);
            // The name is built from app and version, so a retry of the same item writes to the
            // same temp file.
            var arquivo = Path.Combine(pasta, it.App + "-" + it.Versao + ".exe");
            var url = Licenca.Servidor + "/download/" + Uri.EscapeDataString(it.Arquivo);
            using (var wc = new WebClient())
            {
                wc.Headers["User-Agent"] = "PrivaFen";
                // The completed handler records any error and sets the event; WaitOne turns the
                // asynchronous download into a blocking call while still letting the progress
                // callback report percentages.
                var fim = new ManualResetEvent(false); Exception erro = null;
                wc.DownloadProgressChanged += (s, e) => { if (progresso != null) progresso(e.ProgressPercentage); };
                wc.DownloadFileCompleted += (s, e) => { erro = e.Error; fim.Set(); };
                wc.DownloadFileAsync(new Uri(url), arquivo);
                fim.WaitOne();
                if (erro != null) throw new Exception(T("Falha ao baixar:") + " " + erro.Message);
            }
            var fi = new FileInfo(arquivo);
            string sha;
            using (var h = SHA256.Create())
            using (var f = File.OpenRead(arquivo)) sha = BitConverter.ToString(h.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
            // Both the size and the hash must match the signed list; otherwise the file is removed
            // and nothing is started.
            if (fi.Length != it.Tamanho || sha != it.Sha256)
            {
                try { File.Delete(arquivo); } catch { }
                throw new Exception(T("O arquivo baixado não confere com o da PrivaFen. Atualização cancelada."));
            }
            var meu = Process.GetCurrentProcess().MainModule.FileName;
            // Passes the quoted path of this exe, this process id and the reopen arguments as
            // Base64, so their spaces and quotes travel as one argument; TratarArgs reads them in
            // this order.
            var psi = new ProcessStartInfo(arquivo, "--instalar \"" + meu + "\" " + Process.GetCurrentProcess().Id + " " +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(argsParaReabrir ?? "")));
            psi.UseShellExecute = true;
            // When this exe's folder can't be written, the runas verb asks Windows to start the
            // installer elevated, which requires UseShellExecute.
            if (!PodeEscrever(Path.GetDirectoryName(meu))) psi.Verb = "runas";
            Process.Start(psi);
        }

        /// <summary>
        /// Tests writing by creating and deleting a uniquely named file; any exception counts as no
        /// access.
        /// </summary>
        static bool PodeEscrever(string pasta)
        {
            try { var t = Path.Combine(pasta, ".privafen-teste-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(t, "x"); File.Delete(t); return true; } catch { return false; }
        }

        /// <summary>
        /// Shows a modal update prompt. Updating disables both buttons and downloads on a worker
        /// task, sending progress and results back through the window's dispatcher; on success it
        /// closes the window and calls sair, on failure it shows the error and re-enables only the
        /// later button.
        /// </summary>
        public static void Perguntar(Item it, ImageSource logo, Window dono, string argsParaReabrir, Action sair)
        {
            var dark = Cor("#0D0D0D"); var surface = Cor("#141414"); var border = Cor("#2A2A2A");
            var text = Cor("#F2F2F2"); var dim = Cor("#9A9A9A"); var red = Cor("#E10600");

            var w = new Window { Title = "PrivaFen", Width = 460, SizeToContent = SizeToContent.Height,
                WindowStartupLocation = dono != null && dono.IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize, WindowStyle = WindowStyle.None, AllowsTransparency = true,
                Background = Brushes.Transparent, Topmost = true };
            // An owner is set only when it is visible; otherwise the window centers on the screen.
            if (dono != null && dono.IsVisible) w.Owner = dono;
            var shell = new Border { Background = dark, BorderBrush = border, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(26) };
            var pile = new StackPanel(); shell.Child = pile; w.Content = shell;
            // With no window chrome, dragging anywhere moves the window; DragMove throws if the
            // button is no longer down, hence the catch.
            w.MouseLeftButtonDown += (s, e) => { try { w.DragMove(); } catch { } };

            if (logo != null)
                pile.Children.Add(new Image { Source = logo, Height = 34, HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 0, 0, 14) });
            pile.Children.Add(new TextBlock { Text = T("Atualização disponível"), Foreground = text, FontSize = 20, FontWeight = FontWeights.Bold });
            var cur = VersaoAtual;
            // Only the first three parts of the running version are shown.
            pile.Children.Add(new TextBlock { Text = T("Versão") + " " + it.Versao + "  ·  " + T("você tem a") + " " +
                cur.Major + "." + cur.Minor + "." + cur.Build, Foreground = dim, FontSize = 12.5,
                Margin = new Thickness(0, 4, 0, 10), Tag = "notranslate" });
            if (!string.IsNullOrWhiteSpace(it.Notas))
                pile.Children.Add(new Border { Background = surface, CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 10, 12, 10),
                    Child = new TextBlock { Text = it.Notas, Foreground = text, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Tag = "notranslate" } });

            var status = new TextBlock { Foreground = dim, FontSize = 12, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap, Tag = "notranslate" };
            pile.Children.Add(status);

            var botoes = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
            var bOk = new Button { Content = T("Atualizar agora"), Padding = new Thickness(18, 8, 18, 8),
                Foreground = Brushes.White, Background = red, BorderThickness = new Thickness(0), FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 10, 0), Cursor = Cursors.Hand };
            var bDepois = new Button { Content = T("Mais tarde"), Padding = new Thickness(18, 8, 18, 8),
                Foreground = text, Background = surface, BorderBrush = border, Cursor = Cursors.Hand };
            botoes.Children.Add(bOk); botoes.Children.Add(bDepois); pile.Children.Add(botoes);

            bDepois.Click += (s, e) => w.Close();
            bOk.Click += (s, e) =>
            {
                // Disabling both keeps a second download from starting, and keeps the dialog from
                // being closed through its buttons while one runs.
                bOk.IsEnabled = bDepois.IsEnabled = false;
                status.Text = T("Baixando...");
                Task.Run(() =>
                {
                    try
                    {
                        BaixarEInstalar(it, p => w.Dispatcher.BeginInvoke((Action)(() => status.Text = T("Baixando...") + " " + p + "%")), argsParaReabrir);
                        w.Dispatcher.BeginInvoke((Action)(() => { status.Text = T("Instalando e abrindo de novo...");
                            // sair runs only after the installer has started, letting this process
                            // exit so TratarArgs can replace its exe.
                            w.Close(); sair(); }));
                    }
                    catch (Exception ex)
                    {
                        w.Dispatcher.BeginInvoke((Action)(() => { status.Text = ex.Message; status.Foreground = Cor("#FF6B5E"); bDepois.IsEnabled = true; }));
                    }
                });
            };
            // Translation runs once over the finished tree before showing; a failure leaves the
            // texts as built.
            try { Lang.TranslateTree(w); } catch { }
            w.ShowDialog();
        }

        /// Na abertura: pergunta se houver versão nova, numa thread (a tela aparece na hora).
        public static void VerificarAoAbrir(string app, ImageSource logo, Window dono, Action sair)
        {
            // Voltou de uma atualização: não vale a pena pedir de novo no mesmo segundo em que acabou de baixar.
            if (AbertoDepoisDeAtualizar()) return;
            // The lookup runs off the UI thread; any error or no newer version ends silently, and
            // only a found item goes back to dono's dispatcher, so dono must not be null.
            Task.Run(() =>
            {
                Item it = null;
                try { it = Procurar(app); } catch { return; }
                if (it == null) return;
                dono.Dispatcher.BeginInvoke((Action)(() => Perguntar(it, logo, dono, ArgsAtuais(), sair)));
            });
        }

        /// Automática, em segundo plano: checa de tempos em tempos; quando há versão nova
        /// [espera o app estar parado][baixa][instala][fecha e abre de novo][continua no tray].
        public static void Automatica(string app, Dispatcher d, Func<bool> podeAgora, Action<string> avisar, Action sair)
        {
            // The timer fires on d's thread, so pendente is read and written only there while
            // worker tasks hand results back through BeginInvoke. The first check comes after 2
            // minutes.
            var t = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, d);
            t.Interval = TimeSpan.FromMinutes(2);
            Item pendente = null;
            t.Tick += (s, e) =>
            {
                // Set first so that, unless a result below shortens it, the next check is 12 hours
                // away.
                t.Interval = TimeSpan.FromHours(12);
                if (pendente == null)
                {
                    Task.Run(() =>
                    {
                        Item it = null; try { it = Procurar(app); } catch { }
                        // A found update is rechecked every 5 minutes until podeAgora allows
                        // installing.
                        if (it != null) d.BeginInvoke((Action)(() => { pendente = it; t.Interval = TimeSpan.FromMinutes(5); }));
                    });
                    return;
                }
                if (!podeAgora()) { t.Interval = TimeSpan.FromMinutes(5); return; }
                var v = pendente;
                Task.Run(() =>
                {
                    try
                    {
                        // Reopens with -Tray. pendente stays set, so a failed attempt is retried
                        // an hour later without querying the list again.
                        BaixarEInstalar(v, null, "-Tray");
                        d.BeginInvoke((Action)(() =>
                        {
                            if (avisar != null) avisar(T("Atualizando para a versão") + " " + v.Versao + "...");
                            sair();
                        }));
                    }
                    catch { d.BeginInvoke((Action)(() => t.Interval = TimeSpan.FromHours(1))); }
                });
            };
            t.Start();
        }

        public static bool AbertoDepoisDeAtualizar()
        {
            return Environment.GetCommandLineArgs().Any(a => a.Equals("--atualizado", StringComparison.OrdinalIgnoreCase));
        }
        static string ArgsAtuais()
        {
            // Rebuilds the current arguments without --atualizado, quoting any that contain a
            // space: -Tray and C:\My Files become -Tray "C:\My Files".
            return string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Where(a => !a.Equals("--atualizado", StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Contains(" ") ? "\"" + a + "\"" : a));
        }
        static SolidColorBrush Cor(string h)
        {
            // Freezing makes the brush immutable, so the same instance can be shared and used from
            // any thread.
            var c = new SolidColorBrush((Color)ColorConverter.ConvertFromString(h));
            c.Freeze(); return c;
        }
    }
}
