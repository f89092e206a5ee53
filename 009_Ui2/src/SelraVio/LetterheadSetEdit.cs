/*
 * Builds an editable copy of a stored letterhead set, which LetterheadWriter.SaveSet can later
 * write back. Name, front/back and white-area flag are copied over. Overlays with Soort 0 become
 * paper layers and those with Soort 1 or 2 become cover items, and the set's own covers are
 * appended after them. A null set yields an edit that keeps the field defaults.
 */
using System.Collections.Generic;

namespace PDFixer
{
    /// <summary>Bewerkbare kopie van een briefpapierset (scherm + schrijven naar register).</summary>
    public class LetterheadSetEdit
    {
        public string Name = "";

        /// <summary>
        /// Written unchanged by SaveSet, while SetFrontBack stores any non-zero value as "1".
        /// </summary>
        public int FrontBack = 1;

        public bool WitVlakWeg = true;

        public const int MAX_LAYERS = 5;

        public List<LetterheadPaperLayer> Layers = new List<LetterheadPaperLayer>();
        public List<LetterheadCoverItem> Covers = new List<LetterheadCoverItem>();

        public static LetterheadSetEdit FromSet(LetterheadSet set)
        {
            var edit = new LetterheadSetEdit();
            if (set == null) return edit;

            edit.Name = set.Name;
            edit.FrontBack = set.FrontBack;
            edit.WitVlakWeg = set.WitVlakWeg;

            foreach (var ovl in set.Overlays)
            {
                if (ovl.Soort == 0)
                {
                    // ExistingName keeps the overlay's name, so SaveSet reuses it instead of
                    // generating a new unique one.
                    edit.Layers.Add(new LetterheadPaperLayer
                    {
                        File = ovl.File,
                        PageOpt = ovl.PageOpt,
                        PageRange = ovl.PageRange,
                        ExistingName = ovl.Name
                    });
                }
                else if (ovl.Soort == 1 || ovl.Soort == 2)
                {
                    // Soort in Ovl_Def -> Function in aan-/afhangregel
                    edit.Covers.Add(new LetterheadCoverItem
                    {
                        File = ovl.File,
                        Function = ovl.Soort == 1 ? 0 : 1
                    });
                }
            }

            // Covers converted from overlays above carry no ExistingName, so SaveSet generates a
            // name for them; these keep theirs.
            foreach (var cov in set.Covers)
            {
                edit.Covers.Add(new LetterheadCoverItem
                {
                    File = cov.File,
                    Function = cov.Function,
                    ExistingName = cov.Name
                });
            }

            return edit;
        }
    }
}
