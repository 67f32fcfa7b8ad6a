// Substituto do jogo Prancheta, que é outro programa: só abre uma janela com o nome do jogo.
using System.Windows.Forms;

static class Program {
  static void Main() {
    Application.Run(new Form { Text = "Prancheta" });
  }
}
