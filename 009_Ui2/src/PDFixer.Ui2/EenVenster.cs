/*
 * Keeps one window per user and session by handing the files of a later start to the running
 * window over a named pipe. Both sides derive the pipe name with PijpNaam. StuurNaarLopende sends
 * a 4-byte length plus newline-separated UTF-8 paths and waits for a one-byte reply. Luister's
 * background thread serves one client per loop and posts the paths to the UI thread, where Ontvang
 * opens them. The loop runs until FormClosed sets _dicht.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PDFixer.Ui2
{
    // Zorgt ervoor dat maar één PDFixer-venster open is.
    internal static class EenVenster
    {
        /// <summary>
        /// Written by the FormClosed handler on the UI thread and read by the listener thread;
        /// volatile so that thread sees the change without a lock.
        /// </summary>
        private static volatile bool _dicht;

        /// <summary>
        /// Hashes the lowercased user, session id and entry assembly name with SHA-256, so the
        /// sender and listener reach the same name without sharing state.
        /// </summary>
        private static string PijpNaam()
        {
            // Per gebruiker, per sessie — een ander account op dezelfde pc draait zijn eigen venster.
            string gebruiker = Environment.UserDomainName + "\\" + Environment.UserName;
            // If the session id or assembly name cannot be read, the fixed fallbacks still give
            // the same name on both sides.
            int sessie = 0;
            try { sessie = Process.GetCurrentProcess().SessionId; } catch { }
            string naam = "PDFixer";
            try { naam = Assembly.GetEntryAssembly().GetName().Name; } catch { }
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(
                    gebruiker.ToLowerInvariant() + "|" + sessie + "|" + naam));
                // Only 8 of the 32 hash bytes are used; BitConverter writes them as dash-separated
                // hex pairs, so removing the dashes leaves 16 hex characters.
                return "PDFixer-venster-" + BitConverter.ToString(hash, 0, 8).Replace("-", "");
            }
        }

        // Geeft de paden door aan een al lopend venster. True als dat gelukt is.
        internal static bool StuurNaarLopende(IList<string> paden)
        {
            // Nothing to send counts as not handed over, and the pipe is never opened.
            if (paden == null || paden.Count == 0) return false;
            try
            {
                using (var pijp = new NamedPipeClientStream(".", PijpNaam(), PipeDirection.InOut))
                {
                    // With no listener, Connect throws TimeoutException after 800 ms; the catch
                    // below turns that into false.
                    pijp.Connect(800);

                    // Geef het venster van dit proces toestemming zich op de voorgrond te zetten.
                    int serverPid;
                    try
                    {
                        // Windows only lets a process take the foreground with permission, so the
                        // listening process's pid is looked up and allowed to call
                        // SetForegroundWindow in Ontvang.
                        if (GetNamedPipeServerProcessId(pijp.SafePipeHandle.DangerousGetHandle(), out serverPid))
                            AllowSetForegroundWindow(serverPid);
                    }
                    catch (Exception ex) when (GeenWindows(ex)) { }

                    byte[] bytes = Encoding.UTF8.GetBytes(string.Join("\n", paden));
                    // The length prefix uses BitConverter's machine byte order, which is what the
                    // listener's ToInt32 expects. Example: "a.pdf\nb.pdf" is 11 bytes, sent as
                    // prefix 11 and then those 11 bytes.
                    pijp.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
                    pijp.Write(bytes, 0, bytes.Length);
                    pijp.Flush();

                    // Wacht tot het venster ontvangst bevestigt.
                    var bevestiging = new byte[1];
                    // BeginRead with a wait handle adds a 3-second limit to the reply; no reply in
                    // time returns false.
                    IAsyncResult klaar = pijp.BeginRead(bevestiging, 0, 1, null, null);
                    if (!klaar.AsyncWaitHandle.WaitOne(3000)) return false;
                    // Succeeds only if exactly one byte arrived and it is 1.
                    return pijp.EndRead(klaar) == 1 && bevestiging[0] == 1;   // 0: het venster sloot net en nam niets over
                }
            }
            catch (TimeoutException) { return false; }
            catch (Exception ex)
            {
                Ui2Log.Fout("doorgeven aan lopend venster", ex);
                return false;
            }
        }

        // Luistert in het venster naar volgende starts; elk ontvangt eigen pad(en).
        internal static void Luister(ShellForm venster)
        {
            // Closing the form stops the listener at its next loop check.
            venster.FormClosed += (s, e) => { _dicht = true; };

            var thread = new Thread(() =>
            {
                string naam = PijpNaam();
                while (!_dicht && !venster.IsDisposed)
                {
                    NamedPipeServerStream server;
                    try
                    {
                        // Only one instance may exist. An IOException here ends the listener
                        // without logging.
                        server = new NamedPipeServerStream(naam, PipeDirection.InOut, 1);
                    }
                    catch (IOException) { return; }
                    catch (Exception ex)
                    {
                        Ui2Log.Fout("luisteren naar volgende start", ex);
                        return;
                    }

                    try
                    {
                        using (server)
                        {
                            // Blocks until a sender connects. Each `continue` below disposes this
                            // instance through the using block, and the loop creates a fresh one.
                            server.WaitForConnection();
                            byte[] lengte = new byte[4];
                            if (!Lees(server, lengte)) continue;
                            int n = BitConverter.ToInt32(lengte, 0);
                            // Zero, negative or more than 1,048,576 bytes drops the connection
                            // with no reply, so the sender reports false.
                            if (n <= 0 || n > 1 << 20) continue;
                            byte[] buffer = new byte[n];
                            if (!Lees(server, buffer)) continue;

                            var paden = new List<string>();
                            foreach (string regel in Encoding.UTF8.GetString(buffer)
                                .Split(new char[] { '\n' }))
                            {
                                // Trimming removes a trailing '\r' and surrounding spaces. Blank
                                // lines are skipped.
                                if (regel.Trim().Length > 0) paden.Add(regel.Trim());
                            }

                            bool ontvangen = false;
                            if (paden.Count > 0 && !_dicht && !venster.IsDisposed)
                            {
                                try
                                {
                                    // BeginInvoke only queues Ontvang and returns, so a reply of 1
                                    // means the paths were handed to the UI thread, not that files
                                    // opened.
                                    venster.BeginInvoke((Action)(() => Ontvang(venster, paden)));
                                    ontvangen = true;
                                }
                                catch (InvalidOperationException) { /* venster sluit net */ }
                            }
                            // Bevestig pas nadat het venster de paden heeft overgenomen.
                            server.WriteByte(ontvangen ? (byte)1 : (byte)0);
                            server.Flush();
                            // Waits until the sender has read the reply byte before the pipe is
                            // disposed.
                            try { server.WaitForPipeDrain(); }
                            catch (PlatformNotSupportedException) { } // Mono buiten Windows: de bevestiging is al verstuurd
                        }
                    }
                    catch (IOException)
                    {
                        // De nieuwe start bracht niets of viel weg; wachten op de volgende.
                    }
                    catch (Exception ex)
                    {
                        Ui2Log.Fout("luisteren naar volgende start", ex);
                        // Pauses after an unexpected error so repeated failures do not spin the
                        // CPU.
                        Thread.Sleep(1000); // niet in een harde lus blijven draaien
                    }
                }
            });
            // A background thread does not keep the process alive after the window closes.
            thread.IsBackground = true;
            thread.Name = "PDFixer één venster";
            thread.Start();
        }

        /// <summary>
        /// Read may return fewer bytes than asked, so it loops. It returns false if the stream ends
        /// before the buffer is full.
        /// </summary>
        private static bool Lees(Stream s, byte[] buffer)
        {
            int gelezen = 0;
            while (gelezen < buffer.Length)
            {
                int n = s.Read(buffer, gelezen, buffer.Length - gelezen);
                if (n <= 0) return false;
                gelezen += n;
            }
            return true;
        }

        // Draait op de UI-thread.
        private static void Ontvang(ShellForm venster, List<string> paden)
        {
            if (venster.IsDisposed) return;

            // Een modaal dialoogvenster staat in de weg: wie daarnaast een PDF opent,
            // moet gewoon worden meegenomen. We wachten kort tot het dialoog weer weg is.
            if (!Bedienbaar(venster))
            {
                // Polls every 500 ms on the UI thread while the paths wait in the closure. Once
                // the window is enabled again or disposed, the timer is disposed and Ontvang
                // re-runs; it returns at once if the window is disposed.
                var t = new System.Windows.Forms.Timer { Interval = 500 };
                t.Tick += (s, e) =>
                {
                    if (venster.IsDisposed || Bedienbaar(venster))
                    {
                        t.Dispose();
                        Ontvang(venster, paden);
                    }
                };
                t.Start();
                return;
            }

            // A hidden window is not brought forward, but its files are still opened below.
            if (venster.Visible)
            {
                if (venster.WindowState == FormWindowState.Minimized)
                    venster.WindowState = FormWindowState.Normal;
                venster.Activate();
                try { SetForegroundWindow(venster.Handle); }
                catch (Exception ex) when (GeenWindows(ex)) { }
            }

            foreach (string pad in paden)
            {
                // Only existing files ending in ".pdf", in any case, are opened; for example
                // "Doc.PDF" qualifies and "doc.txt" is skipped silently.
                if (pad.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(pad))
                    venster.OpenBestand(pad);
            }
        }

        // Buiten Windows (Mono) ontbreken deze user32/kernel32-functies; het doorgeven werkt dan zonder.
        private static bool GeenWindows(Exception ex)
        {
            return ex is DllNotFoundException || ex is EntryPointNotFoundException;
        }

        private static bool Bedienbaar(Form venster)
        {
            // Windows disables the owner window while a modal dialog is shown. Without user32, the
            // form's Enabled property is used instead.
            try { return IsWindowEnabled(venster.Handle); }
            catch (Exception ex) when (GeenWindows(ex)) { return venster.Enabled; }
        }

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int processId);

        [DllImport("kernel32.dll")]
        private static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out int processId);

        [DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
