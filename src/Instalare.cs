/*
 * Installs, updates, repairs and removes the program for the current user, and coordinates with an
 * already running copy. A named mutex marks the running instance. Other callers probe that mutex
 * with a zero timeout, or signal the named stop event and wait for the mutex to be released. If
 * the wait runs out, they kill same-path processes. Installation stops the old copy and holds the
 * mutex while the executable is copied. It then writes the Run value, the per-minute scheduled
 * task and the Desktop shortcut, and releases the mutex before launching the installed copy.
 * Repara restores missing autostart entries. Dezinstaleaza undoes everything, including the
 * program folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VanzariPrint
{
    internal static class Instalare
    {
        /// <summary>
        /// The HKCU Run key; values under it start programs when this user logs on.
        /// </summary>
        private const string RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";

        // ---- cine merge: un mutex în Local\; cine îl deține, rulează ----

        public static bool IaMutex(Mutex m, int ms)
        {
            // An abandoned mutex still hands ownership to the waiting thread, so it is counted as
            // acquired.
            try { return m.WaitOne(ms); }
            catch (AbandonedMutexException) { return true; }
        }

        public static void Semnaleaza(string nume)
        {
            EventWaitHandle ev;
            // If no running copy created the stop event, nothing is signalled and no error is
            // raised.
            if (EventWaitHandle.TryOpenExisting(nume, out ev))
                using (ev) ev.Set();
        }

        /// <summary>Rulează deja programul? (doar o sondă: mutexul nu rămâne ținut)</summary>
        public static bool Merge(Optiuni opt)
        {
            using (Mutex m = new Mutex(false, opt.NumeMutex))
            {
                // With a zero timeout, failing to take the mutex means another process holds it,
                // so the program is running.
                if (!IaMutex(m, 0)) return true;
                // Released at once, so the probe never leaves the mutex owned.
                m.ReleaseMutex();
                return false;
            }
        }

        // ---- oprirea cerută pe bune ----

        /// <summary>
        /// Cere programului rulant să iasă (semnal + așteptare pe mutex), cu oprire forțată ca rezervă. True dacă s-a oprit.
        /// </summary>
        public static bool OpresteRulant(Optiuni opt, int ms)
        {
            using (Mutex m = new Mutex(false, opt.NumeMutex))
            {
                // Taking it immediately means no instance holds it, so the result is true and
                // nothing is signalled.
                if (IaMutex(m, 0)) { m.ReleaseMutex(); return true; } // n-am intrat — nu era nimic de oprit

                Jurnal.Scrie("îi cer programului pornit să se oprească");
                Semnaleaza(opt.NumeOpreste);
                // After the stop signal, the running copy has up to ms milliseconds to release the
                // mutex. The mutex is given back before the 300 ms pause and the return.
                if (IaMutex(m, ms)) { m.ReleaseMutex(); Thread.Sleep(300); return true; }
            }
            // n-a răspuns la timp: oprirea forțată după cale
            int ucis = OmoaraDupaCale(opt.ExeInstalat);
            Jurnal.Scrie("programul pornit n-a răspuns — oprit forțat (" + ucis + ")");
            Thread.Sleep(700);
            // After killing and a 700 ms pause, success means a fresh probe finds the mutex free.
            return !Merge(opt);
        }

        /// <summary>
        /// Oprirea programului rulant și ținerea mutexului de-a lungul schimbării fișierului (instalare/dezinstalare).
        /// Întoarce mutexul ținut, sau null dacă nu merge.
        /// </summary>
        public static Mutex OpresteSiTine(Optiuni opt, int ms)
        {
            // Follows the same steps as OpresteRulant, but on success the mutex stays owned and is
            // returned. The caller must give it back through ElibereazaMutex. After a forced kill
            // there is one extra 5000 ms wait for the mutex.
            Mutex m = new Mutex(false, opt.NumeMutex);
            try
            {
                if (IaMutex(m, 0)) return m;
                Jurnal.Scrie("îi cer programului pornit să se oprească");
                Semnaleaza(opt.NumeOpreste);
                if (IaMutex(m, ms)) { Thread.Sleep(300); return m; }

                int ucis = OmoaraDupaCale(opt.ExeInstalat);
                Jurnal.Scrie("programul pornit n-a răspuns — oprit forțat (" + ucis + ")");
                if (IaMutex(m, 5000)) { Thread.Sleep(700); return m; }
            }
            catch (Exception e) { Jurnal.Scrie("oprirea programului pornit: " + e.Message); }
            // Every path that did not return an owned mutex ends here, including exceptions. The
            // handle is disposed without a release.
            m.Dispose();
            return null;
        }

        /// <summary>
        /// Takes the variable by ref and sets it to null, so a second call, or a call with null,
        /// returns at once. A failing release is ignored before disposing.
        /// </summary>
        public static void ElibereazaMutex(ref Mutex m)
        {
            if (m == null) return;
            try { m.ReleaseMutex(); } catch { }
            m.Dispose();
            m = null;
        }

        /// <summary>Omoară instanțele rulant din calea dată (oprirea forțată pe bază de cale).</summary>
        private static int OmoaraDupaCale(string exe)
        {
            int ucis = 0;
            // The current process is skipped, so an installer running from the installed path does
            // not kill itself.
            int eu = Process.GetCurrentProcess().Id;
            // Only processes named VanzariPrint are checked. Among those, only ones whose main
            // module path matches exe are killed. A process whose MainModule cannot be read throws
            // and is skipped by the empty catch.
            foreach (Process p in Process.GetProcessesByName("VanzariPrint"))
            {
                try
                {
                    if (p.Id != eu && Fisiere.Acelasi(p.MainModule.FileName, exe))
                    {
                        p.Kill();
                        p.WaitForExit(5000);
                        ucis++;
                    }
                }
                catch { }
                finally { p.Dispose(); }
            }
            // The count of processes killed; it is logged by both callers.
            return ucis;
        }

        // ---- instalare nouă / actualizare, același lucru ----

        public static int InstaleazaSiPorneste(Optiuni opt, string eu)
        {
            List<string> greseli = new List<string>();
            // A non-null refusal stops the install before anything is touched and gives exit code
            // 2.
            string refuz = opt.ProbaNeizolata();      // o probă, dar fișier real — nu, nu atinge nimic real
            if (refuz != null) { Consola.Eroare("n-a mers: " + refuz); return 2; }

            Jurnal.Scrie("instalez / actualizez din " + eu + (opt.Proba ? " (probă, până la " + opt.ExpiraText + ")" : string.Empty));

            Mutex pastram = null;  // ținut în timpul copierii — altfel îl prindem în fugă
            try
            {
                Directory.CreateDirectory(opt.Baza);
                // Waits up to 90 seconds for the old copy to exit. The returned mutex stays owned
                // through the copy.
                pastram = OpresteSiTine(opt, 90000);
                if (pastram == null)
                    throw new IOException("programul vechi nu se oprește");
                Copiaza(eu, opt.ExeInstalat);
                Fisiere.ScoateSemnulDeDescarcare(opt.ExeInstalat);
            }
            catch (Exception e)
            {
                // On any failure the held mutex is given back, the error is logged and printed,
                // and exit code 1 is returned. A message box appears only outside a sample run.
                ElibereazaMutex(ref pastram);
                string m = "Nu pot pune programul în " + opt.Baza + ":\n" + e.Message;
                Jurnal.Scrie("instalarea n-a mers: " + e.Message);
                Consola.Eroare(m);
                if (!opt.Proba) Ferestre.Eroare(m);
                return 1;
            }

            string er;
            // The three registrations are independent. Each failure is collected, and none of them
            // undoes the installed copy.
            if (!RunScrie(opt, out er)) greseli.Add("pornirea cu Windows: " + er);
            if (!SarcinaCreeaza(opt, out er)) greseli.Add("sarcina programată: " + er);
            if (!ScurtaturaCreeaza(opt, out er)) greseli.Add("scurtătura de pe Desktop: " + er);

            // legat: pornește cu fereastra de stare (la probă, ascuns)
            Config cfg = Config.Citeste(opt.FisierConfig);
            // A bound config starts the new copy with --stare, or with --ascuns during a sample
            // run. An unbound config adds no start flag.
            string pornire = cfg.Legat ? (opt.Proba ? "--ascuns" : "--stare") : string.Empty;

            // Released before the launch, because otherwise the new process would find the mutex
            // held as if another copy were running.
            ElibereazaMutex(ref pastram);
            try
            {
                // Trim removes the leading space left when the start flag is empty.
                ProcessStartInfo si = new ProcessStartInfo(opt.ExeInstalat, (pornire + opt.ArgumenteDePurtat()).Trim());
                si.UseShellExecute = false;
                si.WorkingDirectory = opt.Baza;
                Consola.NuDaMaiDeparte();
                Process.Start(si).Dispose();
            }
            catch (Exception e) { greseli.Add("pornirea: " + e.Message); }

            Jurnal.Scrie("instalat în " + opt.ExeInstalat + (greseli.Count > 0 ? "; probleme: " + string.Join("; ", greseli) : string.Empty));
            Consola.Scrie("instalat: " + opt.ExeInstalat);
            foreach (string g in greseli) Consola.Eroare("problemă: " + g);
            if (greseli.Count > 0 && !opt.Proba)
                Ferestre.Atentie("Programul e instalat, dar:\n\n" + string.Join("\n", greseli) + "\n\nMerge și așa cât e pornit; detaliile sunt în " + opt.FisierJurnal);
            // Returns 0 even when some registrations failed; those failures are only reported.
            return 0;
        }

        private static void Copiaza(string din, string la)
        {
            // Nothing is copied when source and target are the same file, for example when running
            // from the install folder.
            if (Fisiere.Acelasi(din, la)) return;
            Exception e = null;
            // Up to 40 attempts, 250 ms apart, so about 10 seconds. Only IO and access errors are
            // retried; any other exception escapes at once. After the last attempt, the last
            // caught error is thrown.
            for (int i = 0; i < 40; i++)
            {
                try { File.Copy(din, la, true); return; }
                catch (IOException ex) { e = ex; }
                catch (UnauthorizedAccessException ex) { e = ex; }
                Thread.Sleep(250);
            }
            throw e;
        }

        /// <summary>
        /// Strânge ce-a pus o probă: sarcina programată, valoarea din Run și scurtătura.
        /// </summary>
        public static void CurataProba(Optiuni opt)
        {
            string refuz = opt.ProbaNeizolata();
            // Cleanup runs only in a sample run that is isolated, since a non-isolated sample
            // refused to install anything.
            if (!opt.Proba || refuz != null)       // o probă pe fișier real n-a pus nimic — n-are ce strânge
            {
                // The skip is logged when this is not a sample run, or when any of the Sarcina,
                // Run or Desktop options is set.
                if (!opt.Proba || opt.Sarcina != null || opt.Run != null || opt.Desktop != null)
                    Jurnal.Scrie("strânsul probei sărit: " + (refuz ?? "nu e o probă"));
                return;
            }
            List<string> gresite = new List<string>();
            string er;
            if (!SarcinaSterge(opt, out er)) gresite.Add("sarcina: " + er);
            if (!RunSterge(opt, out er)) gresite.Add("Run: " + er);
            // A shortcut that cannot be deleted is recorded instead of stopping the cleanup.
            try { if (File.Exists(opt.Scurtatura)) File.Delete(opt.Scurtatura); }
            catch (Exception e) { gresite.Add("scurtătura: " + e.Message); }
            Jurnal.Scrie(gresite.Count == 0
                ? "proba s-a strâns singură: sarcina „" + opt.NumeSarcina + "”, Run „" + opt.NumeRun + "” și scurtătura nu mai sunt"
                : "proba nu s-a putut strânge de tot: " + string.Join("; ", gresite));
        }

        /// <summary>
        /// Reface pornirea cu Windows dacă valoarea din Run lipsește sau s-a schimbat, și sarcina programată dacă lipsește.
        /// </summary>
        public static void Repara(Optiuni opt)
        {
            try
            {
                string er;
                // Built exactly as RunScrie writes it, so a plain string comparison detects any
                // change in path or arguments.
                string comanda = Optiuni.Q(opt.ExeInstalat) + " --ascuns" + opt.ArgumenteDePurtat();
                string valoare = null;
                using (RegistryKey runk = Registry.CurrentUser.OpenSubKey(RUN))
                    if (runk != null) valoare = runk.GetValue(opt.NumeRun) as string;
                // A missing key or value gives null, which never equals the command, so the value
                // is rewritten.
                if (valoare != comanda)
                {
                    if (RunScrie(opt, out er))
                        Jurnal.Scrie("pornirea cu Windows refăcută");
                    else
                        Jurnal.Scrie("pornirea cu Windows nu se poate reface: " + er);
                }
                // The task is recreated only when schtasks cannot find it; its contents are not
                // compared.
                if (!SarcinaExista(opt.NumeSarcina))
                {
                    if (SarcinaCreeaza(opt, out er))
                        Jurnal.Scrie("sarcina „" + opt.NumeSarcina + "” refăcută");
                    else
                        Jurnal.Scrie("sarcina „" + opt.NumeSarcina + "” nu se poate reface: " + er);
                }
            }
            catch (Exception e) { Jurnal.Scrie("verificarea pornirii cu Windows: " + e.Message); }
        }

        // ---- pornirea la autentificare: cheia Run ----

        private static bool RunScrie(Optiuni opt, out string er)
        {
            er = null;
            try
            {
                // CreateSubKey opens the key or creates it if it is missing. The value is the
                // quoted exe, then --ascuns, then the carried arguments.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RUN))
                    k.SetValue(opt.NumeRun, Optiuni.Q(opt.ExeInstalat) + " --ascuns" + opt.ArgumenteDePurtat());
                return true;
            }
            catch (Exception e) { er = e.Message; return false; }
        }

        private static bool RunSterge(Optiuni opt, out string er)
        {
            er = null;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RUN, true))
                    if (k != null && k.GetValue(opt.NumeRun) != null) k.DeleteValue(opt.NumeRun);
                return true;
            }
            catch (Exception e) { er = e.Message; return false; }
        }

        // ---- pornirea la 1 minut: sarcina programată ----

        public static bool SarcinaExista(string nume)
        {
            string e;
            // schtasks exits with 0 only when the task exists. Any other code, including "not
            // found", gives false.
            return Ruleaza(Schtasks, "/Query /TN " + Optiuni.Q(nume), out e) == 0;
        }

        private static string Schtasks
        {
            // A full path under the system directory, so PATH is not searched.
            get { return Path.Combine(Environment.SystemDirectory, "schtasks.exe"); }
        }

        private static bool SarcinaCreeaza(Optiuni opt, out string er)
        {
            er = null;
            // A GUID in the name keeps parallel runs from sharing the XML file. The file is
            // deleted in finally whatever happens.
            string xf = Path.Combine(Path.GetTempPath(), "VanzariPrint-sarcina-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                string cont = WindowsIdentity.GetCurrent().Name;
                // The task's start boundary is one minute from now.
                DateTime acum = DateTime.Now.AddMinutes(1);   // începutul sarcinii
                string expira = string.Empty, stergere = string.Empty;
                if (opt.Proba && opt.Expira != null)
                {
                    DateTime fined = opt.Expira.Value.ToLocalTime();   // Task Scheduler XML n-acceptă 'Z'
                    // Example: if the sample's expiry has already passed, the end boundary becomes
                    // start plus 30 seconds.
                    if (fined < acum.AddSeconds(30)) fined = acum.AddSeconds(30);   // sarcina XML nu admite End < Start
                    expira = "<EndBoundary>" + fined.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + "</EndBoundary>";
                    // PT0S asks Task Scheduler to delete the task as soon as it has expired.
                    stergere = "<DeleteExpiredTaskAfter>PT0S</DeleteExpiredTaskAfter>";
                }
                // The time trigger repeats every minute with no duration, so it runs indefinitely.
                // IgnoreNew skips a run while the previous one is still going. An
                // ExecutionTimeLimit of PT0S removes the time limit. InteractiveToken runs the
                // task only in the logged-on user's session. Every inserted value is escaped with
                // SecurityElement.Escape.
                string xml = "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n"
                    + "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n"
                    + "  <RegistrationInfo><Description>VANZARI print: repornește programul calculatorului de print dacă s-a oprit (o dată pe minut).</Description></RegistrationInfo>\r\n"
                    + "  <Triggers><TimeTrigger><Repetition><Interval>PT1M</Interval><StopAtDurationEnd>false</StopAtDurationEnd></Repetition>"
                    + "<StartBoundary>" + acum.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + "</StartBoundary>" + expira + "<Enabled>true</Enabled></TimeTrigger></Triggers>\r\n"
                    + "  <Principals><Principal id=\"Author\"><UserId>" + SecurityElement.Escape(cont) + "</UserId><LogonType>InteractiveToken</LogonType><RunLevel>LeastPrivilege</RunLevel></Principal></Principals>\r\n"
                    + "  <Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>"
                    + "<StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><AllowHardTerminate>true</AllowHardTerminate><StartWhenAvailable>true</StartWhenAvailable>"
                    + "<RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable><IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd><RestartOnIdle>false</RestartOnIdle></IdleSettings>"
                    + "<AllowStartOnDemand>true</AllowStartOnDemand><Enabled>true</Enabled><Hidden>false</Hidden><RunOnlyIfIdle>false</RunOnlyIfIdle><WakeToRun>false</WakeToRun>" + stergere
                    + "<ExecutionTimeLimit>PT0S</ExecutionTimeLimit><Priority>7</Priority></Settings>\r\n"
                    + "  <Actions Context=\"Author\"><Exec><Command>" + SecurityElement.Escape(opt.ExeInstalat) + "</Command>"
                    + "<Arguments>" + SecurityElement.Escape(("--ascuns" + opt.ArgumenteDePurtat()).Trim()) + "</Arguments>"
                    + "<WorkingDirectory>" + SecurityElement.Escape(opt.Baza) + "</WorkingDirectory></Exec></Actions>\r\n</Task>\r\n";
                // Encoding.Unicode is UTF-16, which matches the encoding declared in the XML
                // header.
                File.WriteAllText(xf, xml, Encoding.Unicode);
                string iesire;
                // /F replaces an existing task of the same name, so reinstalling overwrites it. On
                // failure, the error is the combined output of schtasks.
                int cod = Ruleaza(Schtasks, "/Create /F /TN " + Optiuni.Q(opt.NumeSarcina) + " /XML " + Optiuni.Q(xf), out iesire);
                if (cod != 0) { er = iesire.Trim(); return false; }
                return true;
            }
            catch (Exception e) { er = e.Message; return false; }
            finally { try { File.Delete(xf); } catch { } }
        }

        private static bool SarcinaSterge(Optiuni opt, out string er)
        {
            er = null;
            // A task that does not exist counts as removed.
            if (!SarcinaExista(opt.NumeSarcina)) return true;
            string iesire;
            if (Ruleaza(Schtasks, "/Delete /F /TN " + Optiuni.Q(opt.NumeSarcina), out iesire) == 0) return true;
            er = iesire.Trim();
            return false;
        }

        // ---- scurtătura: pe Desktop ----

        private static bool ScurtaturaCreeaza(Optiuni opt, out string er)
        {
            er = null;
            object sh = null, link = null;   // null: WScript.Shell or the .lnk shortcut object never got created
            try
            {
                Directory.CreateDirectory(opt.DirDesktop);
                // The shortcut is made through late-bound COM on the WScript.Shell ProgID. Each
                // property is set by InvokeMember, and Save writes the .lnk file.
                Type tip = Type.GetTypeFromProgID("WScript.Shell");
                sh = Activator.CreateInstance(tip);
                link = tip.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[] { opt.Scurtatura });
                Type tl = link.GetType();
                tl.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { opt.ExeInstalat });
                // The shortcut opens the status window with --stare and the carried arguments.
                tl.InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { ("--stare" + opt.ArgumenteDePurtat()).Trim() });
                tl.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { opt.Baza });
                // ",0" selects the first icon inside the executable.
                tl.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { opt.ExeInstalat + ",0" });
                tl.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { "Fereastra programului de print VANZARI" });
                tl.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
                return true;
            }
            catch (Exception e) { er = e.InnerException != null ? e.InnerException.Message : e.Message; return false; }
            finally
            {
                // Both COM objects are released in finally, even when creation stopped halfway.
                if (link != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
                if (sh != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sh);
            }
        }

        // ---- comenzile de sistem: cu ieșirea citită, fără fereastră ----

        private static int Ruleaza(string exe, string args, out string iesire)
        {
            ProcessStartInfo si = new ProcessStartInfo(exe, args);
            si.UseShellExecute = false;
            si.CreateNoWindow = true;
            si.RedirectStandardOutput = true;
            si.RedirectStandardError = true;
            try
            {
                // Console tools write in the OEM code page. If that encoding cannot be loaded, the
                // default encodings are kept.
                Encoding enc = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
                si.StandardOutputEncoding = enc;
                si.StandardErrorEncoding = enc;
            }
            catch { }
            using (Process p = Process.Start(si))
            {
                string o1 = p.StandardOutput.ReadToEnd();
                string o2 = p.StandardError.ReadToEnd();
                p.WaitForExit();
                // Standard output and standard error are joined with a space and trimmed. This is
                // the text used in error messages.
                iesire = (o1 + " " + o2).Trim();
                return p.ExitCode;
            }
        }

        // ---- scoaterea de pe calculator ----

        public static int Dezinstaleaza(Optiuni opt)
        {
            string refuz = opt.ProbaNeizolata();
            // A sample run on real files is refused with exit code 2 before the log is opened.
            if (refuz != null) { Consola.Eroare("n-a mers: " + refuz); return 2; }   // o probă pe fișier real — nu dezinstala
            Jurnal.Deschide(opt.FisierJurnal);
            List<string> ramase = new List<string>();
            string er;

            Mutex pastram = OpresteSiTine(opt, 90000);
            // A copy that would not stop is only noted, and removal goes on.
            if (pastram == null) ramase.Add("programul pornit nu s-a oprit");

            // dacă e legat, îi cerem aplicației să scoată calculatorul din listă
            Config cfg = Config.Citeste(opt.FisierConfig);
            // Unbound configs count as already off the list. Bound ones ask the application to
            // remove this computer, and a false result only changes the final report.
            bool scosDePeCont = !cfg.Legat || Agent.SpuneAplicatieiDezleaga(cfg);

            if (!SarcinaSterge(opt, out er)) ramase.Add("sarcina „" + opt.NumeSarcina + "”: " + er);
            if (!RunSterge(opt, out er)) ramase.Add("pornirea cu Windows: " + er);

            ElibereazaMutex(ref pastram);   // sarcina și Run nu mai sunt: nimic nu-l mai repornește

            try { if (File.Exists(opt.Scurtatura)) File.Delete(opt.Scurtatura); }
            catch (Exception e) { ramase.Add("scurtătura: " + e.Message); }

            Jurnal.Deschide(null);   // închidem jurnalul înainte să-i ștergem dosarul (ne ținea singuri)
            string eu = Application.ExecutablePath;
            // The trailing backslash stops a folder such as C:\X from matching a program under
            // C:\XY. The running exe counts as inside Baza only under the exact folder.
            bool sterg = Path.GetFullPath(eu).StartsWith(Path.GetFullPath(opt.Baza) + "\\", StringComparison.OrdinalIgnoreCase);
            if (Directory.Exists(opt.Baza))
            {
                if (sterg)
                {
                    // nu ne putem șterge pe noi înșine: un CMD plecat după ce iese programul face curatul
                    ProcessStartInfo si = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                        "/c ping -n 3 127.0.0.1 >nul & rmdir /s /q " + Optiuni.Q(opt.Baza));
                    si.UseShellExecute = false; si.CreateNoWindow = true;
                    Consola.NuDaMaiDeparte();
                    Process.Start(si).Dispose();
                }
                else
                {
                    Exception e = null;
                    // Up to 20 tries, with a 250 ms pause after each failure. The loop stops as
                    // soon as the folder is gone.
                    for (int i = 0; i < 20 && Directory.Exists(opt.Baza); i++)
                    {
                        try { Directory.Delete(opt.Baza, true); }
                        catch (Exception ex) { e = ex; Thread.Sleep(250); }
                    }
                    if (Directory.Exists(opt.Baza)) ramase.Add("dosarul " + opt.Baza + ": " + (e != null ? e.Message : "?"));
                }
            }

            string raport = ramase.Count == 0
                ? "VANZARI print a fost scos de pe calculator (programul, pornirea cu Windows, sarcina, scurtătura și cheia).\n"
                    + (scosDePeCont ? "A ieșit și din lista din aplicație." : "Aplicația n-a putut afla acum (fără internet?): calculatorul rămâne în listă până îl scoate adminul (Configurare → Calculatoare de print).")
                : "Nu s-a putut scoate tot:\n" + string.Join("\n", ramase);
            if (ramase.Count == 0) Consola.Scrie(raport); else Consola.Eroare(raport);
            // Message boxes appear only outside a sample run; the console report is always
            // printed.
            if (!opt.Proba)
            {
                if (ramase.Count == 0) Ferestre.Info(raport);
                else Ferestre.Atentie(raport);
            }
            // Exit code 1 when anything was left behind.
            return ramase.Count == 0 ? 0 : 1;
        }
    }
}
