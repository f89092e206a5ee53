using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace TalbeNia.Signing
{
    /// <summary>
    /// Een sessie op de kaart (PKCS#11, via Pkcs11Interop): certificaten opzoeken zonder PIN,
    /// inloggen met de PIN en ondertekenen met de sleutel die bij het certificaat hoort.
    /// De PKCS#11-module komt uit de instelling TALBENIA_PKCS11 (pad, of meerdere paden
    /// gescheiden door het padscheidingsteken), tenzij de aanroeper zelf een pad meegeeft.
    /// </summary>
    public sealed class Pkcs11Sessie : IDisposable
    {
        public const string ModuleInstelling = "TALBENIA_PKCS11";

        private static readonly Pkcs11InteropFactories Fabriek = new Pkcs11InteropFactories();
        // Een module wordt één keer per proces geladen (C_Initialize) en blijft geladen.
        private static readonly Dictionary<string, IPkcs11Library> Geladen = new Dictionary<string, IPkcs11Library>();

        private ISession _sessie;
        private readonly Pkcs11Certificaat _cert;

        public Pkcs11Token Token { get; private set; }
        public bool Ingelogd { get; private set; }

        private Pkcs11Sessie(ISession sessie, Pkcs11Token token, Pkcs11Certificaat cert)
        {
            _sessie = sessie;
            Token = token;
            _cert = cert;
        }

        /// <summary>Het pad van de PKCS#11-module, of null als er geen is.</summary>
        public static string ZoekModule(string module)
        {
            var kandidaten = new List<string>();
            if (!string.IsNullOrEmpty(module)) kandidaten.Add(module);
            string instelling = Environment.GetEnvironmentVariable(ModuleInstelling);
            if (!string.IsNullOrEmpty(instelling))
                kandidaten.AddRange(instelling.Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries));
            foreach (string k in kandidaten)
                if (File.Exists(k)) return k;
            return null;
        }

        private static IPkcs11Library Bibliotheek(string pad)
        {
            lock (Geladen)
            {
                IPkcs11Library lib;
                if (!Geladen.TryGetValue(pad, out lib))
                {
                    lib = Fabriek.Pkcs11LibraryFactory.LoadPkcs11Library(Fabriek, pad, AppType.MultiThreaded);
                    Geladen[pad] = lib;
                }
                return lib;
            }
        }

        private static IObjectAttribute Kenmerk(CKA soort, CKO waarde) { return Fabriek.ObjectAttributeFactory.Create(soort, waarde); }

        /// <summary>Alle certificaten op de kaarten die de module ziet (zonder PIN); leeg zonder module.</summary>
        public static List<Pkcs11Certificaat> Certificaten(string module)
        {
            var uit = new List<Pkcs11Certificaat>();
            string pad = ZoekModule(module);
            if (pad == null) return uit;
            foreach (ISlot slot in Bibliotheek(pad).GetSlotList(SlotsType.WithTokenPresent))
            {
                // Een kaart die (nog) niet te lezen is, bv. een lege of onbekende, slaan we over.
                try { Lees(slot, pad, uit); }
                catch (Net.Pkcs11Interop.Common.Pkcs11Exception) { }
            }
            return uit;
        }

        private static void Lees(ISlot slot, string pad, List<Pkcs11Certificaat> uit)
        {
            var token = new Pkcs11Token(slot.GetTokenInfo());
            using (ISession s = slot.OpenSession(SessionType.ReadOnly))
            {
                var zoek = new List<IObjectAttribute> { Kenmerk(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE) };
                foreach (IObjectHandle h in s.FindAllObjects(zoek))
                {
                    List<IObjectAttribute> w = s.GetAttributeValue(h, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID });
                    X509Certificate2 x;
                    try { x = new X509Certificate2(w[0].GetValueAsByteArray()); }
                    catch (Exception) { continue; }
                    if (!IsCa(x)) uit.Add(new Pkcs11Certificaat(x, token, w[1].GetValueAsByteArray(), pad));
                }
            }
        }

        private static bool IsCa(X509Certificate2 x)
        {
            foreach (X509Extension e in x.Extensions)
            {
                var bc = e as X509BasicConstraintsExtension;
                if (bc != null && bc.CertificateAuthority) return true;
            }
            return false;
        }

        /// <summary>Opent een sessie op de kaart van dit certificaat.</summary>
        public static Pkcs11Sessie Open(Pkcs11Certificaat cert, string module)
        {
            string pad = ZoekModule(module) ?? ZoekModule(cert.Module);
            if (pad == null) throw new Pkcs11Exception("Geen PKCS#11-module gevonden", (ulong)CKR.CKR_GENERAL_ERROR);
            foreach (ISlot slot in Bibliotheek(pad).GetSlotList(SlotsType.WithTokenPresent))
            {
                var token = new Pkcs11Token(slot.GetTokenInfo());
                if (token.Serienummer != cert.Token.Serienummer || token.Label != cert.Token.Label) continue;
                return new Pkcs11Sessie(slot.OpenSession(SessionType.ReadOnly), token, cert);
            }
            throw new Pkcs11Exception("De kaart van dit certificaat is niet gevonden", (ulong)CKR.CKR_TOKEN_NOT_PRESENT);
        }

        public void Login(byte[] pin)
        {
            try { _sessie.Login(CKU.CKU_USER, pin); }
            catch (Net.Pkcs11Interop.Common.Pkcs11Exception e)
            {
                if (e.RV != CKR.CKR_USER_ALREADY_LOGGED_IN) throw new Pkcs11Exception(e.Message, (ulong)e.RV);
            }
            Ingelogd = true;
        }

        /// <summary>RSA-handtekening (SHA-256, PKCS#1 v1.5) met de privésleutel die bij het certificaat hoort.</summary>
        internal byte[] Onderteken(byte[] data)
        {
            var zoek = new List<IObjectAttribute> { Kenmerk(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY) };
            if (_cert.Id != null && _cert.Id.Length > 0) zoek.Add(Fabriek.ObjectAttributeFactory.Create(CKA.CKA_ID, _cert.Id));
            List<IObjectHandle> sleutels = _sessie.FindAllObjects(zoek);
            if (sleutels.Count == 0) throw new Pkcs11Exception("Geen sleutel bij dit certificaat op de kaart", (ulong)CKR.CKR_KEY_HANDLE_INVALID);
            try { return _sessie.Sign(Fabriek.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS), sleutels[0], data); }
            catch (Net.Pkcs11Interop.Common.Pkcs11Exception e) { throw new Pkcs11Exception(e.Message, (ulong)e.RV); }
        }

        public void Dispose()
        {
            if (_sessie == null) return;
            try { if (Ingelogd) _sessie.Logout(); } catch (Exception) { }
            try { _sessie.Dispose(); } catch (Exception) { }
            _sessie = null;
            Ingelogd = false;
        }
    }

    /// <summary>De kaart (het token) zoals de module hem meldt bij het openen.</summary>
    public sealed class Pkcs11Token
    {
        public string Label { get; private set; }
        internal string Serienummer { get; private set; }
        public uint MinPinLengte { get; private set; }
        public uint MaxPinLengte { get; private set; }
        public bool PinGeblokkeerd { get; private set; }
        public bool LaatstePoging { get; private set; }
        public bool WeinigPogingenOver { get; private set; }

        internal Pkcs11Token(ITokenInfo info)
        {
            Label = (info.Label ?? "").Trim();
            Serienummer = (info.SerialNumber ?? "").Trim();
            MinPinLengte = (uint)Math.Min(info.MinPinLen, uint.MaxValue);
            MaxPinLengte = (uint)Math.Min(info.MaxPinLen, uint.MaxValue);
            PinGeblokkeerd = info.TokenFlags.UserPinLocked;
            LaatstePoging = info.TokenFlags.UserPinFinalTry;
            WeinigPogingenOver = info.TokenFlags.UserPinCountLow;
        }

        /// <summary>
        /// Leesbare kaartnaam: een kaart met twee profielen (bv. "… (Secure profile)" en
        /// "… (Common profile)") krijgt de profielnaam in de taal van de aanroeper.
        /// </summary>
        public static string Leesbaar(string label, string profielVeilig, string profielGewoon)
        {
            string l = (label ?? "").Trim();
            string k = l.ToLowerInvariant();
            string profiel = k.Contains("secure") ? profielVeilig : k.Contains("common") ? profielGewoon : null;
            if (profiel == null) return l;
            int haak = l.IndexOf('(');
            string basis = haak > 0 ? l.Substring(0, haak).Trim() : "";
            return basis.Length > 0 ? basis + " (" + profiel + ")" : profiel;
        }
    }

    /// <summary>Een certificaat op de kaart, met de kaart waarop het staat.</summary>
    public sealed class Pkcs11Certificaat
    {
        public X509Certificate2 Certificaat { get; private set; }
        public Pkcs11Token Token { get; private set; }
        internal byte[] Id { get; private set; }
        internal string Module { get; private set; }

        internal Pkcs11Certificaat(X509Certificate2 cert, Pkcs11Token token, byte[] id, string module)
        {
            Certificaat = cert;
            Token = token;
            Id = id;
            Module = module;
        }

        /// <summary>De naam van de houder (CN), anders het onderwerp.</summary>
        public string Naam
        {
            get
            {
                string n = Certificaat.GetNameInfo(X509NameType.SimpleName, false);
                return string.IsNullOrEmpty(n) ? Certificaat.Subject : n;
            }
        }
    }

    /// <summary>Een fout van de kaart, met de PKCS#11-foutcode (CKR_…).</summary>
    public sealed class Pkcs11Exception : Exception
    {
        public ulong Code { get; private set; }

        public Pkcs11Exception(string message, ulong code) : base(message) { Code = code; }

        public bool Geblokkeerd { get { return Code == (ulong)CKR.CKR_PIN_LOCKED; } }

        public bool VerkeerdePin
        {
            get { return Code == (ulong)CKR.CKR_PIN_INCORRECT || Code == (ulong)CKR.CKR_PIN_INVALID || Code == (ulong)CKR.CKR_PIN_LEN_RANGE; }
        }
    }
}
