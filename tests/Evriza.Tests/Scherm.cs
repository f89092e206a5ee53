using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Evriza.Tests
{
    /// <summary>
    /// Runs a GUI program of the suite in this process through its own Main (from bin/, with its arguments) and drives
    /// its window step by step on the UI thread. Every other window that opens (a message, a dialog, the error window)
    /// is read and closed; their texts come back.
    /// </summary>
    static class Scherm
    {
        /// <summary>Answers for the next modal windows that open (a dialog of the program, a message), in order: each
        /// gets its window on the UI thread instead of being read and closed.</summary>
        public static readonly Queue<Action<Form>> Antwoorden = new Queue<Action<Form>>();

        /// <summary>
        /// Without named answers every other window is closed as soon as it shows, and steps go on
        /// running even while a dialog of the program is up.
        /// </summary>
        public static List<string> Draai(string exe, string argumenten, params Action<Form>[] stappen)
        {
            return Draai(exe, argumenten, new Dictionary<string, Action<Form>>(), stappen);
        }

        /// <summary>As Draai; a window whose type is named in <paramref name="antwoorden"/> (a dialog of the program itself,
        /// Mono's MessageBoxForm) is answered by its action instead of closed, and no step runs while a dialog is up.</summary>
        public static List<string> Draai(string exe, string argumenten, Dictionary<string, Action<Form>> antwoorden, params Action<Form>[] stappen)
        {
            // LoadFrom takes the program from bin/, so its dependencies resolve from there.
            Assembly programma = Assembly.LoadFrom(System.IO.Path.Combine(Programma.Bin, exe));
            var anderen = new List<string>();
            var gezien = new HashSet<Form>();
            Exception fout = null;
            int stap = 0, tikken = 0;
            // two timers: one tick does not start while the same timer's tick runs (a step waiting on a dialog)
            var wachter = new Timer { Interval = 300 };
            // Each window is handled once: gezien.Add is false for a form already seen. Queued
            // answers go first and only to modal windows.
            wachter.Tick += (s, e) =>
            {
                // The list is copied because closing a form changes Application.OpenForms while it
                // is being walked.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    if (f.Visible && f.Modal && Antwoorden.Count > 0 && gezien.Add(f))
                    {
                        Action<Form> antwoord = Antwoorden.Dequeue();
                        // The queued answer is posted, so this tick returns before the answer can
                        // block. The first error is kept and later ones are dropped.
                        f.BeginInvoke((Action)(() => { try { antwoord(f); } catch (Exception ex) { fout = fout ?? ex; f.Close(); } }));
                    }
                    else if (f.Visible && (f.GetType().Assembly != programma || antwoorden.ContainsKey(f.GetType().Name)) && gezien.Add(f))
                    {
                        anderen.Add(Tekst(f));
                        Action<Form> antwoord;
                        // A named answer runs inside this tick. If it opens a modal window, this
                        // timer stops ticking until that window closes, so such answers post their
                        // work with BeginInvoke.
                        if (antwoorden.TryGetValue(f.GetType().Name, out antwoord)) antwoord(f);
                        else f.Close();
                    }
                // 600 ticks of 300 ms is 180 s. After that, every tick closes all windows.
                if (++tikken > 600) foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close();   // never hang
                // At 650 ticks (195 s) the message loop that Main started is ended.
                if (tikken > 650) Application.ExitThread();   // not even when the program's window never showed
            };
            var klok = new Timer { Interval = 300 };
            klok.Tick += (s, e) =>
            {
                // The main window is the first visible form from the program's own assembly.
                Form hoofd = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.GetType().Assembly == programma);
                // with named answers: not while a dialog is up (a question the window asks while it loads, a dialog a step opened)
                if (hoofd == null || antwoorden.Count > 0 && Application.OpenForms.Cast<Form>().Any(f => f != hoofd && f.Visible && (f.Modal || f.GetType().Name == "MessageBoxForm"))) return;
                // One step runs per tick. After the last step the main window is closed, which
                // lets Main return. stap is raised before the step runs, so a failing step is
                // still counted.
                try { if (stap < stappen.Length) stappen[stap++](hoofd); else hoofd.Close(); }
                catch (Exception ex) { fout = fout ?? ex; hoofd.Close(); }
            };
            // Answers left queued by an earlier run would otherwise go to this program's first
            // modal window.
            Antwoorden.Clear();
            wachter.Start();
            klok.Start();
            // Main runs its message loop on this thread, which is why both timers tick here.
            // Arguments are split on spaces, so no argument can contain a space.
            try { programma.EntryPoint.Invoke(null, new object[] { argumenten.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) }); }
            finally { klok.Dispose(); wachter.Dispose(); }
            // stap is the 1-based number of the step that failed, or the number of steps started
            // if an answer failed.
            if (fout != null) throw new Exception(exe + ": step " + stap + " failed", fout);
            return anderen;
        }

        /// <summary>Presses the first button of a message box or dialog with one of these texts (Mono's message box: "Yes", "OK").</summary>
        public static void Knop(Form venster, params string[] teksten)
        {
            // "&" is stripped because it marks a mnemonic in button texts. First throws when no
            // button matches.
            Alle(venster).OfType<Button>().First(b => teksten.Contains(b.Text.Replace("&", ""))).PerformClick();
        }

        /// <summary>The texts of a window: its title, its controls' and, in a message box of Mono (which draws it itself), the message.</summary>
        public static string Tekst(Form f)
        {
            // msgbox_text is a private field of Mono's MessageBoxForm. On any other form the
            // lookup gives null and no message is added.
            string bericht = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f) as string;
            return string.Join("\n", new[] { f.Text }.Concat(Alle(f).Select(c => c.Text)).Concat(bericht == null ? new string[0] : new[] { bericht }));
        }

        /// <summary>
        /// Depth-first: each control comes before its own children.
        /// </summary>
        public static IEnumerable<Control> Alle(Control c) { return c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(Alle(k))); }

        /// <summary>A control (or other field) of the window by its name in the code.</summary>
        public static T Veld<T>(object venster, string naam)
        {
            // A name that is not a field of the window gives a NullReferenceException rather than
            // a clear message.
            return (T)venster.GetType().GetField(naam, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(venster);
        }

        /// <summary>Raises a control's event as the user does (OnDragDrop, OnDoubleClick, OnLeave ...); an error in the
        /// program's handler goes where the message loop sends it, to Application.ThreadException.</summary>
        public static void Doe(Control c, string methode, EventArgs e)
        {
            MethodInfo m = null;
            // Walks up the base types until one declares the method with exactly e's type. If none
            // does, t becomes null and the loop throws.
            for (Type t = c.GetType(); m == null; t = t.BaseType)
                m = t.GetMethod(methode, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, new[] { e.GetType() }, null);
            // Invoke wraps the handler's error, so its inner exception is passed on as the message
            // loop would pass it.
            try { m.Invoke(c, new object[] { e }); }
            catch (TargetInvocationException ex) { Application.OnThreadException(ex.InnerException); }
        }

        /// <summary>Answers a file dialog (Mono's open or save dialog) with this path, as typed in and confirmed.</summary>
        public static Action<Form> Bestand(string pad)
        {
            return f =>
            {
                // The editable combo box is the file name field.
                Alle(f).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = pad;
                Knop(f, "Open", "Save");
            };
        }

        /// <summary>Calls a method of the program's own (by name and number of arguments), as its buttons and menu items do.</summary>
        public static object Roep(object o, string naam, params object[] args)
        {
            // With overloads of the same parameter count, whichever GetMethods lists first is
            // called.
            return o.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .First(m => m.Name == naam && m.GetParameters().Length == args.Length).Invoke(o, args);
        }

        /// <summary>Drops files and folders on a control, as from the file manager.</summary>
        public static void Laat(Control doel, params string[] paden)
        {
            Doe(doel, "OnDragDrop", new DragEventArgs(new DataObject(DataFormats.FileDrop, paden), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        }
    }
}
