/*
 * Attaches two hints to a password text box: a tooltip saying that passwords are case-sensitive,
 * and a warning balloon shown while the box has focus and Caps Lock is on. Texts come from
 * FB.trkw, with the built-in wording as fallback. Exceptions are swallowed throughout, so a
 * failure only leaves the box without hints.
 */
using System;
using System.Windows.Forms;

namespace ObneVio
{
    /// <summary>
    /// De hint dat wachtwoorden hoofdlettergevoelig zijn, met een waarschuwing als Caps Lock aan staat.
    /// </summary>
    public static class Hoofdletterhint
    {
        /// <summary>De uitleg in de tooltip.</summary>
        public static string Uitleg
        {
            get
            {
                return Tekst("WW_HOOFDLETTERS",
                    "Hoofdlettergevoelig: 'Zomer2026' is een ander wachtwoord dan 'zomer2026'. De ontvanger moet het precies zo intypen.");
            }
        }

        /// <summary>Koppelt de tooltip en de Caps Lock-waarschuwing aan een tekstveld.</summary>
        public static void Koppel(TextBox veld)
        {
            if (veld == null) return;
            try
            {
                var hint = new ToolTip { AutoPopDelay = 15000, InitialDelay = 300 };
                hint.SetToolTip(veld, Uitleg);
                var caps = new ToolTip
                {
                    IsBalloon = true, ToolTipIcon = ToolTipIcon.Warning,
                    ToolTipTitle = Tekst("WW_CAPSLOCK_TITEL", "Caps Lock staat aan")
                };
                // Remembers whether the balloon is showing, so that werkBij acts only when the
                // Caps Lock state changes and not on every key release.
                var getoond = false;
                Action werkBij = () =>
                {
                    try
                    {
                        // The warning counts only while the box has focus.
                        var aan = veld.Focused && Control.IsKeyLocked(Keys.Capital);
                        if (aan && !getoond)
                        {
                            caps.Show(Tekst("WW_CAPSLOCK", "Wachtwoorden zijn hoofdlettergevoelig."), veld, 0, veld.Height, 4000);
                            getoond = true;
                        }
                        else if (!aan && getoond)
                        {
                            caps.Hide(veld);
                            getoond = false;
                        }
                    }
                    catch (Exception) { }
                };
                veld.GotFocus += (s, e) => werkBij();
                veld.KeyUp += (s, e) => werkBij();
                // Resetting getoond here lets the balloon appear again the next time the box gets
                // focus.
                veld.LostFocus += (s, e) => { try { caps.Hide(veld); } catch (Exception) { } getoond = false; };
                // Both tooltips are created per box and are released together with it.
                veld.Disposed += (s, e) => { hint.Dispose(); caps.Dispose(); };
            }
            catch (Exception) { }
        }

        private static string Tekst(string sleutel, string terugval)
        {
            try
            {
                var s = FB.trkw(sleutel);
                // An empty translation or "*" counts as missing and yields the fallback.
                return string.IsNullOrEmpty(s) || s == "*" ? terugval : s;
            }
            catch (Exception) { return terugval; }
        }
    }
}
