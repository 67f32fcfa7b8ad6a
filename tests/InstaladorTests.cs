using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// Roda o Instalador.exe no mono como um usuário, com HOME e a pasta de trabalho numa pasta nova.
// Uma classe só: o xunit não a divide, então as janelas não se sobrepõem.
public class InstaladorTests {
  static readonly string Raiz = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../"));
  static readonly string Exe = Raiz + "bin/Debug/net48/Instalador.exe";
  readonly string home = Directory.CreateTempSubdirectory().FullName;

  Process Start(string file, params string[] args) {
    var psi = new ProcessStartInfo(file) { WorkingDirectory = home, RedirectStandardOutput = true, RedirectStandardError = true };
    foreach (var a in args) psi.ArgumentList.Add(a);
    psi.Environment["HOME"] = home;
    psi.Environment.Remove("XDG_DATA_HOME");
    psi.Environment.Remove("XDG_CONFIG_HOME");
    return Process.Start(psi);
  }

  // Até o fim, no máximo 30 s.
  Process Exec(string file, params string[] args) {
    var p = Start(file, args);
    if (!p.WaitForExit(30000)) p.Kill();
    p.WaitForExit();
    return p;
  }

  Process Instalador(params string[] args) {
    return Exec("mono", new[] { Exe }.Concat(args).ToArray());
  }

  // Espera a condição valer, no máximo ~20 s, apertando a tecla a cada volta, se houver.
  void Espera(Func<bool> pronto, string tecla = null) {
    for (int i = 0; i < 100; i++) {
      if (pronto()) return;
      if (tecla != null) Exec("xdotool", "key", tecla);
      Thread.Sleep(200);
    }
    Assert.Fail("tempo esgotado");
  }

  static void Mesmo(string payload, string instalado) {
    Assert.Equal(File.ReadAllBytes(Raiz + payload), File.ReadAllBytes(instalado));
  }

  void Instalado(string dest) {
    Mesmo("stubs/Prancheta/bin/Debug/net48/Prancheta.exe", dest + "/Prancheta.exe");
    Mesmo("stubs/payload/AVISO-LEGAL.txt", dest + "/AVISO-LEGAL.txt");
    Mesmo("stubs/payload/jogo/index.html", dest + "/jogo/index.html");
  }

  [Fact]
  public void TesteInstalaNaPasta() {
    var p = Instalador("/teste:" + home + "/p");
    Assert.Equal(0, p.ExitCode);
    Instalado(home + "/p");
  }

  [Fact]
  public void TesteAtualizaFechandoOJogo() {
    string dest = home + "/p";
    Directory.CreateDirectory(dest + "/jogo");
    File.WriteAllText(dest + "/Prancheta.exe", "velho");
    File.WriteAllText(dest + "/Prancheta.exe.old", "mais velho");
    File.WriteAllText(dest + "/jogo/velho.txt", "");
    File.Copy("/bin/sleep", home + "/Prancheta");
    var jogo = Start(home + "/Prancheta", "60");
    Assert.Equal(0, Instalador("/teste:" + dest).ExitCode);
    Assert.True(jogo.WaitForExit(5000));
    Assert.Equal("velho", File.ReadAllText(dest + "/Prancheta.exe.old"));
    Assert.False(File.Exists(dest + "/jogo/velho.txt"));
    Instalado(dest);
  }

  [Fact]
  public void TesteFalhaComMensagem() {
    File.WriteAllText(home + "/arquivo", "");
    var p = Instalador("/teste:" + home + "/arquivo/p");
    Assert.Equal(1, p.ExitCode);
    Assert.Contains(home + "/arquivo", p.StandardError.ReadToEnd());
  }

  [Fact]
  public void JanelaInstalaTentaDeNovoEAbreOJogo() {
    string dest = home + "/.local/share/Programs/Prancheta", exe = dest + "/Prancheta.exe";
    string desk = home + "/Desktop/Prancheta.lnk", menu = home + "/Prancheta.lnk";
    string values = home + "/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/prancheta/values.xml";
    var janela = Start("mono", Exe);
    Exec("xdotool", "search", "--sync", "--onlyvisible", "--name", "Instalar o Prancheta 1.4.1", "windowfocus");
    // Sem ~/Desktop o atalho da Área de Trabalho falha, e a janela deixa tentar de novo.
    Espera(() => File.Exists(menu), "Return");
    Thread.Sleep(1000);
    Assert.False(File.Exists(values));
    Directory.CreateDirectory(home + "/Desktop");
    Espera(() => File.Exists(values), "Return");
    Instalado(dest);
    Assert.Contains("1.4.1", File.ReadAllText(values));
    Assert.Contains(dest, File.ReadAllText(values));
    foreach (var lnk in new[] { desk, menu })
      Assert.Contains(exe, Exec("lnkinfo", lnk).StandardOutput.ReadToEnd());
    // "Abrir o Prancheta" abre o jogo instalado e fecha a janela.
    Espera(() => janela.HasExited, "Return");
    string jogo = "";
    Espera(() => (jogo = Exec("pgrep", "-f", exe).StandardOutput.ReadToEnd()) != "");
    // Só depois que o jogo sai de vez a próxima janela recebe as teclas.
    var morto = Process.GetProcessById(int.Parse(jogo.Split('\n')[0]));
    morto.Kill();
    morto.WaitForExit();
    // De novo, com a caixa desmarcada: o atalho da Área de Trabalho sai.
    janela = Start("mono", Exe);
    Exec("xdotool", "search", "--sync", "--onlyvisible", "--name", "Instalar o Prancheta", "windowfocus", "key", "space");
    Espera(() => !File.Exists(desk), "Return");
    janela.Kill();
  }
}
