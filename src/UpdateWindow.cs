/*
 * Window that runs UpdateEngine on a worker task when first shown, mirrors its progress into
 * labels and a panel-based bar, then offers to launch the game or check again. The busy and ready
 * flags steer the single action button: while busy it is disabled and closing is cancelled, and
 * afterwards a click launches when ready or restarts the check otherwise. Progress callbacks
 * arrive off the UI thread and are marshalled with BeginInvoke, throttled to one per 100 ms except
 * at 100%. Launching hides the window and closes it once the game exits.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalreRo {
  internal sealed class UpdateWindow : Form {
    private readonly string root;
    private readonly Channel channel;
    private readonly Label status = new Label();
    private readonly Label version = new Label();
    private readonly Label percentage = new Label();
    private readonly Stopwatch reportClock = Stopwatch.StartNew();
    /// <summary>
    /// Starts at -100 so a report at elapsed time 0 already passes the 100 ms throttle.
    /// </summary>
    private long lastReport = -100;
    private readonly Panel progressTrack = new Panel();
    private readonly Panel progressFill = new Panel();
    private readonly Button action = new Button();
    private bool ready;
    /// <summary>
    /// True from BeginCheck until the worker posts its result; blocks re-entry and window closing.
    /// </summary>
    private bool busy;
    internal UpdateWindow(string root, Channel channel) {
      this.root=root;
      this.channel=channel;
      Text=string.IsNullOrEmpty(channel.title) ? "LORMEFEN · Shinobi World Adventure" : channel.title;
      Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
      ClientSize=new Size(997,678);
      MinimumSize=new Size(760,540);
      StartPosition=FormStartPosition.CenterScreen;
      BackColor=Color.FromArgb(20,23,26);
      string background=Path.Combine(root,"updates","eclipse.png");
      if(File.Exists(background)) BackgroundImage=Image.FromFile(background);
      BackgroundImageLayout=ImageLayout.Stretch;
      Panel panel=new Panel {Width=660,Height=320,BackColor=Color.FromArgb(210,31,29,27)};
      Controls.Add(panel);
      // Centres the panel, e.g. (997-660)/2 = 168 from the left.
      panel.Left=(ClientSize.Width-panel.Width)/2;
      panel.Top=(ClientSize.Height-panel.Height)/2;
      // Re-centres on every resize, since the panel has no anchoring.
      Resize+=delegate { panel.Left=(ClientSize.Width-panel.Width)/2; panel.Top=(ClientSize.Height-panel.Height)/2; };
      Label title=new Label {Text=Text,ForeColor=Color.FromArgb(233,200,145),Font=new Font("Segoe UI",21,FontStyle.Bold),Left=30,Top=22,Width=600,Height=48,TextAlign=ContentAlignment.MiddleCenter};
      panel.Controls.Add(title);
      Label subtitle=new Label {Text="Seu caminho ninja começa aqui",ForeColor=Color.FromArgb(188,173,151),Font=new Font("Segoe UI",10),Left=30,Top=72,Width=600,Height=20,TextAlign=ContentAlignment.MiddleCenter};
      panel.Controls.Add(subtitle);
      status.Text="Preparando verificação";
      status.ForeColor=Color.FromArgb(244,232,214);
      status.Font=new Font("Segoe UI",11);
      status.SetBounds(30,98,600,54);
      status.AutoEllipsis=true;
      status.TextAlign=ContentAlignment.MiddleCenter;
      panel.Controls.Add(status);
      percentage.Text="0%";
      percentage.ForeColor=Color.FromArgb(233,200,145);
      percentage.Font=new Font("Segoe UI",20,FontStyle.Bold);
      percentage.SetBounds(30,155,600,36);
      percentage.TextAlign=ContentAlignment.MiddleCenter;
      panel.Controls.Add(percentage);
      progressTrack.SetBounds(48,202,564,18);
      progressTrack.BackColor=Color.FromArgb(39,35,32);
      progressTrack.BorderStyle=BorderStyle.FixedSingle;
      // Width starts at 0 and is set from the percentage; 16 fits inside the 18-high bordered
      // track.
      progressFill.SetBounds(0,0,0,16);
      progressFill.BackColor=Color.FromArgb(184,125,67);
      progressTrack.Controls.Add(progressFill);
      panel.Controls.Add(progressTrack);
      version.ForeColor=Color.FromArgb(188,173,151);
      version.SetBounds(30,226,600,24);
      version.TextAlign=ContentAlignment.MiddleCenter;
      panel.Controls.Add(version);
      action.Text="Verificando...";
      action.Enabled=false;
      action.BackColor=Color.FromArgb(151,100,51);
      action.ForeColor=Color.White;
      action.FlatStyle=FlatStyle.Flat;
      action.SetBounds(244,265,172,38);
      action.Click+=delegate { if(ready) Launch(); else BeginCheck(); };
      panel.Controls.Add(action);
      // Prevents closing mid-update; once busy is cleared, Launch's Close call goes through.
      FormClosing+=delegate(object sender, FormClosingEventArgs args) { if(busy) args.Cancel=true; };
      Button site=new Button {Text="Site oficial",Left=30,Top=265,Width=145,Height=38,FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(53,46,34),ForeColor=Color.FromArgb(233,200,145)};
      site.Click+=delegate { Process.Start("https://game-site.example/"); };
      panel.Controls.Add(site);
      Shown+=delegate { BeginCheck(); };
    }
    private void Report(string message, int percent) {
      long now=reportClock.ElapsedMilliseconds;
      // Reports closer than 100 ms apart are dropped, e.g. one 60 ms after the last; 100% always
      // passes so the final state is shown.
      if(IsDisposed || (percent!=100 && now-lastReport<100)) return;
      lastReport=now;
      BeginInvoke(new Action(delegate {
        status.Text=message;
        int clamped=Math.Max(0,Math.Min(100,percent));
        // Multiplies before dividing so small percentages keep their width, e.g. a 560-pixel track
        // at 37% gives 207.
        progressFill.Width=progressTrack.ClientSize.Width*clamped/100;
        percentage.Text=clamped+"%";
        percentage.AccessibleName="Progresso total "+clamped+"%";
      }));
    }
    private void BeginCheck() {
      if(busy) return;
      busy=true;
      ready=false;
      percentage.Text="0%";
      progressFill.Width=0;
      // Reset so the first report of a new run is not throttled against the previous run.
      lastReport=-100;
      action.Enabled=false;
      action.Text="Verificando...";
      // The engine runs on a pool thread with Report as its progress callback, keeping the UI
      // responsive.
      Task.Factory.StartNew(delegate {
        try {
          UpdateEngine engine=new UpdateEngine(root,channel,Report);
          string release=engine.Execute();
          BeginInvoke(new Action(delegate {
            busy=false;
            // A successful run can still leave the game unplayable, in which case the button
            // offers another check instead of launching.
            ready=engine.Playable;
            status.Text=ready ? "Arquivos conferidos. Pronto para jogar." : "Acesso ao jogo em breve.";
            version.Text=string.IsNullOrWhiteSpace(release) ? "" : "Versão "+release;
            progressFill.Width=progressTrack.ClientSize.Width;
            percentage.Text="100%";
            action.Text=ready ? "Jogar" : "Verificar novamente";
            action.Enabled=true;
          }));
        } catch(Exception error) {
          // The exception text is kept only as the version label's accessible description; the
          // visible labels stay generic.
          BeginInvoke(new Action(delegate {
            busy=false;
            ready=false;
            status.Text="Atualização indisponível no momento";
            version.Text="Seus arquivos foram preservados. Tente novamente em instantes.";
            version.AccessibleDescription=error.Message;
            action.Text="Tentar novamente";
            action.Enabled=true;
          }));
        }
      });
    }
    private void Launch() {
      try {
        // A fresh engine with a no-op callback is built only to resolve the client path.
        string client=new UpdateEngine(root,channel,delegate(string message,int percent) {}).ClientPath();
        if(!File.Exists(client)) throw new FileNotFoundException("Executável não encontrado.");
        Process game=Process.Start(new ProcessStartInfo { FileName=client, WorkingDirectory=root, UseShellExecute=false, CreateNoWindow=true });
        // The window is hidden rather than closed while the game runs; a background task waits for
        // exit, then closes it on the UI thread.
        Hide();
        Task.Factory.StartNew(delegate {
          game.WaitForExit();
          BeginInvoke(new Action(delegate { Close(); }));
        });
      } catch(Exception error) {
        // Launch errors leave the window open and show the message in the status label.
        status.Text=error.Message;
      }
    }
  }
}
