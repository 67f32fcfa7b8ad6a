/*
 * Installs the game for the current user from a zip embedded in the executable, either through a
 * small window or silently in a test mode. The window hands the work to Install on a worker thread
 * and receives status through a callback that is marshalled back to the UI thread. Install closes
 * running copies and moves the old executable aside. It then replaces the game folder and extracts
 * the payload with retries. Outside test mode it also creates shortcuts and a per-user uninstall
 * entry.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

static class Instalador {
  // O jogo fica por dentro do próprio programa (recurso "payload.zip").
  // Assim o instalador é UM arquivo só e instala sem precisar de internet.
  static readonly string Dest = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
    "Programs", "Prancheta");

  [STAThread]
  static int Main(string[] args) {
    // Modo de teste (não-GUI): instala/atualiza em <pasta sem criar atalho>.
    if (args.Length > 0 && args[0].StartsWith("/teste:")) {
      try {
        // Substring(7) strips the seven-character "/teste:" prefix, so "/teste:C:\tmp\p" installs
        // into "C:\tmp\p". Passing system as false means no shortcuts or registry entry are made,
        // and the progress callback discards everything.
        Install(args[0].Substring(7), false, false, delegate(string text, int value, int max) {});
        return 0;
      } catch (Exception e) {
        // Errors go to stderr with exit code 1, so a script can tell a failure from the 0 returned
        // on success.
        Console.Error.WriteLine(e.Message);
        return 1;
      }
    }
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    Application.Run(new Janela());
    return 0;
  }

  class Janela : Form {
    /// <summary>
    /// Set after a successful install; from then on the main button launches the game instead of
    /// installing.
    /// </summary>
    bool done;
    readonly Label status = new Label();
    readonly ProgressBar bar = new ProgressBar();
    readonly CheckBox desktop = new CheckBox();
    readonly Button main = new Button();
    readonly Button cancel = new Button();

    public Janela() {
      Text = "Instalar o Prancheta " + Versao.Numero;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      StartPosition = FormStartPosition.CenterScreen;
      ClientSize = new Size(520, 330);
      BackColor = Color.FromArgb(13, 26, 11);
      ForeColor = Color.FromArgb(238, 245, 234);
      Font = new Font("Segoe UI", 10f);
      try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

      var titulo = new Label { Text = "Prancheta " + Versao.Numero, Location = new Point(130, 30), AutoSize = true, Font = new Font("Segoe UI", 20f, FontStyle.Bold) };
      var sub = new Label { Text = "Jogo de técnico de futebol · grátis", Location = new Point(133, 74), AutoSize = true, ForeColor = Color.FromArgb(169, 190, 163) };
      var logo = new PictureBox { Location = new Point(28, 26), Size = new Size(84, 84), SizeMode = PictureBoxSizeMode.Zoom };
      var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png");
      if (stream != null) logo.Image = Image.FromStream(stream);
      var destLabel = new Label {
        Text = "O jogo será instalado em:\n" + Instalador.Dest,
        Location = new Point(28, 128), Size = new Size(464, 44),
        ForeColor = Color.FromArgb(200, 214, 194)
      };
      desktop.Text = "Criar atalho na Área de Trabalho";
      desktop.Checked = true;
      desktop.Location = new Point(30, 178);
      desktop.AutoSize = true;
      bar.Location = new Point(28, 214); bar.Size = new Size(464, 14);
      status.Location = new Point(28, 234); status.Size = new Size(464, 40);
      status.ForeColor = Color.FromArgb(169, 190, 163);
      status.Text = "Jogo independente e gratuito, sem vínculo com clubes ou ligas (veja o AVISO-LEGAL.txt na pasta do jogo).";
      main.Text = "Instalar"; main.Location = new Point(308, 282); main.Size = new Size(184, 34);
      main.BackColor = Color.FromArgb(47, 162, 74); main.ForeColor = Color.White;
      main.FlatStyle = FlatStyle.Flat; main.FlatAppearance.BorderSize = 0;
      main.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
      main.Click += OnMain;
      cancel.Text = "Cancelar"; cancel.Location = new Point(200, 282); cancel.Size = new Size(100, 34);
      cancel.FlatStyle = FlatStyle.Flat; cancel.ForeColor = Color.FromArgb(238, 245, 234);
      cancel.Click += (s, e) => Close();
      Controls.AddRange(new Control[] { logo, titulo, sub, destLabel, desktop, bar, status, main, cancel });
      AcceptButton = main;
    }

    async void OnMain(object sender, EventArgs e) {
      // Second click after success: start the installed executable, ignoring launch errors, and
      // close the window.
      if (done) {
        try { Process.Start(Path.Combine(Instalador.Dest, "Prancheta.exe")); } catch { }
        Close();
        return;
      }
      // Controls stay disabled while the worker runs, so a second install cannot start and the
      // checkbox cannot change mid-install.
      main.Enabled = false; cancel.Enabled = false; desktop.Enabled = false;
      // The checkbox is read here on the UI thread, before the worker starts, so the worker never
      // touches a control.
      bool shortcut = desktop.Checked;
      try {
        // Any exception thrown by Install on the worker resurfaces at this await and lands in the
        // catch below, back on the UI thread.
        await Task.Run(delegate { Instalador.Install(Instalador.Dest, shortcut, true, Progress); });
        done = true;
        // Fills the bar regardless of the last count the worker reported.
        bar.Value = bar.Maximum;
        status.Text = "Pronto! O Prancheta está no Menu Iniciar"
          + (shortcut ? " e na Área de Trabalho." : ".")
          + " Os jogos salvos ficam no navegador.";
        main.Text = "Abrir o Prancheta"; main.Enabled = true;
        cancel.Text = "Fechar"; cancel.Enabled = true;
      } catch (Exception ex) {
        status.Text = "Não foi possível instalar: " + ex.Message
          + " Feche o Prancheta, se estiver aberto, e tente de novo.";
        // Re-enabling everything lets the user retry, for example after closing the game.
        main.Enabled = true; cancel.Enabled = true; desktop.Enabled = true;
      }
    }

    /// <summary>
    /// Called from the worker thread; BeginInvoke queues the update onto the UI thread without
    /// waiting. Maximum is kept at least 1 and Value is clamped to it, so a report of (5, 0) shows
    /// a full bar with Maximum 1 instead of throwing.
    /// </summary>
    void Progress(string text, int value, int max) {
      BeginInvoke((Action)(() => {
        status.Text = text;
        bar.Maximum = Math.Max(1, max);
        bar.Value = Math.Min(value, bar.Maximum);
      }));
    }
  }

  static void Install(string dest, bool shortcut, bool system, Action<string, int, int> progress) {
    progress("Fechando o Prancheta, se estiver aberto…", 0, 1);
    int mine = Process.GetCurrentProcess().Id;
    // Kills every other process named Prancheta, skipping this one by id, and waits up to 3
    // seconds for each so its files are released; failures are ignored.
    foreach (var p in Process.GetProcessesByName("Prancheta")) {
      try { if (p.Id != mine) { p.Kill(); p.WaitForExit(3000); } } catch { }
    }
    string game = Path.Combine(dest, "jogo");
    Directory.CreateDirectory(dest);
    string oldExe = Path.Combine(dest, "Prancheta.exe");
    // The existing executable is moved aside to a .old name rather than overwritten in place.
    if (File.Exists(oldExe)) {
      string bak = oldExe + ".old";
      Retry(delegate { if (File.Exists(bak)) File.Delete(bak); }, 4);
      // If the backup name is still taken, a tick-stamped name keeps the move from colliding with
      // it.
      if (File.Exists(bak)) bak = oldExe + "." + DateTime.Now.Ticks + ".old";
      Retry(delegate { File.Move(oldExe, bak); }, 20);
    }
    // The whole game folder is removed first, so afterwards it holds only files from this payload.
    if (Directory.Exists(game)) Retry(delegate { Directory.Delete(game, true); }, 20);
    using (var zipStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
    using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Read)) {
      int n = 0, total = zip.Entries.Count;
      // The trailing separator stops a sibling such as "Prancheta2" from passing the prefix test.
      string root = Path.GetFullPath(dest) + Path.DirectorySeparatorChar;
      foreach (var entry in zip.Entries) {
        n++;
        // Entry names use '/'; each is converted and resolved to an absolute path, which collapses
        // '..' segments, so the prefix check can skip anything that lands outside dest.
        string target = Path.GetFullPath(Path.Combine(dest, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
        // Entries ending in '/' are directories; files get their parent folder created first and
        // are extracted with overwrite and retries.
        if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(target);
        else {
          Directory.CreateDirectory(Path.GetDirectoryName(target));
          Retry(delegate { entry.ExtractToFile(target, true); }, 20);
          // Progress is reported on every 40th entry and on the last one, when those are files;
          // with 100 file entries it fires at 40, 80 and 100.
          if (n % 40 == 0 || n == total) progress("Copiando os arquivos do jogo… " + n + " de " + total, n, total);
        }
      }
    }
    // Test mode stops after extraction.
    if (!system) return;
    progress("Criando os atalhos…", 1, 1);
    // Atalho no Menu Iniciar (Programas) — sempre
    string exe = Path.Combine(dest, "Prancheta.exe");
    // The Start Menu shortcut is always made; the desktop one follows the checkbox, and an
    // existing one is deleted when the box is unchecked.
    Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Prancheta.lnk"), exe);
    // Atalho na Área de Trabalho — opcional
    string desk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Prancheta.lnk");
    if (shortcut) Shortcut(desk, exe);
    else if (File.Exists(desk)) File.Delete(desk);
    // Programas e recursos (Configurações → Aplicativos → Prancheta)
    using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Prancheta")) {
      key.SetValue("DisplayName", "Prancheta");
      key.SetValue("DisplayVersion", Versao.Numero);
      key.SetValue("Publisher", "Estúdio Exemplo");
      key.SetValue("DisplayIcon", exe);
      key.SetValue("InstallLocation", dest);
      key.SetValue("UninstallString", "\"" + exe + "\" /desinstalar");
      key.SetValue("URLInfoAbout", "https://prancheta.example/");
      key.SetValue("NoModify", 1, RegistryValueKind.DWord);
      key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
      // EstimatedSize is in kilobytes: a 52,428,800-byte folder gives 51,200. It is measured after
      // extraction, so it includes any .old backup.
      key.SetValue("EstimatedSize", (int)(DirSize(dest) / 1024), RegistryValueKind.DWord);
    }
  }

  static void Shortcut(string lnk, string exe) {
    Shell.CreateShortcut(lnk, exe, "Prancheta - jogo de técnico de futebol");
  }

  // Windows/antivírus podem segurar o arquivo por alguns segundos: tenta de novo.
  static void Retry(Action action, int tries) {
    // Runs the action until it succeeds, sleeping 500 ms between tries. Only IO and access errors
    // are retried, and the last one is rethrown; any other exception escapes at once. With 20
    // tries that is up to 19 sleeps, about 9.5 seconds.
    for (int i = 1; ; i++) {
      try { action(); return; }
      catch (IOException) { if (i >= tries) throw; }
      catch (UnauthorizedAccessException) { if (i >= tries) throw; }
      Thread.Sleep(500);
    }
  }

  /// <summary>
  /// Sums the byte lengths of every file under dir, subfolders included.
  /// </summary>
  static long DirSize(string dir) {
    long total = 0;
    foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
      total += new FileInfo(f).Length;
    return total;
  }
}
