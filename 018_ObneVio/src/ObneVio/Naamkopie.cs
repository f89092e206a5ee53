using System;

namespace ObneVio
{
    // ============================================================
    //  Naam voor een kopie
    //  Bij "kopieer …" krijgt de kopie een naam die daar ook bij
    //  past ("Standaard HP kopie"). Bestaat die naam al, dan komt er
    //  een volgnummer achter.
    // ============================================================
    public static class Naamkopie
    {
        // Het sjabloon bevat "{0}" waar de oorspronkelijke naam komt;
        // zonder "{0}" wordt "{0} kopie" gebruikt.
        public static string Volgende(string naam, Func<string, bool> bestaat)
        {
            string sjabloon = Teksten.T("NAAM_KOPIE", "{0} kopie");
            // A translation without "{0}" would drop the name, so the default pattern is used
            // instead.
            if (sjabloon.IndexOf("{0}", StringComparison.Ordinal) < 0)
                sjabloon = "{0} kopie";
            string basis  = string.Format(sjabloon, naam ?? "");
            string kandidaat = basis;
            // Numbers start at 2 ("Standaard HP kopie 2"), and " 999" is returned even if that
            // name exists.
            for (int n = 2; bestaat != null && bestaat(kandidaat) && n < 1000; n++)
                kandidaat = basis + " " + n.ToString();
            return kandidaat;
        }
    }
}
