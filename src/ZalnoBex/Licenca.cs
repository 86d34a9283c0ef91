/*
 * Gates the app behind a license key. A signed token cached in the per-user registry is first
 * checked offline, and when it is missing or invalid the key is sent to the license server, whose
 * answer replaces the cached token. Garantir runs at startup and either returns at once, activates
 * online, or shows the modal activation window built by Janela, while Vigiar re-checks every six
 * hours on the UI dispatcher. Tokens are a base64url JSON payload and an ECDSA P-256 signature
 * joined by one dot, checked by Verificar against the embedded public key. The registry values
 * Chave, Token and Visto and the static Expira are the state every path shares, and Expira also
 * feeds the Resumo, Restante and Ligar display helpers.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.Generic;
using Microsoft.Win32;

namespace ZalnoBex
{
    public static class Licenca
    {
        private const string ServidorPadrao = "https://licencas.example";
        public  const string SiteCompra = "https://loja.example/#precos";
        private const string Discord    = "https://discord.gg/example";

        // Chave ECC pública (P-256), embutida. Token ECDSA P-1363 (r||s, 64 bytes).
        private const string PubX = "ctT04xeXm6vSDbMO2rcp2gEUGHM-c-EZM3wLdBcp8pI";
        /// <summary>
        /// Both coordinates are kept as base64url text and decoded by B64 each time Verificar runs.
        /// </summary>
        private const string PubY = "tS9NsGl4oVhVS5euitIqcOZqQD5zNzXXCvzPAD1vl9c";

        /// <summary>
        /// Opened under HKEY_CURRENT_USER, so the stored key and token belong to one Windows user,
        /// while the hardware id from PcId covers the whole machine.
        /// </summary>
        private const string RegPath = "Software\\PrivaFen\\Licenca";

        /// <summary>
        /// Cor freezes each brush, which lets one instance be shared by every window and timer this
        /// class creates.
        /// </summary>
        private static readonly Brush Fundo  = Cor("#0D0D0D");
        private static readonly Brush Painel = Cor("#141414");
        private static readonly Brush Linha  = Cor("#2A2A2A");
        private static readonly Brush Texto  = Cor("#F2F2F2");
        private static readonly Brush Cinza  = Cor("#8F8F8F");
        private static readonly Brush Vermelho = Cor("#E10600");
        private static readonly Brush Erro   = Cor("#FF6B5E");

        /// <summary>
        /// Null until PcId first runs, then holds the hashed id for the rest of the process.
        /// </summary>
        private static string pcId;
        private static string app = ""; // marca do app, vai pro servidor
        /// <summary>
        /// Unix seconds of the current plan's end; 0 means no license confirmed yet. It is written
        /// by Garantir and by Online, including from background tasks.
        /// </summary>
        public static long Expira { get; private set; }

        // Checa assinatura ECC P-256. Retorna dados em 'dados'.
        public static bool VerificarAssinado(string token, out Dictionary<string, object> dados)
        { return Verificar(token, PubX, PubY, out dados); }

        public static string Servidor { get { return ServidorPadrao; } }

        /// <summary>
        /// Falls back to the untranslated text if Lang.T throws, so a translation failure never
        /// blocks licensing.
        /// </summary>
        private static string T(string s) { try { return Lang.T(s); } catch { return s; } }

        /// <summary>
        /// SemInternet covers no response, a 5xx status and a server token that fails local checks;
        /// Negado covers an empty key and any other refusal.
        /// </summary>
        private enum Res { Ok = 0, Negado = 1, SemInternet = 2 }
        private static long Agora() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

        // Bloqueia até licença válida. true = seguir; false = fechar o app.
        public static bool Garantir(ImageSource logo, string nomeApp, Action desfazer = null)
        {
            // Set before any Online call, since Online sends it in the request body.
            app = nomeApp ?? "";
            string chave = Ler("Chave");
            string token = Ler("Token");
            long exp;
            // A valid cached token skips the server at startup. If the background renewal below is
            // refused, Online clears the stored token, so the next start goes online.
            if (TokenValido(token, out exp))
            {
                Expira = exp;
                // Tenta renovar o token em segundo plano (falha silenciosa).
                Task.Run(delegate { string e; long x; bool v; Online(chave, out e, out x, out v); });
                return true;
            }

            string aviso = null;
            bool venceu = false;
            // With no saved key there is nothing to send, so the window opens without a message.
            if (!string.IsNullOrEmpty(chave))
            {
                long x;
                Res r = Online(chave, out aviso, out x, out venceu);
                if (r == Res.Ok) { Expira = x; return true; }
                // On Negado the server's text and expiry flag are kept; they pick the window's
                // wording.
                if (r == Res.SemInternet)
                    aviso = T("Sem conexão com o servidor de licenças. Confira a internet e tente de novo.");
            }
            // Janela returns true only after a successful activation inside it; any other close
            // means the app should shut.
            return Janela(logo, chave, aviso, venceu, desfazer);
        }

        // Fica conferindo o plano enquanto o app está aberto (renova o token e percebe
        // assim que o plano vence). Se o plano vencer, pede a chave de novo; sem chave válida, encerra.
        public static void Vigiar(Dispatcher d, ImageSource logo, Action sair, Action desfazer = null)
        {
            // Created on the given dispatcher so Tick and the later BeginInvoke callback both run
            // on the UI thread.
            DispatcherTimer t = new DispatcherTimer(DispatcherPriority.Background, d);
            t.Interval = TimeSpan.FromHours(6);
            t.Tick += delegate
            {
                // Stopped during each check so a slow request or an open window never overlaps the
                // next tick; it is restarted only when the license holds or the user reactivates.
                t.Stop();
                Task.Run(delegate
                {
                    string chave = Ler("Chave");
                    string e; long x; bool v;
                    Res r = Online(chave, out e, out x, out v);
                    long ex; // se o plano ainda está válido no cache, segue
                    // Example: offline with a cached token still inside its dates gives ok and
                    // nothing is shown; offline with an expired token opens the window with the
                    // no-connection text; an empty stored key gives Negado and an empty message.
                    bool ok = r == Res.Ok || (r == Res.SemInternet && TokenValido(Ler("Token"), out ex));
                    d.BeginInvoke(new Action(delegate
                    {
                        // Janela blocks in ShowDialog inside this callback; sair runs only when
                        // the user leaves without activating.
                        if (ok || Janela(logo, chave, r == Res.SemInternet ? T("Sem conexão com o servidor de licenças. Confira a internet e tente de novo.") : e, v, desfazer))
                            t.Start();
                        else sair();
                    }));
                });
            };
            t.Start();
        }

        // "Plano ativo até 16/07/2026" ou "" se não houver licença.
        public static string Resumo()
        {
            // Zero or less means no license was confirmed in this run.
            if (Expira <= 0) return "";
            DateTimeOffset dt = DateTimeOffset.FromUnixTimeSeconds(Expira).ToLocalTime();
            return T("Plano ativo até") + " " + dt.ToString("dd/MM/yyyy");
        }

        // Versão curta para lista: "Plano PrivaFen: 4 dias restantes".
        public static string Restante()
        {
            if (Expira <= 0) return "";
            // Example: 90000 s left is at least 86400, Ceiling(1.04) is 2, giving "2 dias
            // restantes". The one-day text appears only when exactly 86400 s remain, since
            // anything less says "vence hoje".
            double left = Expira - Agora();
            if (left <= 0) return T("Plano PrivaFen") + ": " + T("vencido");
            if (left < 86400) return T("Plano PrivaFen") + ": " + T("vence hoje");
            int d = (int)Math.Ceiling(left / 86400.0);
            return T("Plano PrivaFen") + ": " + (d == 1
                ? T("1 dia restante") : d + " " + T("dias restantes"));
        }

        // Mantém um TextBlock da interface atualizado, sem precisar reconsultar o servidor.
        public static void Ligar(TextBlock t)
        {
            if (t == null) return;
            // Reads only Expira and the clock, so the label follows renewals made by Vigiar or the
            // window without any request of its own.
            Action aplicar = delegate
            {
                t.Text = Restante();
                t.ToolTip = Resumo();
                double left = Expira - Agora();
                // Under two days (172800 s) left, including expired or a zero Expira, the text
                // uses the error color.
                t.Foreground = (left < 172800) ? Erro : Texto;
            };
            aplicar();
            // Bound to the TextBlock's dispatcher and never stopped, so it refreshes for the life
            // of the process.
            DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Background, t.Dispatcher);
            timer.Interval = TimeSpan.FromMinutes(5);
            timer.Tick += delegate { aplicar(); };
            timer.Start();
        }

        // ===== Servidor =====
        private static Res Online(string chave, out string erro, out long expira, out bool venceu)
        {
            // An empty key returns Negado with an empty message, so callers show the window
            // without error text.
            erro = null; expira = 0; venceu = false;
            if (string.IsNullOrEmpty(chave)) { erro = ""; return Res.Negado; }
            Dictionary<string, object> resp;
            int status;
            try
            {
                string payload = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new Dictionary<string, object>
                {
                    { "chave", chave }, { "pc", PcId() }, { "app", app }
                });
                // False means no HTTP response at all, such as a DNS failure or timeout.
                if (!Post(Servidor + "/ativar", payload, out status, out resp))
                    return Res.SemInternet;
            }
            catch { return Res.SemInternet; }

            // The server's token must also pass the local signature, PC and time checks; one that
            // fails is treated like no connection, so stored data is left untouched.
            if (status == 200 && resp != null && resp.ContainsKey("token"))
            {
                string token = Convert.ToString(resp["token"]);
                long exp;
                if (!TokenValido(token, out exp)) { erro = T("Resposta inválida do servidor de licenças."); return Res.SemInternet; }
                // The key is saved only after success, so a rejected typed key never replaces the
                // stored one.
                Gravar("Chave", chave);
                Gravar("Token", token);
                expira = exp; Expira = exp;
                return Res.Ok;
            }
            // Server faults count as offline so they don't wipe the cached token.
            if (status >= 500 || status == 0) return Res.SemInternet; // erro do servidor ou sem rede
            // Any other outcome, including 4xx or a 200 without a token, clears the cached token
            // so later offline checks fail.
            Gravar("Token", "");
            erro = (resp != null && resp.ContainsKey("erro")) ? Convert.ToString(resp["erro"]) : T("Chave recusada.");
            // The server's "expirou" flag switches the window to renewal wording.
            venceu = resp != null && resp.ContainsKey("expirou") && Convert.ToBoolean(resp["expirou"]);
            return Res.Negado;
        }

        // POST cru retornando status e corpo JSON (mesmo em resposta de erro).
        private static bool Post(string url, string json, out int status, out Dictionary<string, object> d)
        {
            status = 0; d = null;
            // Adds TLS 1.2 to the process-wide enabled protocols; a failure here is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(url);
            rq.Method = "POST";
            rq.ContentType = "application/json";
            // Twelve seconds each for the response and for stream reads and writes.
            rq.Timeout = 12000; rq.ReadWriteTimeout = 12000;
            rq.UserAgent = "PrivaFen";
            var bytes = Encoding.UTF8.GetBytes(json);
            HttpWebResponse resp;
            try
            {
                using (Stream s = rq.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
                resp = (HttpWebResponse)rq.GetResponse();
            }
            catch (WebException we) { resp = we.Response as HttpWebResponse; if (resp == null) return false; }
            using (resp)
            {
                status = (int)resp.StatusCode;
                string txt;
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) txt = sr.ReadToEnd();
                // A body that isn't JSON leaves d null but still returns true with the status.
                try { d = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(txt); }
                catch { d = null; }
            }
            return true;
        }

        // Confere o token sem falar com o servidor (assinatura ECC P-256 + PC + tempo).
        private static bool TokenValido(string token, out long expira)
        {
            expira = 0;
            Dictionary<string, object> d;
            // Payload keys used: e expiry, i not-before, o hard ceiling, h hashed PC id. A missing
            // key throws and yields false.
            if (!Verificar(token, PubX, PubY, out d)) return false;
            try
            {
                long ex    = Convert.ToInt64(d["e"]);
                long nbf   = Convert.ToInt64(d["i"]);
                long maxEx = Convert.ToInt64(d["o"]);
                string hw  = Convert.ToString(d["h"]);
                long now   = Agora();
                // Visto holds the latest clock time seen; absent or unparsable reads as 0.
                long vistoUltimo; long.TryParse(Ler("Visto"), out vistoUltimo);
                if (hw != PcId()) return false;                 // não usa em outra máquina
                if (now >= ex || now >= maxEx) return false;    // venceu (ou passou do teto)
                // One hour of slack. Example: Visto 1000000 and clock set back to 990000 gives
                // 990000 < 996400, so the token is rejected.
                if (now < nbf - 3600 || now < vistoUltimo - 3600) return false; // relógio voltou
                // Visto only moves forward.
                if (now > vistoUltimo) Gravar("Visto", now.ToString());
                expira = ex;
                return true;
            }
            catch { return false; }
        }

        // Verifica ECC ES256 (P-1363) contra a chave pública informada. Retorna o payload.
        public static bool Verificar(string token, string x, string y, out Dictionary<string, object> dados)
        {
            dados = null;
            if (string.IsNullOrEmpty(token)) return false;
            // Exactly one dot is allowed: payload part, then signature part.
            string[] p = token.Split('.');
            if (p.Length != 2) return false;
            try
            {
                ECParameters par = new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = B64(x), Y = B64(y) }
                };
                using (ECDsa ecdsa = ECDsa.Create(par))
                {
                    // The signature covers the ASCII text of the base64url payload part, not its
                    // decoded bytes.
                    byte[] data = Encoding.ASCII.GetBytes(p[0]);
                    byte[] sig = B64(p[1]); // r||s formato P-1363 (64 bytes)
                    if (!ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256)) return false;
                }
                // The payload is parsed only after the signature matched.
                dados = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(B64(p[0])));
                return dados != null;
            }
            catch { return false; }
        }

        private static byte[] B64(string s)
        {
            // Maps base64url to standard base64 and restores padding. Example: length 43 gives
            // remainder 3, so one "=" is added; remainder 1 is left as is and FromBase64String
            // throws.
            s = s.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
            return Convert.FromBase64String(s);
        }

        public static string PcId()
        {
            // Computed once per process and reused.
            if (pcId != null) return pcId;
            string g = "";
            try
            {
                // The 64-bit view makes a 32-bit process read the same value; a missing subkey
                // throws inside the try and leads to the fallback.
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                                  .OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                    g = Convert.ToString(k.GetValue("MachineGuid"));
            }
            catch { }
            if (string.IsNullOrEmpty(g)) g = Environment.MachineName + "|" + Environment.UserName; // fallback estável
            // SHA256 do MachineGuid: não expõe o identificador de hardware do PC.
            using (SHA256 sha = SHA256.Create())
            {
                // The id is trimmed, lowercased and prefixed before hashing; the result is 64
                // lowercase hex characters, compared against the token's h field.
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("privafen|" + g.Trim().ToLowerInvariant()));
                var sb = new StringBuilder();
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return pcId = sb.ToString();
            }
        }

        // Guarda no registro do usuário a chave, o token e o último horário visto.
        private static string Ler(string nome)
        {
            // A missing subkey or value reads as an empty string.
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegPath)) return k == null ? "" : Convert.ToString(k.GetValue(nome, "")); }
            catch { return ""; }
        }
        private static void Gravar(string nome, string valor)
        {
            // Write failures are ignored, so an unsaved token only means the next start goes
            // online.
            try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath)) k.SetValue(nome, valor ?? ""); }
            catch { }
        }

        // ===== Janela =====
        private static SolidColorBrush Cor(string h)
        { SolidColorBrush b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(h)); b.Freeze(); return b; }

        /// <summary>
        /// Modal activation window; ok becomes true only through a successful activation, and Sair
        /// or any other close returns false.
        /// </summary>
        private static bool Janela(ImageSource logo, string chave, string erro, bool venceu, Action desfazer)
        {
            bool ok = false;
            Window w = new Window();
            w.Title = "PrivaFen";
            w.Width = 480;
            w.SizeToContent = SizeToContent.Height;
            w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            w.ResizeMode = ResizeMode.NoResize;
            // Borderless and transparent, so the MouseLeftButtonDown handler below is what makes
            // it movable.
            w.WindowStyle = WindowStyle.None;
            w.AllowsTransparency = true;
            w.Background = Brushes.Transparent;
            w.ShowInTaskbar = true; // aparece na barra de tarefas
            w.Topmost = false;

            Border card = new Border();
            card.Background = Fundo;
            card.BorderBrush = Linha;
            card.BorderThickness = new Thickness(1);
            card.CornerRadius = new CornerRadius(12);
            card.Padding = new Thickness(28);

            StackPanel st = new StackPanel();
            card.Child = st;
            w.Content = card;
            w.MouseLeftButtonDown += delegate { try { w.DragMove(); } catch { } };

            if (logo != null)
            {
                var im = new Image();
                im.Source = logo;
                im.Height = 40;
                im.HorizontalAlignment = HorizontalAlignment.Left;
                im.Margin = new Thickness(0, 0, 0, 18);
                st.Children.Add(im);
            }

            st.Children.Add(Tb(venceu ? "Seu plano venceu" : "Ative o seu PrivaFen", 22, Texto, true, new Thickness()));
            st.Children.Add(Tb(venceu ? "Renove no site e cole aqui a chave nova."
                                       : "Cole a chave que você recebeu depois da compra.", 13, Cinza, false,
                                       new Thickness(0, 6, 0, 16)));

            var box = new TextBox();
            box.Text = chave ?? "";
            box.FontFamily = new FontFamily("Consolas");
            box.FontSize = 16;
            box.Padding = new Thickness(10, 8, 10, 8);
            box.Background = Painel; box.Foreground = Texto; box.BorderBrush = Linha; box.CaretBrush = Texto;
            // Display casing only; ativar uppercases the text again before sending.
            box.CharacterCasing = CharacterCasing.Upper;
            box.MaxLength = 40;
            box.SetValue(System.Windows.Automation.AutomationProperties.NameProperty, "Chave");
            st.Children.Add(box);

            var err = Tb(erro ?? "", 12.5, Erro, false, new Thickness(0, 10, 0, 0));
            // Hidden when empty so no blank gap appears under the box.
            err.Visibility = string.IsNullOrEmpty(erro) ? Visibility.Collapsed : Visibility.Visible;
            st.Children.Add(err);

            WrapPanel acoes = new WrapPanel();
            acoes.Margin = new Thickness(0, 18, 0, 0);
            var bAtivar = Btn("Ativar", true);
            var bCompra = Btn(venceu ? "Renovar no site" : "Comprar", false);
            var bSair   = Btn("Sair", false);
            acoes.Children.Add(bAtivar); acoes.Children.Add(bCompra); acoes.Children.Add(bSair);
            st.Children.Add(acoes);

            var rodape = new WrapPanel();
            rodape.Margin = new Thickness(0, 16, 0, 0);
            rodape.Children.Add(Link("Precisa de ajuda? Discord", delegate { Abrir(Discord); }));
            // The undo link appears only when the caller passes desfazer; its outcome or exception
            // message goes to the error line.
            if (desfazer != null)
                rodape.Children.Add(Link("Desfazer as otimizações", delegate
                {
                    try { desfazer(); Mostrar(err, T("Pronto: as otimizações foram desfeitas."), Cinza); }
                    catch (Exception e) { Mostrar(err, e.Message, Erro); }
                }));
            st.Children.Add(rodape);

            // Ativação roda fora da thread da interface (não trava).
            Action ativar = delegate
            {
                string digitado = (box.Text ?? "").Trim().ToUpperInvariant();
                // Inputs under 10 characters are rejected locally without a request.
                if (digitado.Length < 10)
                { Mostrar(err, T("Cole a chave inteira, do jeito que apareceu depois da compra."), Erro); return; }
                // Disabled while the request runs so a second click or Enter can't send another.
                bAtivar.IsEnabled = box.IsEnabled = false;
                bAtivar.Content = T("Ativando…");
                Task.Run(delegate
                {
                    string e; long x; bool v;
                    Res r = Online(digitado, out e, out x, out v);
                    // Results are applied on the UI thread; on success closing the window makes
                    // ShowDialog return with ok true.
                    w.Dispatcher.BeginInvoke(new Action(delegate
                    {
                        bAtivar.IsEnabled = box.IsEnabled = true;
                        bAtivar.Content = T("Ativar");
                        if (r == Res.Ok) { ok = true; w.Close(); }
                        else Mostrar(err, r == Res.SemInternet
                            ? T("Sem conexão com o servidor de licenças. Confira a internet e tente de novo.") : e, Erro);
                    }));
                });
            };
            bAtivar.Click += delegate { ativar(); };
            // Enter in the box runs the same path as the button.
            box.KeyDown += delegate(object s, KeyEventArgs e) { if (e.Key == Key.Return) ativar(); };
            bCompra.Click += delegate { Abrir(SiteCompra); };
            bSair.Click += delegate { w.Close(); };
            // Focus and select the prefilled key after rendering so a paste replaces it.
            w.ContentRendered += delegate { box.Focus(); box.SelectAll(); };
            // The finished tree goes to Lang.TranslateTree; the literal texts given to Tb, Btn and
            // Link are not passed through T themselves. A failure leaves them as written.
            try { Lang.TranslateTree(w); } catch { }
            w.ShowDialog();
            return ok;
        }

        private static void Mostrar(TextBlock t, string s, Brush cor)
        {
            t.Text = s ?? "";
            t.Foreground = cor;
            // Empty text hides the line entirely.
            t.Visibility = string.IsNullOrEmpty(s) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// UseShellExecute makes the URL open in the system's default handler; failures are
        /// ignored.
        /// </summary>
        private static void Abrir(string url)
        { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { } }

        private static TextBlock Tb(string s, double size, Brush c, bool bold, Thickness m = default(Thickness))
        {
            var t = new TextBlock();
            t.Text = s; t.FontSize = size; t.Foreground = c;
            t.FontWeight = bold ? FontWeights.Bold : FontWeights.Normal;
            t.TextWrapping = TextWrapping.Wrap;
            t.Margin = m;
            t.FontFamily = new FontFamily("Segoe UI");
            return t;
        }

        private static Button Btn(string s, bool primary)
        {
            var b = new Button();
            b.Content = s;
            b.Cursor = Cursors.Hand;
            b.Margin = new Thickness(0, 0, 10, 0);
            b.FocusVisualStyle = null;
            // The template replaces the default button chrome; the trigger below dims it to 0.6
            // opacity when disabled.
            var f = new FrameworkElementFactory(typeof(Border));
            f.SetValue(Border.BackgroundProperty, primary ? Vermelho : Painel);
            f.SetValue(Border.BorderBrushProperty, primary ? Vermelho : Linha);
            f.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            f.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            f.SetValue(Border.PaddingProperty, new Thickness(18, 9, 18, 9));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            f.AppendChild(cp);
            var tpl = new ControlTemplate(typeof(Button));
            tpl.VisualTree = f;
            var off = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            off.Setters.Add(new Setter(UIElement.OpacityProperty, 0.6));
            tpl.Triggers.Add(off);
            b.Template = tpl;
            b.Foreground = Texto;
            b.FontWeight = FontWeights.SemiBold;
            b.FontSize = 13.5;
            b.FontFamily = new FontFamily("Segoe UI");
            return b;
        }

        /// <summary>
        /// A TextBlock acting as a link: the action runs on mouse-up and the color switches on
        /// hover.
        /// </summary>
        private static TextBlock Link(string s, Action a)
        {
            var t = new TextBlock();
            t.Text = s;
            t.Foreground = Cinza;
            t.FontSize = 12.5;
            t.Cursor = Cursors.Hand;
            t.Margin = new Thickness(0, 0, 18, 0);
            t.TextDecorations = System.Windows.TextDecorations.Underline;
            t.FontFamily = new FontFamily("Segoe UI");
            t.MouseLeftButtonUp += delegate { a(); };
            t.MouseEnter += delegate { t.Foreground = Texto; };
            t.MouseLeave += delegate { t.Foreground = Cinza; };
            return t;
        }
    }
}
