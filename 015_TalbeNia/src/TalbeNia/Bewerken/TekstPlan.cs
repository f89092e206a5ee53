using System;
using System.Collections.Generic;

namespace TalbeNia.Bewerken
{
    /// <summary>Hoe nieuwe tekst eruit moet zien: het lettertype van het bestand (Origineel, bij de glyph PlaatsBij) of een familie met stand, korps en kleur.</summary>
    public sealed class TekstStijl
    {
        public Lettertype Origineel;
        public Glyph PlaatsBij;
        /// <summary>De glyph waarvan de kleuropdrachten overgenomen worden; anders geldt Rgb.</summary>
        public Glyph KleurVan;
        public string Familie;
        public bool Vet, Cursief;
        public double Korps;
        /// <summary>Kleur als 0xRRGGBB.</summary>
        public int Rgb;
    }

    /// <summary>Eén regel nieuwe tekst met het beginpunt van zijn basislijn (paginapunten).</summary>
    public sealed class TekstRegel
    {
        public string Tekst = "";
        public double X, Y;
    }

    /// <summary>
    /// Uitkomst van Bewerking.KiesFont: de codes van het eigen lettertype (Codes) of een nieuw
    /// lettertype (Font), met de maat; zonder Meet kan de tekst niet gezet worden (Reden, RedenCode).
    /// </summary>
    public sealed class TekstPlan
    {
        public Dictionary<int, byte[]> Codes;
        public NieuwFont Font;
        public Func<string, double> Meet;
        public double SpatieBreedte;
        public string Vervanging, Beschrijving, Reden, RedenCode;
    }

    /// <summary>Soorten paginaelementen (PaginaElement.Soort).</summary>
    public static class PaginaElementSoort
    {
        public const int Beeld = 3;
    }

    /// <summary>De tekst bij de redencodes waarmee Bewerking iets weigert.</summary>
    public static class Weigering
    {
        public static string Tekst(string code)
        {
            switch (code)
            {
                case "briefpapier": return "hoort bij het briefpapier en wordt niet bewerkt";
                case "clipmodus": return "tekst die als uitsnede dient kan niet weg";
                case "verticaal": return "verticale tekst wordt niet ondersteund";
                case "codes": return "de tekencodes van dit lettertype zijn niet zeker te lezen";
                case "korps0": return "tekst met korps 0";
                case "stroomgrens": return "de opdracht loopt over de grens van een inhoudsstroom";
                case "clip-onbekend": return "de uitsnede op deze plek is onbekend";
                case "buiten-clip": return "de nieuwe plek valt buiten de uitsnede";
                case "inline-beeld": return "alleen beelden die als XObject staan kunnen vervangen worden";
                case "geen-et": return "de tekst heeft geen afsluitende ET";
                case "geen-staat": return "de grafische toestand op deze plek is onbekend";
                case "andere-stroom": return "de kleur komt uit een andere inhoudsstroom met andere bronnen";
                case "schrift": return "tekst in dit schrift kan nog niet gezet worden";
                case "teken": return "geen lettertype heeft al deze tekens";
                default: return "niet mogelijk (" + code + ")";
            }
        }
    }
}
