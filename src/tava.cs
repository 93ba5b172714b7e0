/*
 * Runs the tray side of a print agent: the icon, its tooltip and balloons, and a context menu
 * rebuilt on each opening all mirror the agent's current state, and the menu opens the status and
 * binding windows. The agent's change event and a background thread that waits on two external
 * signals both reach the forms thread through BeginInvoke on a hidden control. Shutdown goes
 * through Iesi, which sets the ies flag so later UI actions do nothing. It then waits off the
 * forms thread for the agent to stop before ending the message loop. Waking from sleep nudges the
 * agent, and a trial build shuts itself down once its trial expires.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VanzariPrint {

enum Hotarare { Asteapta, Iesit, NuIese }

/// <summary>
/// Icoana din tava + firul care stă cu aplicaţia (agent.cs) + semnalele de actualizare/dezinstalare.
/// </summary>
sealed class Tava : ApplicationContext {
  readonly Optiuni opt;
  readonly Agent agent;
  readonly NotifyIcon ni;
  readonly ContextMenuStrip meniu;
  readonly Control ui;                    // ca să putem intra pe firul formularelor
  readonly EventWaitHandle evArata, evOpreste;
  readonly Icon icBun, icOffline, icRau;
  FereastraStare fStare;
  FereastraLegare fLegare;
  /// <summary>
  /// The two spus flags stop the same balloon from reappearing on every update and are reset once
  /// their condition clears; ies is set once, on shutdown, and checked by every UI entry point.
  /// </summary>
  bool spusDezlegat, spusNelegat, ies;
  /// <summary>
  /// Number of the last job already reported; a different number in the agent state means a new job
  /// has finished.
  /// </summary>
  int ultimaNr;

  public Tava(Optiuni opt, Agent agent, bool arataStare, bool arataLegare,
              EventWaitHandle arata, EventWaitHandle opreste) {
    this.opt = opt;
    this.agent = agent;
    evArata = arata;
    evOpreste = opreste;

    // un Control ne dă ocazia să ajungem pe firul formularelor (BeginInvoke) din orice parte
    ui = new Control();
    ui.CreateControl();
    IntPtr h = ui.Handle;            // creează handle-ul taman aici, pe firul formularelor

    icBun = Ferestre.IconMic();
    // Both variants are the base icon with a coloured dot: amber for no connection, red for
    // unbound or rejected.
    icOffline = Ferestre.CuPunct(icBun, Color.FromArgb(245, 158, 11));
    icRau = Ferestre.CuPunct(icBun, Color.FromArgb(220, 38, 38));

    meniu = new ContextMenuStrip();
    // The menu is rebuilt from scratch on every opening, so it always shows the current state and
    // printer list.
    meniu.Opening += delegate(object s1, System.ComponentModel.CancelEventArgs e1) { Construieste(); e1.Cancel = false; };
    ni = new NotifyIcon();
    ni.Icon = icBun;
    ni.Text = "VANZARI print";
    ni.ContextMenuStrip = meniu;
    ni.MouseClick += delegate(object s2, MouseEventArgs e2) {
      if (e2.Button == MouseButtons.Left) ArataPrincipal();
    };
    ni.BalloonTipClicked += delegate { ArataPrincipal(); };
    ni.Visible = true;

    // Schimbat may fire on the agent's thread, so the update is posted to the forms thread; once
    // the control's handle is gone BeginInvoke throws InvalidOperationException, which is ignored.
    agent.Schimbat += delegate { try { if (!ies) ui.BeginInvoke((MethodInvoker)Actualizeaza); } catch (InvalidOperationException) { } };
    SystemEvents.PowerModeChanged += Putere;

    // A background thread, so a thread still blocked in WaitAny does not keep the process alive
    // after the message loop ends.
    Thread ss = new Thread(Semnale);
    ss.IsBackground = true;
    ss.Name = "semnale";
    ss.Start();

    // Seeded from the current state so a job that finished before the tray started does not raise
    // a balloon.
    ultimaNr = agent.Stare.UltimaNr;

    // Polls every 2000 ms; on expiry the timer stops itself and shuts down with trial cleanup
    // requested.
    if (opt.Proba && opt.Expira != null) {
      System.Windows.Forms.Timer ceas = new System.Windows.Forms.Timer();
      ceas.Interval = 2000;
      ceas.Tick += delegate {
        if (!opt.Expirat) return;
        ceas.Stop();
        Iesi("proba a expirat (" + opt.ExpiraText + ")", true);
      };
      ceas.Start();
    }

    // afişarea şi legarea vin în firul formularelor, de îndată ce bucla windows ruleaza
    Actualizeaza();
    // The binding window takes precedence over the status window when both are requested.
    if (arataLegare) ui.BeginInvoke((MethodInvoker)ArataLegare);
    else if (arataStare) ui.BeginInvoke((MethodInvoker)ArataStare);
  }

  /// <summary>
  /// Only resume from sleep matters here; the agent is woken so it reconnects without waiting out
  /// its own delay.
  /// </summary>
  void Putere(object s, PowerModeChangedEventArgs e) {
    if (e.Mode == PowerModes.Resume) {
      Jurnal.Scrie("calculatorul s-a trezit din somn");
      agent.Trezeste();
    }
  }

  // — semnalele Arata şi Opreste, trimise de instalare sau de o a doua pornire —
  void Semnale() {
    // Index 0 means "show", index 1 means "stop"; the loop ends after a stop, or when the forms
    // thread can no longer accept posts.
    WaitHandle[] h = new WaitHandle[] { evArata, evOpreste };
    while (true) {
      int i = WaitHandle.WaitAny(h);
      try {
        if (i == 0) ui.BeginInvoke((MethodInvoker)ArataPrincipal);
        else { ui.BeginInvoke((MethodInvoker)delegate { Iesi("mi s-a cerut (actualizare sau dezinstalare)"); }); break; }
      } catch (InvalidOperationException) { break; }
    }
  }

  /// <summary>Bucla se opreşte la capătul curent; la 2 minute: ieşire oricum.</summary>
  void Iesi(string motiv) { Iesi(motiv, false); }
  /// <summary>
  /// Returns at once on repeat calls. The icon and windows disappear immediately, but the wait of
  /// up to 120000 ms for the agent runs on a separate thread so the forms thread stays responsive;
  /// trial cleanup runs after that wait, and only then is ExitThread posted back.
  /// </summary>
  void Iesi(string motiv, bool strangeProba) {
    if (ies) return;
    ies = true;
    Jurnal.Scrie("mă opresc: " + motiv);
    ni.Visible = false;
    if (fStare != null) fStare.Hide();
    if (fLegare != null) fLegare.Hide();
    Thread t = new Thread(delegate() {
      if (!agent.Opreste(120000)) Jurnal.Scrie("bucla n-a terminat în 2 minute — ies oricum");
      if (strangeProba) Instalare.CurataProba(opt);
      try { ui.BeginInvoke((MethodInvoker)ExitThread); } catch (InvalidOperationException) { }
    });
    t.IsBackground = true;
    t.Start();
  }

  /// <summary>
  /// SystemEvents is static, so the handler must be removed or it would keep this object reachable.
  /// </summary>
  protected override void ExitThreadCore() {
    SystemEvents.PowerModeChanged -= Putere;
    ni.Visible = false;
    ni.Dispose();
    base.ExitThreadCore();
  }

  // — starea: textul din meniu, din balon şi din fereastră —
  public static string DescriereStare(StareAgent s, Config c, bool lung) {
    if (!c.Legat) return "Nelegat: nu primește nimic de tipărit";
    if (s.Dezlegat) return "DEZLEGAT: aplicația nu mai recunoaște calculatorul";
    if (!s.Contactat) return "Pornește…";
    if (s.Online) return lung ? "Pornit și legat — vorbește cu aplicația (ultima dată la " + s.UltimaLegatura.ToString("HH:mm:ss") + ")" : "Pornit — vorbește cu aplicația";
    // DateTime.MinValue means no offline start time is known, so the "since" part is left out.
    string din = s.OfflineDin != DateTime.MinValue ? " din " + s.OfflineDin.ToString("HH:mm") : "";
    return lung ? ("Fără legătură cu aplicația" + din + " (" + s.EroareRetea + ") — reîncearcă singur; foile așteaptă 30 de minute")
                : ("Fără legătură cu aplicația" + din + " — reîncearcă singur");
  }

  /// <summary>
  /// Cuts to exactly n characters including the ellipsis: with n = 63, a 70-character text becomes
  /// its first 62 characters plus "…".
  /// </summary>
  static string Scurt(string s, int n) { return s.Length <= n ? s : s.Substring(0, n - 1) + "…"; }

  // — firul formularelor —
  void Actualizeaza() {
    if (ies) return;
    StareAgent s = agent.Stare;
    Config c = agent.Cfg;
    // Red for unbound or rejected, the normal icon while starting or online, amber only when
    // contacted but offline.
    ni.Icon = !c.Legat || s.Dezlegat ? icRau : (!s.Contactat || s.Online ? icBun : icOffline);
    string scurt = !c.Legat ? "nelegat" : (s.Dezlegat ? "DEZLEGAT" : (!s.Contactat ? "pornește" : (s.Online ? "merge" : "fără legătură")));
    // 63 characters is the length NotifyIcon.Text accepts on .NET Framework; longer text throws.
    ni.Text = Scurt("VANZARI print" + (c.Legat ? " — " + c.Nume : "") + ": " + scurt, 63);

    if (fStare != null && !fStare.IsDisposed) fStare.Actualizeaza(s, c, Tiparire.Implicita());

    // Warned once per loss of binding; the status window is opened as well, except in a trial
    // build.
    if (c.Legat && s.Dezlegat && !spusDezlegat) {
      spusDezlegat = true;
      Balon("Calculatorul nu mai e legat", "Aplicația nu-l mai recunoaște. Deschide fereastra ca să-l legi din nou.", ToolTipIcon.Warning);
      if (!opt.Proba) ArataStare();
    }
    if (!s.Dezlegat) spusDezlegat = false;

    if (!c.Legat && !spusNelegat) {
      spusNelegat = true;
      Balon("VANZARI print nu e legat", "Clic aici ca să-l legi de aplicație (cod din Configurare → Calculatoare de print).", ToolTipIcon.Info);
    }
    if (c.Legat) spusNelegat = false;

    // Every new job updates the counter, but only a failed one produces a balloon.
    if (s.UltimaNr != ultimaNr) {
      ultimaNr = s.UltimaNr;
      if (!s.UltimaOk) Balon("N-a ieșit: " + s.UltimaTitlu, s.UltimaText, ToolTipIcon.Error);
    }
  }

  void Balon(string titlu, string text, ToolTipIcon ic) {
    if (opt.Proba) return;
    // ShowBalloonTip rejects empty text, hence the single space; any failure to show a balloon is
    // ignored.
    try { ni.ShowBalloonTip(8000, Scurt(titlu, 60), Scurt(text == "" ? " " : text, 250), ic); } catch { }
  }

  // — meniul —
  void Construieste() {
    meniu.Items.Clear();
    StareAgent s = agent.Stare;
    Config c = agent.Cfg;
    // An empty result means no usable printer, which disables the test print below.
    string imp = agent.ImprimantaEfectiva(c);

    Info("VANZARI print" + (c.Legat ? " — „" + c.Nume + "”" : ""), true);
    Info(DescriereStare(s, c, false), false);
    if (c.Legat) Info("Legat la " + c.Server, false);
    Info("Imprimanta: " + (imp != "" ? imp : "(niciuna)") + (c.Imprimanta == "" ? " (implicita Windows)" : ""), false);
    if (s.UltimaTitlu != "") Info(Scurt("Ultima foaie: „" + s.UltimaTitlu + "” — " + s.UltimaText, 90), false);
    meniu.Items.Add(new ToolStripSeparator());

    ToolStripMenuItem gf = new ToolStripMenuItem(c.Legat ? "Fereastra de stare" : "Leagă calculatorul…", null,
      delegate { ArataPrincipal(); });
    gf.Font = new Font(gf.Font, FontStyle.Bold);
    meniu.Items.Add(gf);
    ToolStripMenuItem gp = new ToolStripMenuItem("Printează o probă", null, delegate { Proba(); });
    gp.Enabled = imp != "";
    meniu.Items.Add(gp);

    ToolStripMenuItem gi = new ToolStripMenuItem("Imprimanta");
    string def = Tiparire.Implicita();
    ToolStripMenuItem implicita = new ToolStripMenuItem("Imprimanta implicită a Windows" + (def != "" ? " (" + def + ")" : ""), null, delegate { AlegeImprimanta(""); });
    implicita.Checked = c.Imprimanta == "";
    gi.DropDownItems.Add(implicita);
    gi.DropDownItems.Add(new ToolStripSeparator());
    // Each item's delegate captures its own printer name; the match against the configured printer
    // ignores case.
    foreach (string p in Tiparire.Imprimante()) {
      ToolStripMenuItem it = new ToolStripMenuItem(p, null, delegate { AlegeImprimanta(p); });
      it.Checked = string.Equals(c.Imprimanta, p, StringComparison.OrdinalIgnoreCase);
      gi.DropDownItems.Add(it);
    }
    meniu.Items.Add(gi);

    meniu.Items.Add(new ToolStripMenuItem("Jurnal", null, delegate { DeschideJurnal(); }));
    meniu.Items.Add(new ToolStripSeparator());
    meniu.Items.Add(new ToolStripMenuItem(c.Legat ? "Leagă din nou…" : "Leagă…", null, delegate { ArataLegare(); }));
    ToolStripMenuItem gd = new ToolStripMenuItem("Dezleagă…", null, delegate { IntreabaDezleaga(); });
    gd.Enabled = c.Legat;
    meniu.Items.Add(gd);
  }

  /// <summary>
  /// Disabled items act as read-only labels at the top of the menu.
  /// </summary>
  void Info(string text, bool aldin) {
    ToolStripMenuItem it = new ToolStripMenuItem(text);
    it.Enabled = false;
    if (aldin) it.Font = new Font(it.Font, FontStyle.Bold);
    meniu.Items.Add(it);
  }

  // — acţiuni —
  public void ArataPrincipal() {
    if (ies) return;
    if (agent.Cfg.Legat) ArataStare(); else ArataLegare();
  }

  public void ArataStare() {
    if (ies) return;
    // The status window is reused until it has been disposed, then recreated.
    if (fStare == null || fStare.IsDisposed) fStare = new FereastraStare(this);
    fStare.Actualizeaza(agent.Stare, agent.Cfg, Tiparire.Implicita());
    fStare.Show();
    // Restored if minimized, since Show and Activate alone leave it minimized.
    if (fStare.WindowState == FormWindowState.Minimized) fStare.WindowState = FormWindowState.Normal;
    fStare.Activate();
    Captura.Programeaza(fStare, "stare");
  }

  public void ArataLegare() {
    if (ies) return;
    // Only one binding window at a time; a second request just brings the existing one forward.
    if (fLegare != null && !fLegare.IsDisposed) { fLegare.Activate(); return; }
    Config c = agent.Cfg;
    FereastraLegare f = new FereastraLegare(opt, c,
      c.Server != "" ? c.Server : "https://vanzari.magazin.example",
      "", c.Nume != "" ? c.Nume : Environment.MachineName, c.Imprimanta, false);
    fLegare = f;
    // The field is cleared only if it still points to this window. A non-null Rezultat means
    // binding succeeded: the new configuration goes to the agent and the status window follows.
    f.FormClosed += delegate {
      if (fLegare == f) fLegare = null;
      if (f.Rezultat != null) {
        agent.ConfigNoua(f.Rezultat);
        Balon("Legat ca „" + f.Rezultat.Nume + "”", "Foile trimise la calculatorul ăsta ies de acum la imprimanta lui.", ToolTipIcon.Info);
        ArataStare();
      }
    };
    f.Show();
    f.Activate();
    Captura.Programeaza(f, "legare");
  }

  public void AlegeImprimanta(string nume) { agent.AlegeImprimanta(nume); }

  /// <summary>O pagină de probă, printată direct de aici.</summary>
  public void Proba() {
    agent.ProbaLocala();
    Balon("Pagina de probă", "A plecat la imprimantă.", ToolTipIcon.Info);
  }

  public void DeschideJurnal() {
    try {
      string f = opt.FisierJurnal;
      // Writing a log line creates the file first, so Notepad does not open on a missing path.
      if (!File.Exists(f)) Jurnal.Scrie("jurnal deschis");
      // The path is quoted so spaces survive; Dispose only releases the process handle and does
      // not close Notepad.
      Process.Start(Path.Combine(Environment.SystemDirectory, "notepad.exe"), Optiuni.Q(f)).Dispose();
    } catch (Exception e) {
      Ferestre.Eroare("Jurnalul nu se poate deschide: " + e.Message);
    }
  }

  public void IntreabaDezleaga() {
    Config c = agent.Cfg;
    if (!c.Legat) return;
    DialogResult r = MessageBox.Show(
      "Sigur dezlegi calculatorul ăsta („" + c.Nume + "”) de aplicație?\n\nNu mai tipărește nimic până nu-l legi din nou, cu un cod nou de la admin (Configurare → Calculatoare de print). Iese și din lista din aplicație (fără internet acum, îl scoate adminul).",
      "VANZARI print — dezleagă", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
    if (r != DialogResult.Yes) return;
    // The status window is shown afterwards so the user sees the unbound state.
    agent.Dezleaga();
    ArataStare();
  }
}
}
