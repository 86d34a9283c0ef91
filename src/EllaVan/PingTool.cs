/*
 * Builds a network-test panel that measures latency to a fixed general list of hosts, the games
 * the user ticks, and an optional typed host. Ticked game names persist in a current-user registry
 * value and are reloaded before the chips are drawn. Measure takes the target list on the calling
 * thread, then works through it on a background task. Each host is probed by ICMP, falling back to
 * timed TCP connects, and partial and final stats are pushed into table rows found through
 * rowByTarget and hostByTarget. It then times name resolution against the system resolver and two
 * fixed servers before writing the DNS list and an overall verdict. The running flag blocks a
 * second run and chip toggling until that last step clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;
using Microsoft.Win32;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
namespace EllaVan {
  internal class PingTool : Tool {
    public override string Id {get{return "ping";}}
    public override string Title {get{return "Ping";}}
    /// <summary>
    /// Both helpers only forward to the ToolsApp statics of the same name.
    /// </summary>
    static Brush B(string h){return ToolsApp.B(h);}
    static string L(string s){return ToolsApp.L(s);}
    // alvos inteligentes: gerais + polo mais provável de cada jogo escolhido
    readonly List<Target> general = new List<Target>(){
      new Target{Name="Conexão (Cloudflare)",Host="1.1.1.1"},
      new Target{Name="Conexão (Google)",Host="8.8.8.8"},
      new Target{Name="Discord",Host="discord.com"}};
    readonly List<Target> games = new List<Target>(){
      new Target{Name="Counter-Strike 2",Host="counter-strike.net"},
      new Target{Name="Valorant",Host="playvalorant.com"},
      new Target{Name="League of Legends",Host="leagueoflegends.com"},
      new Target{Name="Fortnite",Host="fortnite.com"},
      new Target{Name="Roblox",Host="roblox.com"},
      new Target{Name="Minecraft",Host="minecraft.net"},
      new Target{Name="GTA V / FiveM",Host="cfx.re"},
      new Target{Name="Free Fire",Host="garena.com"},
      new Target{Name="Warzone / CoD",Host="callofduty.com"},
      new Target{Name="Apex / EA",Host="ea.com"},
      new Target{Name="Marvel Rivals",Host="marvelrivals.com"},
      new Target{Name="Dota 2",Host="dota2.com"},
      new Target{Name="Rainbow Six / Ubisoft",Host="ubisoft.com"},
      new Target{Name="Overwatch / Blizzard",Host="blizzard.com"},
      new Target{Name="Steam",Host="steamcommunity.com"}};
    /// <summary>
    /// Holds game names, not Target objects, so it can be saved to and restored from the registry
    /// as text.
    /// </summary>
    readonly HashSet<string> picked=new HashSet<string>();
    /// <summary>
    /// Both maps are cleared and refilled by RebuildRows and keyed by the exact Target objects
    /// CurrentTargets returned. A later lookup needs the same object that was used when the row was
    /// built.
    /// </summary>
    readonly Dictionary<Target,Border> rowByTarget=new Dictionary<Target,Border>();
    readonly Dictionary<Target,TextBlock> hostByTarget=new Dictionary<Target,TextBlock>();
    StackPanel rowsPanel, dnsPanel;
    WrapPanel chipsPanel;
    TextBox customBox;
    Button measureBtn;
    TextBlock verdict;
    bool running;
    /// <summary>
    /// Cached typed-host target, kept so repeated CurrentTargets calls hand back the same object
    /// while the text is unchanged.
    /// </summary>
    Target customT;
    const string RegKey=@"Software\PrivaFen";
    public PingTool(ToolsApp sh){Shell=sh;Build();}

    void Build(){
      Grid root=new Grid{Margin=new Thickness(24,16,24,16)};
      root.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(360)});
      root.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
      // coluna esquerda: configurar, medir, resultado
      DockPanel left=new DockPanel{Margin=new Thickness(0,0,20,0)};
      StackPanel top=new StackPanel();
      DockPanel.SetDock(top,Dock.Top);
      top.Children.Add(Head("TESTE DE REDE"));
      top.Children.Add(new TextBlock{Text=L("Mede o ping, a variação (jitter) e a perda de pacotes. Quanto menor e mais estável, melhor para jogos online."),
        Foreground=B("#8F8F8F"),FontSize=11.5,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,6,0,12)});
      // servidor personalizado
      top.Children.Add(new TextBlock{Text=L("Seu servidor (opcional)"),Foreground=B("#888888"),FontSize=11,Margin=new Thickness(2,0,0,4)});
      Border cb=new Border{Background=B("#141414"),CornerRadius=new CornerRadius(6),BorderBrush=B("#2A2A2A"),BorderThickness=new Thickness(1),Margin=new Thickness(0,0,0,10)};
      customBox=new TextBox{
        Background=Brushes.Transparent,Foreground=Brushes.White,BorderThickness=new Thickness(0),
        CaretBrush=Brushes.White,Padding=new Thickness(10,8,10,8),FontSize=12.5,
        ToolTip=L("IP ou endereço do servidor de FiveM/Minecraft que você joga")};
      cb.Child=customBox;
      top.Children.Add(cb);
      measureBtn=new Button{Style=Shell.Res("Btn"),Content="MEDIR"};
      measureBtn.Click+=(s,e)=>Measure();
      top.Children.Add(measureBtn);
      Border card=new Border{Background=B("#151515"),CornerRadius=new CornerRadius(8),Padding=new Thickness(14,12,14,12),Margin=new Thickness(0,14,0,0)};
      StackPanel cs=new StackPanel();
      cs.Children.Add(Head("RESULTADO"));
      verdict=new TextBlock{Text=L("Clique em MEDIR para testar."),Foreground=B("#DDDDDD"),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,6,0,0),FontSize=13};
      cs.Children.Add(verdict);
      card.Child=cs;
      top.Children.Add(card);
      left.Children.Add(top);
      // DNS em baixo da coluna esquerda
      Border dns=new Border{Background=B("#121212"),CornerRadius=new CornerRadius(8),Padding=new Thickness(14,10,14,12),Margin=new Thickness(0,14,0,0)};
      DockPanel.SetDock(dns,Dock.Bottom);
      StackPanel ds=new StackPanel();
      ds.Children.Add(Head("DNS (velocidade para achar os servidores)"));
      dnsPanel=new StackPanel{Margin=new Thickness(0,8,0,0)};
      dnsPanel.Children.Add(new TextBlock{Text=L("Medido junto com o teste."),Foreground=B("#777777"),FontSize=11.5});
      ds.Children.Add(dnsPanel);
      dns.Child=ds;
      left.Children.Add(dns);
      Grid.SetColumn(left,0);
      root.Children.Add(left);
      // coluna direita: seleção + tabela
      DockPanel right=new DockPanel();
      StackPanel gam=new StackPanel{Margin=new Thickness(0,0,0,12)};
      DockPanel.SetDock(gam,Dock.Top);
      gam.Children.Add(Head("SEUS JOGOS (marque os que você joga)"));
      chipsPanel=new WrapPanel{Margin=new Thickness(0,7,0,0)};
      LoadPicked();
      foreach(Target g in games) chipsPanel.Children.Add(Chip(g));
      gam.Children.Add(chipsPanel);
      gam.Children.Add(new TextBlock{Text=L("Mede o caminho até a rede de cada empresa. Dentro da partida o ping pode variar um pouco. Para medir um servidor exato, use \"Seu servidor\"."),Foreground=B("#6F6F6F"),FontSize=10.5,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(2,4,0,0)});
      right.Children.Add(gam);
      // cabeçalho da tabela
      Grid th=new Grid{Margin=new Thickness(13,0,12,6)};
      // These widths repeat the ones in Row, so the header labels line up over the numeric cells
      // of every row.
      foreach(double cw in new double[]{-1,70,70,70,70,70}) th.ColumnDefinitions.Add(new ColumnDefinition{Width=cw<0?new GridLength(1,GridUnitType.Star):new GridLength(cw)});
      string[] cols={"DESTINO","MÍN","MÉD","MÁX","JITTER","PERDA"};
      for(int i=0;i<cols.Length;i++){
        TextBlock t=Head(cols[i]);
        if(i>0)t.HorizontalAlignment=HorizontalAlignment.Right;
        Grid.SetColumn(t,i);
        th.Children.Add(t);
      }
      DockPanel.SetDock(th,Dock.Top);
      right.Children.Add(th);
      rowsPanel=new StackPanel();
      // Must run after LoadPicked, since the rows and the empty-selection hint depend on the
      // restored picks.
      RebuildRows();
      ScrollViewer sv=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Content=rowsPanel};
      right.Children.Add(sv);
      Grid.SetColumn(right,1);
      root.Children.Add(right);
      View=root;
    }

    static TextBlock Head(string t){return new TextBlock{Text=t,Foreground=B("#E10600"),FontWeight=FontWeights.Bold,FontSize=11};}

    /// <summary>
    /// Splits the saved value on '|' and keeps only names still present in games, so unknown or
    /// stale names are dropped. A missing key, a non-string value or any registry error leaves the
    /// selection empty.
    /// </summary>
    void LoadPicked(){
      picked.Clear();
      try{
        using(RegistryKey k=Registry.CurrentUser.OpenSubKey(RegKey)){
          string v=k==null?null:k.GetValue("PingGames") as string;
          if(v!=null)foreach(string n in v.Split('|'))if(games.Any(g=>g.Name==n))picked.Add(n);
        }
      }catch{}
    }
    /// <summary>
    /// Writes the picks in HashSet enumeration order. Order carries no meaning because loading only
    /// tests membership. Failures are swallowed, so a pick may simply not survive a restart.
    /// </summary>
    void SavePicked(){
      try{using(RegistryKey k=Registry.CurrentUser.CreateSubKey(RegKey))k.SetValue("PingGames",string.Join("|",picked));}catch{}
    }
    Border Chip(Target gm){
      TextBlock tb=new TextBlock{Text=L(gm.Name),FontSize=11.5, Tag="notranslate"};
      Border chip=new Border{CornerRadius=new CornerRadius(12),BorderThickness=new Thickness(1),
        Padding=new Thickness(11,4,11,4),Margin=new Thickness(0,0,6,6),Cursor=Cursors.Hand,Child=tb};
      // Repaints from picked rather than from a local flag, so the chip always mirrors the shared
      // set.
      Action paint=()=>{
        bool on=picked.Contains(gm.Name);
        chip.Background=B(on?"#E10600":"#151515");
        chip.BorderBrush=B(on?"#FF2A1F":"#2A2A2A");
        tb.Foreground=B(on?"#FFFFFF":"#AAAAAA");
      };
      paint();
      chip.MouseLeftButtonUp+=(s,e)=>{
        // Toggling is ignored during a measurement, because RebuildRows would clear the rows the
        // background task is still updating.
        if(running)return;
        // Remove returns false when the name was absent, so this single line toggles in both
        // directions.
        if(!picked.Remove(gm.Name))picked.Add(gm.Name);
        paint();SavePicked();RebuildRows();
      };
      return chip;
    }
    /// <summary>
    /// Order is general hosts, then ticked games in games order, then the typed host, and rows are
    /// shown in that same order. Blank or whitespace-only text adds no custom row.
    /// </summary>
    List<Target> CurrentTargets(){
      List<Target> list=new List<Target>(general);
      list.AddRange(games.Where(g=>picked.Contains(g.Name)));
      string c=customBox==null?"":customBox.Text.Trim();
      if(c.Length>0){
        // A new object is made only when the trimmed text changes. Measure calls RebuildRows and
        // then this method, and both calls must yield the same custom instance for the row lookups
        // to succeed.
        if(customT==null||customT.Host!=c)customT=new Target{Name="Seu servidor",Host=c,Custom=true};
        list.Add(customT);
      }
      return list;
    }
    void RebuildRows(){
      rowsPanel.Children.Clear();rowByTarget.Clear();hostByTarget.Clear();
      foreach(Target t in CurrentTargets())rowsPanel.Children.Add(Row(t));
      // The hint appears only when no game is ticked; the general and custom rows are still listed
      // above it.
      if(picked.Count==0)rowsPanel.Children.Add(new TextBlock{Text=L("Marque acima os jogos que você joga para medir a conexão até eles."),Foreground=B("#777777"),FontSize=11.5,Margin=new Thickness(4,6,0,0),TextWrapping=TextWrapping.Wrap});
    }
    Border Row(Target t){
      Border b=new Border{Background=B("#141414"),CornerRadius=new CornerRadius(6),Padding=new Thickness(13,9,12,9),Margin=new Thickness(0,0,0,5)};
      Grid g=new Grid();
      foreach(double cw in new double[]{-1,70,70,70,70,70}) g.ColumnDefinitions.Add(new ColumnDefinition{Width=cw<0?new GridLength(1,GridUnitType.Star):new GridLength(cw)});
      StackPanel name=new StackPanel{Orientation=Orientation.Horizontal};
      Ellipse dot=new Ellipse{Width=9,Height=9,Fill=B("#555555"),Margin=new Thickness(0,0,10,0),VerticalAlignment=VerticalAlignment.Center};
      name.Children.Add(dot);
      StackPanel ns=new StackPanel();
      ns.Children.Add(new TextBlock{Text=L(t.Name),Foreground=B("#F2F2F2"), Tag="notranslate"});
      TextBlock host=new TextBlock{Text=t.Host,Foreground=B("#666666"),FontSize=10.5, Tag="notranslate"};
      ns.Children.Add(host);
      hostByTarget[t]=host;
      name.Children.Add(ns);
      g.Children.Add(name);
      for(int i=1;i<=5;i++){
        // Cells are told apart by the Tag string "cell1".."cell5", which SetCell searches for,
        // with the column order MIN, AVG, MAX, JITTER, LOSS.
        TextBlock c=new TextBlock{Text="—",Foreground=B("#BBBBBB"),HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Center,Tag="cell"+i};
        Grid.SetColumn(c,i);
        g.Children.Add(c);
      }
      b.Child=g;
      // The status dot is parked in the row border's Tag so ShowRow can recolor it without another
      // map.
      b.Tag=dot;
      rowByTarget[t]=b;
      return b;
    }
    void SetCell(Target t,int i,string text,string color="#BBBBBB"){
      Grid g=(Grid)rowByTarget[t].Child;
      // A linear search over the row's grid children. If no cell carries that tag, the call
      // silently does nothing.
      TextBlock c=g.Children.OfType<TextBlock>().FirstOrDefault(x=>(string)x.Tag=="cell"+i);
      if(c!=null){c.Text=text;c.Foreground=B(color);}
    }
    void Measure(){
      if(running)return;
      running=true;
      measureBtn.IsEnabled=false;measureBtn.Content=L("MEDINDO...");
      Shell.SetStatus("Medindo a rede...");
      verdict.Text=L("Medindo, aguarde...");
      // Rows are rebuilt before the list is taken, so every target measured has a fresh row with
      // placeholder cells.
      RebuildRows();
      // The list is read here, before Task.Run, because CurrentTargets reads customBox.Text, and a
      // WPF control may only be read on the thread that owns it.
      List<Target> list=CurrentTargets();
      Task.Run(()=>{
        Dictionary<Target,PingStats> results=new Dictionary<Target,PingStats>();
        foreach(Target t in list){
          // Targets are measured one after another, not in parallel. Progress snapshots go out
          // with done=false, then the final stats with done=true.
          PingStats st=PingHost(t.Host,12,ps=>Shell.Ui(()=>ShowRow(t,ps,false)));
          results[t]=st;
          Shell.Ui(()=>ShowRow(t,st,true));
        }
        var dns=new[]{new{Name="Seu DNS atual",Server=(string)null},
          new{Name="Cloudflare 1.1.1.1",Server="1.1.1.1"},
          new{Name="Google 8.8.8.8",Server="8.8.8.8"}}
          .Select(d=>new{d.Name,d.Server,Ms=DnsMs(d.Server,"store.steampowered.com")}).ToList();
        Shell.Ui(()=>{
          ShowDns(dns.Select(d=>Tuple.Create(d.Name,d.Server,d.Ms)).ToList());
          ShowVerdict(results);
          // running is reset and the button re-enabled only in this final UI step, after all
          // targets and DNS timings have finished.
          running=false;
          measureBtn.IsEnabled=true;measureBtn.Content=L("MEDIR DE NOVO");
          Shell.SetStatus("Pronto.");
        });
      });
    }
    // destinos que não respondem ao ping são refeitos por TCP (usa o mesmo caminho do jogo)
    void ShowRow(Target t,PingStats st,bool done){
      Ellipse dot=(Ellipse)rowByTarget[t].Tag;
      TextBlock host=hostByTarget[t];
      // The host line is rewritten on every update, so a target that moves to the TCP fallback
      // gets its note appended mid-run.
      host.Text=st.Tcp?t.Host+"  ·  "+L("bloqueia ping, medido por TCP"):t.Host;
      if(!st.Ok){
        // While the run is in progress a failing target shows "..." in the AVG cell. On the final
        // call it shows a failure text with 100% loss and a red dot.
        SetCell(t,1,"—");SetCell(t,2,done?L("falhou"):"...","#FF6B5E");SetCell(t,3,"—");
        SetCell(t,4,"—");SetCell(t,5,done?"100%":"—","#FF6B5E");
        dot.Fill=B(done?"#E10600":"#555555");
        return;
      }
      string color=Color(st.Avg,st.Loss,st.Jitter);
      SetCell(t,1,st.Min.ToString("0"),"#999999");
      SetCell(t,2,st.Avg.ToString("0")+" ms",color);
      SetCell(t,3,st.Max.ToString("0"),"#999999");
      SetCell(t,4,st.Jitter.ToString("0")+" ms",st.Jitter>15?"#FFB020":"#999999");
      SetCell(t,5,st.Loss.ToString("0")+"%",st.Loss>1?"#FF6B5E":"#999999");
      dot.Fill=B(color);
    }
    static string Color(double avg,double loss,double jitter){
      // The checks run in order of severity, so the first match wins. For example, avg 60, loss 0,
      // jitter 10 skips the first two checks and returns light grey. Avg 30 with loss 0.5 returns
      // amber, because any loss above zero matches the second check.
      if(loss>2||avg>=150)return "#E10600";
      if(avg>=80||jitter>20||loss>0)return "#FFB020";
      if(avg>=40)return "#E6E6E6";
      return "#00D26A";
    }
    void ShowDns(List<Tuple<string,string,double>> dns){
      dnsPanel.Children.Clear();
      // The best time is the smallest positive time. A failed lookup (-1) is excluded, and if
      // every lookup failed DefaultIfEmpty yields 0.
      double best=dns.Where(d=>d.Item3>0).Select(d=>d.Item3).DefaultIfEmpty(0).Min();
      foreach(Tuple<string,string,double> dm in dns){
        DockPanel row=new DockPanel{Margin=new Thickness(0,0,0,5)};
        string ms=dm.Item3>0?dm.Item3.ToString("0")+" ms":L("sem resposta");
        // Any time within 1 ms of the best counts as a winner. With times 18, 18.7 and 40, both 18
        // and 18.7 are shown bold and green.
        bool winner=dm.Item3>0&&dm.Item3<=best+1;
        TextBlock mt=new TextBlock{Text=ms,Foreground=B(dm.Item3<=0?"#FF6B5E":winner?"#00D26A":"#BBBBBB"),FontWeight=winner?FontWeights.Bold:FontWeights.Normal, Tag="notranslate"};
        DockPanel.SetDock(mt,Dock.Right);
        row.Children.Add(mt);
        row.Children.Add(new TextBlock{Text=L(dm.Item1),Foreground=B("#DDDDDD"), Tag="notranslate"});
        dnsPanel.Children.Add(row);
      }
      Tuple<string,string,double> fastest=dns.Where(d=>d.Item3>0).OrderBy(d=>d.Item3).FirstOrDefault();
      Tuple<string,string,double>cur=dns.FirstOrDefault(d=>d.Item2==null);
      // The tip is shown only when the fastest server is one of the named ones, the current
      // resolver answered, and the fastest beats it by more than 5 ms. With the current resolver
      // at 30 ms and the best at 24 ms, the tip appears. At 26 ms it does not.
      if(fastest!=null&&cur!=null&&cur.Item3>0&&fastest.Item2!=null&&fastest.Item3<cur.Item3-5)
        dnsPanel.Children.Add(new TextBlock{Text=L("Dica: o")+" "+fastest.Item1+" "+L("respondeu mais rápido. Trocar seu DNS para ele pode acelerar o carregamento."),Foreground=B("#FFB020"),FontSize=11.5,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,0), Tag="notranslate"});
    }
    void ShowVerdict(Dictionary<Target,PingStats> r){
      // Only responding targets count, so one dead host does not drag the averages toward failure.
      List<PingStats> ok=r.Values.Where(x=>x.Ok).ToList();
      if(ok.Count==0){verdict.Text=L("Nenhum destino respondeu. Verifique sua internet.");verdict.Foreground=B("#FF6B5E");return;}
      // The verdict checks run in order: loss above 2%, then jitter above 20 ms, then average of
      // 100 ms or more. Only one message is shown even when several conditions hold.
      double loss=ok.Average(x=>x.Loss), jit=ok.Average(x=>x.Jitter), avg=ok.Average(x=>x.Avg);
      string msg,col;
      if(loss>2){msg=L("Sua conexão está perdendo pacotes. Isso causa teleporte e travadas em jogos online. Teste cabo em vez de Wi-Fi e fale com sua operadora.");col="#FF6B5E";}
      else if(jit>20){msg=L("Seu ping varia muito (jitter alto). O jogo fica instável mesmo com ping baixo. Prefira cabo e evite baixar coisas enquanto joga.");col="#FFB020";}
      else if(avg>=100){msg=L("Seu ping está alto. Escolha servidores do Brasil quando puder e teste cabo em vez de Wi-Fi.");col="#FFB020";}
      else {msg=L("Sua conexão está boa para jogos online: ping baixo, estável e sem perda.");col="#00D26A";}
      verdict.Text=msg+"  ("+L("média")+": "+avg.ToString("0")+" ms, jitter "+jit.ToString("0")+" ms, "+L("perda")+" "+loss.ToString("0.0")+"%)";
      verdict.Foreground=B(col);
    }
    static PingStats PingHost(string host,int n,Action<PingStats> progress){
      // Min starts at double.MaxValue so the first sample always replaces it.
      PingStats st=new PingStats{Min=double.MaxValue};
      List<double> times=new List<double>();
      // caminho padrão: ICMP (o mesmo do "ping" do jogo)
      using(System.Net.NetworkInformation.Ping p=new System.Net.NetworkInformation.Ping()){
        for(int i=0;i<n;i++){
          st.Sent++;
          try{
            // Each probe waits up to 1500 ms plus a 120 ms pause, so 12 silent ICMP probes take
            // roughly 19 s before any fallback starts.
            PingReply r=p.Send(host,1500);
            if(r.Status==IPStatus.Success){st.Recv++;double ms=r.RoundtripTime;times.Add(ms);st.Min=Math.Min(st.Min,ms);st.Max=Math.Max(st.Max,ms);}
          }catch{}
          if(times.Count>0){st.Avg=times.Average();st.Jitter=Jitter(times);}
          // Progress goes out after every third probe. With n=12 that is after probes 3, 6, 9 and
          // 12.
          if(progress!=null&&(i%3==2))progress(st);
          Thread.Sleep(120);
        }
      }
      // destino que bloqueia ping: refaz por TCP (estilo psping), que é o que o jogo mede de verdade
      if(times.Count==0){
        // The fallback starts from a fresh stats object, so the failed ICMP sent count does not
        // affect the TCP result. It makes at most 8 connect attempts to port 443 and reports
        // progress after each one.
        st=new PingStats{Min=double.MaxValue,Tcp=true};
        for(int i=0;i<Math.Min(n,8);i++){
          st.Sent++;
          double ms=TcpMs(host,443,1500);
          if(ms>=0){st.Recv++;times.Add(ms);st.Min=Math.Min(st.Min,ms);st.Max=Math.Max(st.Max,ms);}
          if(times.Count>0){st.Avg=times.Average();st.Jitter=Jitter(times);}
          if(progress!=null)progress(st);
          Thread.Sleep(120);
        }
      }
      // If neither method got a reply, the MaxValue sentinel is replaced by 0 so it never reaches
      // the display.
      if(times.Count==0)st.Min=0;
      return st;
    }
    static double TcpMs(string host,int port,int timeout){
      try{
        using(TcpClient c=new TcpClient()){
          // Timing starts before BeginConnect, so the result covers everything that call does
          // until the connection completes. A timeout or any exception returns -1, and the using
          // block disposes the pending client.
          Stopwatch sw=Stopwatch.StartNew();
          IAsyncResult ar=c.BeginConnect(host,port,null,null);
          if(!ar.AsyncWaitHandle.WaitOne(timeout))return -1;
          c.EndConnect(ar);
          return sw.Elapsed.TotalMilliseconds;
        }
      }catch{return -1;}
    }
    static double Jitter(List<double> t){
      // Jitter is the mean absolute difference between consecutive samples. Samples 20, 30 and 25
      // give (10 + 5) / 2 = 7.5 ms. With fewer than two samples it returns 0.
      if(t.Count<2)return 0;
      double s=0;for(int i=1;i<t.Count;i++)s+=Math.Abs(t[i]-t[i-1]);
      return s/(t.Count-1);
    }
    static double DnsMs(string server,string host){
      // tempo para resolver o nome de um servidor de jogo (o que o DNS faz antes de conectar)
      try{
        Stopwatch sw=Stopwatch.StartNew();
        // The system-resolver path times only Dns.GetHostAddresses and discards the addresses.
        if(server==null){Dns.GetHostAddresses(host);return sw.Elapsed.TotalMilliseconds;}
        byte[] q=BuildDnsQuery(host);
        using(UdpClient u=new UdpClient()){
          // The time counts from the first byte of any reply to the query; the reply itself is not
          // parsed. A receive timeout or socket error falls through to the catch and returns -1,
          // which ShowDns treats as no answer.
          u.Client.ReceiveTimeout=1500;
          u.Connect(IPAddress.Parse(server),53);
          u.Send(q,q.Length);
          IPEndPoint ep=new IPEndPoint(IPAddress.Any,0);
          u.Receive(ref ep);
        }
        return sw.Elapsed.TotalMilliseconds;
      }catch{return -1;}
    }
    static byte[] BuildDnsQuery(string host){
      List<byte> b=new List<byte>();
      Random r=new Random();
      // The first two bytes are random on each call.
      b.Add((byte)r.Next(256));b.Add((byte)r.Next(256));
      b.AddRange(new byte[]{0x01,0x00,0x00,0x01,0x00,0x00,0x00,0x00,0x00,0x00});
      // Each dot-separated part of the name is written as a one-byte length followed by its ASCII
      // bytes. For example, "store.steampowered.com" becomes 5 "store" 12 "steampowered" 3 "com".
      foreach(string part in host.Split('.')){
        b.Add((byte)part.Length);b.AddRange(Encoding.ASCII.GetBytes(part));
      }
      // A zero byte ends the name, followed by the four fixed trailing bytes.
      b.Add(0);
      b.AddRange(new byte[]{0x00,0x01,0x00,0x01});
      return b.ToArray();
    }
  }
}
