using System;
using System.IO;
using System.Text;

// Grava o atalho (.lnk) direto no formato Shell Link (MS-SHLLINK), sem COM.
static class Shell {
  public static void CreateShortcut(string lnk, string exe, string description) {
    byte[] path = Encoding.Default.GetBytes(exe + "\0"), wide = Encoding.Unicode.GetBytes(exe + "\0");
    // Offsets inside LinkInfo: header (0x24), VolumeID (17), paths in ANSI, then in Unicode.
    int local = 0x24 + 17, suffix = local + path.Length, wideLocal = suffix + 1, wideSuffix = wideLocal + wide.Length;
    using (var w = new BinaryWriter(File.Create(lnk))) {
      w.Write(0x4C);
      w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
      w.Write(0x96); // HasLinkInfo | HasName | HasWorkingDir | IsUnicode
      w.Write(new byte[36]); // atributos, datas, tamanho e ícone zerados
      w.Write(1); // ShowCommand: normal
      w.Write(new byte[12]); // tecla de atalho e reservados
      // LinkInfo com VolumeIDAndLocalBasePath; o VolumeID é de um disco fixo sem rótulo.
      foreach (int v in new[] { wideSuffix + 2, 0x24, 1, 0x24, local, 0, suffix, wideLocal, wideSuffix, 17, 3, 0, 0x10 })
        w.Write(v);
      w.Write((byte)0); w.Write(path); w.Write((byte)0); w.Write(wide); w.Write((short)0);
      // StringData: NAME_STRING e WORKING_DIR
      foreach (var s in new[] { description, Path.GetDirectoryName(exe) }) {
        w.Write((short)s.Length); w.Write(Encoding.Unicode.GetBytes(s));
      }
      w.Write(0); // bloco terminal
    }
  }
}
