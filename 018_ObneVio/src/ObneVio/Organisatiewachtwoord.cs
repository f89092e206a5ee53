/*
 * Generates the shared organisation password that is shown on screen, and normalises typed-in
 * passwords so that different spellings of it derive the same key. Maak removes repeats from the
 * chosen word list with Uniek. It then draws five distinct words and a four-digit number from one
 * cryptographic generator through Willekeurig, and joins them with dashes. Zegel.Sleutels calls
 * Normaliseer before key derivation, so case, outer whitespace and any run of punctuation or
 * spaces between parts do not change the key. Ronden is the iteration count that Zegel uses when
 * sealing.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace ObneVio
{
    /// <summary>
    /// De gedeelde organisatielogin: vijf natuurlijke woorden plus vier cijfers.
    ///
    /// Lib blijft afhankelijkheidsvrij, dus de woordenlijsten zijn hier ingebakken,
    /// een lijst per taal.
    /// </summary>
    public static class Organisatiewachtwoord
    {
        /// <summary>Het aantal rondes wordt ook opgeschreven in de verzegelde
        /// tekst zelf. Zo blijft een oude tekst te openen na een verhoging.</summary>
        public const int Ronden = 300000;

        /// <summary>
        /// Dutch word source. It holds repeated entries, which Maak removes through Uniek on every
        /// call, so repeats and order here do not affect the output. Adding or removing a distinct
        /// word changes how many passwords are possible.
        /// </summary>
        private static readonly string[] NL = {
        "aap", "aarde", "adres", "akker", "anker", "appel", "arend", "avond", "bakker", "balkon", "banaan", "bank", "beker", "berg", "bever", "bezem", "bloem", "boek", "boer", "boom", "boot", "bord", "bos", "brief", "brug", "bril", "brood", "buik", "bus", "cactus", "camera", "citroen", "dak", "dans", "deken", "deur", "dier", "dorp", "draak", "drum", "druif", "duif", "duim", "eend", "eiland", "ekster", "emmer", "fiets", "film", "fles", "fluit", "foto", "gans", "garage", "geit", "gitaar", "glas", "goud", "gras", "haan", "haard", "hagel", "hamer", "hand", "haven", "heks", "helm", "hemel", "herfst", "hert", "hoed", "hond", "honing", "hout", "huis", "ijs", "inkt", "jas", "jurk", "kaars", "kaart", "kaas", "kabel", "kamer", "kameel", "kano", "kanon", "kasteel", "kat", "kerk", "kers", "ketel", "kever", "kikker", "kip", "klok", "kluis", "knoop", "koe", "koffer", "koffie", "konijn", "kom", "koning", "kraan", "krant", "kroon", "kruik", "kussen", "laars", "lamp", "land", "lepel", "leeuw", "lente", "licht", "lijm", "lucht", "maan", "mand", "markt", "meer", "melk", "mes", "mier", "molen", "mossel", "motor", "muis", "munt", "muur", "nacht", "nagel", "neus", "noot", "olie", "olifant", "oven", "paard", "pad", "pan", "papier", "parel", "peer", "pen", "piano", "pijl", "pinguin", "plank", "plant", "poes", "poort", "pot", "pruim", "raam", "radio", "regen", "rivier", "rok", "roos", "rots", "rugzak", "salade", "schaap", "schip", "schoen", "sinaasappel", "slak", "slang", "sleutel", "sneeuw", "sok", "spiegel", "spin", "spons", "staart", "stad", "ster", "stoel", "storm", "strand", "suiker", "tafel", "tak", "tand", "tas", "tent", "tijger", "tomaat", "toren", "trein", "trommel", "trui", "tuin", "uil", "vaas", "varken", "veer", "venster", "vijver", "vis", "vlag", "vlinder", "vogel", "vork", "vos", "vuur", "wagen", "walvis", "wand", "water", "wekker", "wiel", "wind", "winter", "wolf", "wolk", "worst", "zaag", "zadel", "zand", "zeep", "zebra", "zee", "zeil", "zolder", "zomer", "zon", "zwaan", "zwaard", "bel", "bes", "bot", "dam", "das", "doos", "eik", "els", "erf", "gat", "hek", "hol", "hoorn", "kar", "kist", "kolk", "kuil", "lat", "lus", "mat", "mol", "muts", "net", "nok", "paal", "pak", "pit", "pol", "pomp", "put", "rat", "rib", "riem", "rif", "rok", "room", "rui", "sap", "sla", "slee", "slot", "snor", "spar", "spek", "spel", "stal", "stam", "steen", "stof", "tol", "ton", "top", "touw", "tulp", "vat", "veld", "vel", "vin", "vla", "vlo", "wal", "was", "web", "wig", "wol", "zak", "zeef", "zeug", "zool", "zwam", "beuk", "berk", "dennen", "eikel", "kastanje", "linde", "populier", "wilg", "esdoorn", "iep", "abrikoos", "aardbei", "ananas", "kokos", "mango", "meloen", "perzik", "vijg", "walnoot", "hazelnoot", "amandel", "pinda", "rozijn", "dadel", "kiwi", "framboos", "bosbes", "braam", "kers", "vlier", "koekoek", "merel", "mus", "reiger", "spreeuw", "zwaluw", "meeuw", "raaf", "kraai", "valk", "havik", "buizerd", "ooievaar", "kraanvogel", "fazant", "patrijs", "kwartel", "pauw", "kalkoen", "struisvogel", "papegaai", "kanarie", "vink", "roodborst", "lijster", "nachtegaal", "specht", "ijsvogel", "zeearend", "condor", "beer", "wolf", "vos", "das", "otter", "bever", "egel", "eekhoorn", "haas", "ree", "hert", "eland", "wisent", "lynx", "marter", "hamster", "cavia", "rat", "muis", "woelmuis", "spitsmuis", "mol", "vleermuis", "zeehond", "dolfijn", "walvis", "orka", "haai", "rog", "kabeljauw", "haring", "makreel", "zalm", "forel", "snoek", "baars", "karper", "paling", "tonijn", "sardine", "garnaal", "kreeft", "krab", "oester", "mossel", "krokodil", "hagedis", "schildpad", "kameleon", "salamander", "kikker", "pad", "slang", "adder", "python", "cobra", "leguaan", "gekko", "tortel", "kwikstaart", "zon", "maan", "ster", "komeet", "planeet", "wolk", "regen", "sneeuw", "hagel", "mist", "wind", "storm", "bliksem", "donder", "regenboog", "berg", "dal", "heuvel", "vlakte", "woestijn", "oerwoud", "weide", "akker", "moeras", "meer", "rivier", "beek", "zee", "oceaan", "strand", "duin", "klif", "grot", "vulkaan", "gletsjer", "eiland", "kust", "baai", "haven", "brug", "tunnel", "weg", "pad", "spoor", "straat", "plein", "park", "tuin", "boomgaard", "wijngaard", "bos", "heide", "polder", "dijk", "sluis", "molen", "toren", "kasteel", "kerk", "school", "winkel", "bakkerij", "slager", "apotheek", "ziekenhuis", "station", "vliegveld", "stadion", "theater", "bioscoop", "museum", "bibliotheek", "zwembad", "kantoor", "fabriek", "hamer", "zaag", "schroef", "spijker", "tang", "beitel", "boor", "vijl", "schaar", "naald", "draad", "knoop", "rits", "zoom", "stof", "wol", "zijde", "katoen", "linnen", "leer", "rubber", "glas", "steen", "hout", "ijzer", "koper", "zilver", "goud", "tin", "lood", "brood", "kaas", "boter", "melk", "room", "yoghurt", "ei", "vlees", "kip", "vis", "rijst", "pasta", "soep", "salade", "taart", "koek", "snoep", "drop", "chocola", "honing", "jam", "suiker", "zout", "peper", "kaneel", "mosterd", "azijn", "olie", "thee", "koffie", "bord", "kom", "beker", "glas", "fles", "kan", "pan", "ketel", "lepel", "vork", "mes", "schaal", "deksel", "zeef", "rasp", "tafel", "stoel", "bank", "bed", "kast", "lade", "plank", "spiegel", "lamp", "kaars", "klok", "vaas", "kussen", "deken", "gordijn", "jas", "trui", "hemd", "broek", "rok", "jurk", "sok", "schoen", "laars", "muts", "sjaal", "handschoen", "riem", "hoed", "pet", "fiets", "auto", "bus", "trein", "tram", "boot", "schip", "kano", "vlot", "vliegtuig", "ballon", "raket", "step", "slee", "kar"
    };

        /// <summary>
        /// English word source, used for every taal value other than exactly "nl". It is
        /// deduplicated the same way before use.
        /// </summary>
        private static readonly string[] EN = {
        "apple", "arrow", "autumn", "bakery", "banana", "barn", "basket", "beach", "bear", "beaver", "bell", "bench", "berry", "bird", "blanket", "boat", "book", "boot", "bottle", "bowl", "branch", "bread", "brick", "bridge", "broom", "brush", "bucket", "butter", "button", "cabin", "cactus", "camel", "camera", "candle", "canoe", "carpet", "carrot", "castle", "cattle", "cave", "chair", "cheese", "cherry", "chicken", "church", "circle", "cliff", "clock", "cloud", "coat", "coffee", "comet", "copper", "corn", "cotton", "cow", "crab", "crane", "cricket", "crow", "crown", "cup", "curtain", "daisy", "deer", "desert", "desk", "dish", "dog", "dolphin", "donkey", "door", "dragon", "drum", "duck", "eagle", "earth", "eel", "egg", "elbow", "engine", "falcon", "farm", "feather", "fence", "fern", "field", "finger", "fire", "fish", "flag", "flame", "flour", "flower", "flute", "forest", "fork", "fox", "frog", "fruit", "garden", "garlic", "gate", "giraffe", "glass", "glove", "goat", "goose", "grape", "grass", "guitar", "hammer", "hand", "harbor", "hat", "hawk", "hazel", "heart", "hedge", "helmet", "heron", "hill", "honey", "horse", "house", "hunter", "iron", "island", "ivy", "jacket", "jar", "jelly", "jewel", "jungle", "kettle", "key", "kite", "kitten", "knife", "koala", "ladder", "lake", "lamp", "lantern", "leaf", "lemon", "leopard", "letter", "lily", "lion", "lizard", "lobster", "lock", "magnet", "mango", "maple", "marble", "market", "meadow", "melon", "metal", "mirror", "mitten", "monkey", "moon", "moss", "moth", "motor", "mouse", "mushroom", "napkin", "needle", "nest", "night", "noodle", "oak", "ocean", "olive", "onion", "orange", "otter", "oven", "owl", "oyster", "paddle", "paint", "palace", "panda", "paper", "parrot", "peach", "peanut", "pear", "pearl", "pebble", "pen", "pencil", "penguin", "pepper", "piano", "pickle", "pillow", "pilot", "pine", "pirate", "planet", "plank", "plate", "plum", "pocket", "pond", "poppy", "potato", "pumpkin", "puppy", "puzzle", "rabbit", "radio", "rain", "rainbow", "raven", "ribbon", "rice", "ring", "river", "robin", "rocket", "roof", "rope", "rose", "ruler", "saddle", "salad", "salmon", "sand", "scarf", "school", "seal", "shark", "sheep", "shell", "ship", "shirt", "shoe", "shovel", "silver", "sister", "skate", "sky", "sled", "snail", "snake", "snow", "soap", "sock", "sofa", "spider", "sponge", "spoon", "spring", "squirrel", "stable", "stamp", "star", "stone", "storm", "stove", "straw", "street", "sugar", "summer", "sun", "swan", "sword", "table", "tail", "teapot", "tent", "thread", "thunder", "ticket", "tiger", "toast", "tomato", "tooth", "torch", "tower", "tractor", "train", "tree", "trumpet", "tulip", "tunnel", "turkey", "turtle", "umbrella", "valley", "vase", "velvet", "village", "violin", "wagon", "wallet", "walnut", "walrus", "water", "wave", "whale", "wheat", "wheel", "whistle", "willow", "window", "winter", "wolf", "wood", "wool", "yacht", "yard", "zebra", "acorn", "almond", "anchor", "ant", "apron", "attic", "axe", "badger", "bagel", "bamboo", "bandage", "banjo", "beetle", "bison", "biscuit", "blossom", "bonnet", "bubble", "buffalo", "bumper", "bunny", "cabbage", "cake", "candy", "canvas", "carbon", "cargo", "cedar", "cellar", "chalk", "chest", "cider", "cinema", "clam", "clay", "coal", "cobra", "cocoa", "coconut", "collar", "compass", "cookie", "coral", "cork", "cradle", "crayon", "cream", "crystal", "cushion", "dagger", "dancer", "diamond", "dinner", "doctor", "dough", "dove", "drawer", "dress", "driver", "eagle", "easel", "elk", "emerald", "envelope", "ferry", "fiddle", "fig", "film", "fossil", "fountain", "freckle", "frost", "galaxy", "gazelle", "ginger", "glacier", "goblet", "goldfish", "gorilla", "granite", "gravel", "gravy", "guard", "gull", "hamster", "harvest", "haystack", "hedgehog", "hinge", "hippo", "holly", "hoof", "hornet", "husky", "icicle", "igloo", "iguana", "ink", "jaguar", "jasmine", "jigsaw", "juniper", "kayak", "kernel", "kingdom", "kiwi", "knight", "label", "lace", "lagoon", "lark", "lava", "lawn", "lens", "lettuce", "lighthouse", "lime", "llama", "locket", "lumber", "lynx", "mammoth", "mantle", "marsh", "mask", "meteor", "mint", "mole", "monsoon", "moose", "muffin", "mule", "nail", "necklace", "nickel", "nutmeg", "oar", "oatmeal", "orbit", "orchard", "ostrich", "oxen", "pagoda", "pancake", "panther", "parcel", "pasta", "pasture", "peacock", "pelican", "pepper", "petal", "pheasant", "pigeon", "pillar", "pineapple", "pitcher", "plaza", "plow", "polar", "pony", "porch", "prairie", "prism", "pudding", "quail", "quartz", "quilt", "raccoon", "radish", "raft", "raisin", "rattle", "reef", "reindeer", "rhino", "riddle", "ripple", "robot", "rooster", "rudder", "saber", "sail", "sapphire", "sardine", "satchel", "saucer", "sausage", "scallop", "scooter", "sesame", "shadow", "shrimp", "sidewalk", "skunk", "sleigh", "slipper", "smoke", "sparrow", "spinach", "squash", "stairs", "statue", "steam", "stork", "sunflower", "swallow", "syrup", "tadpole", "tangerine", "tassel", "tavern", "thistle", "thimble", "thorn", "timber", "toffee", "topaz", "trout", "truffle", "tundra", "turnip", "tusk", "twig", "vanilla", "vessel", "vine", "volcano", "vulture", "waffle", "walkway", "warbler", "wasp", "weasel", "wharf", "whisker", "wicker", "wigwam", "wombat", "wren", "yak", "yarn", "yogurt", "zeppelin", "zipper", "zucchini", "abacus", "album", "amber", "anvil"
    };

        /// <summary>
        /// De tekst voor het scherm: "woord-woord-woord-woord-woord-cijfers",
        /// met vijf verschillende woorden en een getal van vier cijfers.
        /// </summary>
        public static string Maak(string taal)
        {
            // Only the exact lowercase string "nl" selects Dutch; "NL", null or any other value
            // falls back to English. Deduplicating first keeps each distinct word equally likely,
            // because a word listed twice would otherwise be drawn twice as often.
            string[] lijst = Uniek(taal == "nl" ? NL : EN);
            List<string> delen = new List<string>();
            // One generator serves all draws and is disposed only after the result string has been
            // built.
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                // A repeated word is simply redrawn until five distinct words have been collected.
                // The lists are long, so repeats are rare and the loop ends quickly.
                while (delen.Count < 5)
                {
                    string woord = lijst[Willekeurig(rng, lijst.Length)];
                    // Contains scans at most four earlier words, so this check stays cheap.
                    if (!delen.Contains(woord)) delen.Add(woord);
                }
                // Willekeurig returns 0 to 8999, so the sum runs from 1000 to 9999 and always has
                // exactly four digits with no leading zero. For example, a draw of 237 gives 1237.
                int cijfers = 1000 + Willekeurig(rng, 9000);
                // The words are lowercase letters, the number is digits and the separators are
                // single dashes, so the result already has the form Normaliseer produces.
                // Normalising it again leaves it unchanged, e.g. "kat-boek-zee-wolf-pan-4821".
                return string.Join("-", delen.ToArray()) + "-" + cijfers;
            }
        }

        /// <summary>
        /// Maakt alles kleine letters, vervangt elke reeks tekens die geen letter
        /// of cijfer is door een streepje en laat zulke tekens aan begin en eind
        /// weg. "Van-Bos-niets-Lek45-Sla-Bel!?!" wordt dan
        /// "van-bos-niets-lek45-sla-bel".
        /// </summary>
        public static string Normaliseer(string invoer)
        {
            // Null yields an empty string instead of throwing.
            if (invoer == null) return "";
            StringBuilder b = new StringBuilder();
            // This flag is set once any character that is neither a letter nor a digit has been
            // seen since the last kept character. It collapses a whole run, such as " - " or "!?",
            // into a single dash.
            bool vorigGap = false;
            // Trim drops outer whitespace; other outer punctuation is dropped by the gap logic
            // below. ToLowerInvariant makes case irrelevant regardless of the machine's culture
            // settings.
            string v = invoer.Trim().ToLowerInvariant();
            for (int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                // This test accepts any Unicode letter, including accented ones, so those
                // characters are kept rather than turned into dashes.
                if (char.IsLetterOrDigit(c))
                {
                    // The dash is written only just before the next kept character, and only when
                    // something has already been written. A leading gap therefore adds nothing and
                    // a trailing gap never gets its dash, so "..Aap  Bos!" becomes "aap-bos".
                    if (vorigGap && b.Length > 0) b.Append('-');
                    b.Append(c);
                    vorigGap = false;
                }
                else vorigGap = true;
            }
            // Input with no letters or digits at all yields an empty string.
            return b.ToString();
        }

        /// <summary>
        /// Keeps the first occurrence of each word in its original order and returns a new array,
        /// leaving the static list untouched.
        /// </summary>
        private static string[] Uniek(string[] lijst)
        {
            // De woordenlijsten bevatten dubbelen; die vallen hier weg.
            HashSet<string> zien = new HashSet<string>();
            List<string> uit = new List<string>();
            // HashSet.Add returns false for a word already seen, so only first occurrences reach
            // the output. The comparison is exact and case-sensitive.
            foreach (string w in lijst) if (zien.Add(w)) uit.Add(w);
            return uit.ToArray();
        }

        /// <summary>
        /// Returns a uniformly distributed integer from 0 to max - 1 by rejection sampling. max
        /// must be positive; both callers pass 9000 or a list length.
        /// </summary>
        private static int Willekeurig(RandomNumberGenerator rng, int max)
        {
            // Zonder modulo-bias.
            byte[] b = new byte[4];
            // grens is the largest multiple of max that does not exceed uint.MaxValue, and draws
            // at or above it are rejected. For max 9000, uint.MaxValue % 9000 is 5295, so grens is
            // 4294962000, which equals 477218 × 9000.
            uint grens = uint.MaxValue - (uint.MaxValue % (uint)max);
            // At most max of the 2^32 possible values are rejected, so for these sizes the loop
            // almost always ends after a single draw.
            while (true)
            {
                rng.GetBytes(b);
                // Four random bytes are read as an unsigned 32-bit value. Byte order does not
                // matter here, because every byte is random.
                uint w = BitConverter.ToUInt32(b, 0);
                // Below grens each remainder occurs exactly grens / max times, so every result
                // from 0 to max - 1 is equally likely.
                if (w < grens) return (int)(w % (uint)max);
            }
        }
    }
}
