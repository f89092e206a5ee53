namespace ObneVio
{
    /// <summary>De instellingen van de programma's, per sectie en naam, in dezelfde registertak als de ini van <see cref="FB"/>.</summary>
    public static class Settings
    {
        public static string Get(string sectie, string naam, string standaard = "") { return FB.linivar(sectie, naam, standaard); }

        public static void Set(string sectie, string naam, string waarde) { FB.winivar(sectie, naam, waarde); }
    }
}
