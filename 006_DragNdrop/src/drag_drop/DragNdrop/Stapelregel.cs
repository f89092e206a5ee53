namespace IxveNo
{
  /// <summary>
  /// Eén regel van de verwerkingslijst (StapelOndertekening.NieuweLijst): het pad van een verwerkt document, en als het
  /// versleuteld is een tab en het wachtwoord waarmee het opent. Een lege regel is geen document.
  /// </summary>
  static class Stapelregel
  {
    public static string Schrijf(string pad, string wachtwoord)
    {
      return wachtwoord == null ? pad : pad + "\t" + wachtwoord;
    }

    public static string Lees(string regel, out string wachtwoord)
    {
      string[] delen = (regel ?? "").Split(new[] { '\t' }, 2);
      wachtwoord = delen.Length > 1 ? delen[1] : null;
      return delen[0].Trim();
    }
  }
}
