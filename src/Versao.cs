/// <summary>
/// Version string shown in the window and written to the uninstall entry.
/// </summary>
static class Versao {
  public const string Numero = "1.4.1";
}
