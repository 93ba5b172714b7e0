/*
 * Watches one print job in the Windows spooler after it has been sent, polling once a second until
 * it can say whether the sheet came out. Urmareste opens a printer handle. On each pass it reads
 * the job list through Gaseste and the printer status through StareImprimanta, packs both into a
 * Privire, and hands it to an Urmarire that returns the decision. Gaseste pins the job id after
 * the first match, so later passes follow that id. Read failures are retried up to a limit. Any
 * other failure, including a printer that cannot be opened, ends the watch as if the job had
 * printed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace VanzariPrint
{
    // Coada de tipărire din Windows, citită prin winspool (EnumJobs + GetPrinter).
    internal static class CoadaWindows
    {
        /// <summary>
        /// Pause between two passes of the polling loop, in milliseconds.
        /// </summary>
        private const int PAS_MS = 1000;
        private const uint JOB_CONTROL_DELETE = 5;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        /// <summary>
        /// Number of consecutive read failures tolerated. Queue reads rethrow on the eleventh
        /// failure in a row, and printer-state reads fall back to zero state from the eleventh on.
        /// </summary>
        private const int POTICNELI = 10;
        /// <summary>
        /// Returned as the error when the renunta callback asks to stop, because the job's outcome
        /// is then unknown.
        /// </summary>
        public const string INCHIS = "programul de print s-a închis cât aștepta foaia în coada Windows — vezi dacă a ieșit; dacă nu, trimite-o din nou";

        /// <summary>
        /// Minimum gap between two calls of the keep-alive callback tine; at one pass per second it
        /// runs about every 30 passes.
        /// </summary>
        private static readonly TimeSpan TINE = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Every import sets SetLastError, so Marshal.GetLastWin32Error reads the spooler's own
        /// error code after a failed call.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "EnumJobsW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumJobs(IntPtr hPrinter, uint FirstJob, uint NoJobs, uint Level, IntPtr pJob, uint cbBuf, out uint pcbNeeded, out uint pcReturned);

        [DllImport("winspool.drv", EntryPoint = "GetPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetPrinter(IntPtr hPrinter, uint Level, IntPtr pPrinter, uint cbBuf, out uint pcbNeeded);

        [DllImport("winspool.drv", EntryPoint = "SetJobW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetJob(IntPtr hPrinter, uint JobId, uint Level, IntPtr pJob, uint Command);

        // Urmărește lucrarea până iese, până se vede că nu iese ori până se renunță.
        public static bool Urmareste(string imprimanta, string nume, string semn, int pagini, Action tine, Func<bool> renunta, out string eroare)
        {
            // Returns true when the job is judged printed and false with eroare set otherwise;
            // eroare stays null on every true return.
            eroare = null;
            IntPtr h = IntPtr.Zero;
            Stopwatch ceas = Stopwatch.StartNew();
            // Time of the last keep-alive call; starting at zero makes the first call happen once
            // 30 s have passed.
            TimeSpan salutLa = TimeSpan.Zero;
            var urm = new Urmarire(imprimanta, pagini);
            // Zero until Gaseste first matches the job. It is passed by ref and from then on holds
            // the spooler job id used for every later lookup and for deletion.
            uint idLucrare = 0;
            // Last logged status line, so the log only gets a new entry when the status changes.
            string ultimaLinie = null;
            int poticneliCoada = 0;
            int poticneliImprimanta = 0;
            // Printer status and attributes survive between passes, so a failed read can reuse the
            // previous values.
            uint stare = 0;
            uint atribute = 0;
            try
            {
                if (!OpenPrinter(imprimanta, out h, IntPtr.Zero))
                {
                    // Reset so the finally block only closes a handle from a successful open.
                    h = IntPtr.Zero;
                    // Thrown inside the try, so the outer catch logs it and the method reports the
                    // job as printed.
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                while (true)
                {
                    // Checked first on every pass, so a stop request wins even while the queue is
                    // unreadable.
                    if (renunta != null && renunta())
                    {
                        Jurnal.Scrie("„" + nume + "”: programul se închide — nu mai urmăresc foaia în coada Windows; nu știu dacă a ieșit");
                        eroare = INCHIS;
                        return false;
                    }
                    // Seconds since tracking started; Urmarire measures all its deadlines against
                    // this clock.
                    double t = ceas.Elapsed.TotalSeconds;
                    var p = new Privire();
                    JOB_INFO_1 lucrare = new JOB_INFO_1();
                    string text = string.Empty;
                    bool citita = true;
                    try
                    {
                        bool alta;
                        p.InCoada = Gaseste(h, ref idLucrare, nume, semn, out lucrare, out text, out alta);
                        p.AltaSeTipareste = alta;
                        // A successful read resets the count, so only consecutive failures reach
                        // the limit.
                        poticneliCoada = 0;
                    }
                    catch (Win32Exception ex)
                    {
                        // The eleventh consecutive failure escapes to the outer catch, which
                        // reports the job as printed; only the first failure of a run is logged.
                        if (++poticneliCoada > POTICNELI) throw;
                        if (poticneliCoada == 1)
                            Jurnal.Scrie("„" + nume + "”: coada Windows nu se poate citi acum (" + ex.Message.Trim() + " (cod " + ex.NativeErrorCode + ")) — mai încerc");
                        // Skips the decision for this pass, but the keep-alive and the sleep below
                        // still run.
                        citita = false;
                    }
                    if (citita)
                    {
                        if (p.InCoada)
                        {
                            p.StareLucrare = lucrare.Status;
                            // PagesPrinted is clamped to int.MaxValue before the cast, so a huge
                            // unsigned count cannot turn negative.
                            p.PaginiTiparite = (int)Math.Min(lucrare.PagesPrinted, (uint)int.MaxValue);
                        }
                        try
                        {
                            uint s, a;
                            StareImprimanta(h, out s, out a);
                            stare = s;
                            atribute = a;
                            poticneliImprimanta = 0;
                        }
                        catch (Win32Exception ex)
                        {
                            // Marks the state as stale so Urmarire skips its offline-or-paused
                            // verdict for a job that vanished.
                            p.ImprimantaNecunoscuta = true;
                            if (++poticneliImprimanta == 1)
                                Jurnal.Scrie("„" + nume + "”: starea imprimantei nu se poate citi acum (" + ex.Message.Trim() + " (cod " + ex.NativeErrorCode + ")) — țin starea de dinainte");
                            // Logged once when the limit is crossed; from then on the state is
                            // zeroed so old printer faults stop counting as current.
                            if (poticneliImprimanta == POTICNELI + 1)
                                Jurnal.Scrie("„" + nume + "”: starea imprimantei tot nu se poate citi — mă uit doar la lucrare");
                            if (poticneliImprimanta > POTICNELI)
                            {
                                stare = 0;
                                atribute = 0;
                            }
                        }
                        p.StareImprimanta = stare;
                        p.Atribute = atribute;

                        string linie = p.InCoada
                            ? string.Format("lucrarea {0} în coadă, stare 0x{1:X}{2}, {3} pagini tipărite; imprimanta 0x{4:X}, atribute 0x{5:X}{6}",
                                idLucrare, p.StareLucrare, text != string.Empty ? " („" + text + "”)" : string.Empty,
                                p.PaginiTiparite, p.StareImprimanta, p.Atribute,
                                p.AltaSeTipareste ? "; se tipărește altă lucrare" : string.Empty)
                            : string.Format("lucrarea nu e în coadă; imprimanta 0x{0:X}, atribute 0x{1:X}", p.StareImprimanta, p.Atribute);
                        // Comparing the whole formatted line keeps the log to one entry per
                        // distinct state instead of one per second.
                        if (linie != ultimaLinie)
                        {
                            Jurnal.Scrie(string.Format(CultureInfo.InvariantCulture, "„{0}” la {1:0} s: {2}", nume, t, linie));
                            ultimaLinie = linie;
                        }

                        // Urmarire keeps its own history across passes, so the same instance must
                        // see every successful read in order.
                        Hotarare hot = urm.Pas(p, t);
                        if (hot == Hotarare.Iesit)
                        {
                            Jurnal.Scrie(string.Format(CultureInfo.InvariantCulture, "„{0}”: {1} (după {2:0} s)", nume, urm.Cum, t));
                            return true;
                        }
                        if (hot == Hotarare.NuIese)
                        {
                            // A job already gone from the queue cannot be deleted, so only the
                            // reason is returned.
                            if (!p.InCoada)
                            {
                                eroare = urm.Motiv;
                                return false;
                            }
                            // Deletes the job with SetJob at level 0 and the delete command. With
                            // no known id, the deletion is not attempted and counts as failed.
                            bool scoasa = idLucrare != 0 && SetJob(h, idLucrare, 0, IntPtr.Zero, JOB_CONTROL_DELETE);
                            if (!scoasa)
                                Jurnal.Scrie("„" + nume + "”: nu pot scoate lucrarea " + idLucrare + " din coada Windows (cod " + Marshal.GetLastWin32Error() + ")");
                            // The reason tells the caller whether the job was removed or may still
                            // print later.
                            eroare = urm.Motiv + (scoasa ? " (am scos-o din coadă)" : " (n-am putut-o scoate din coada Windows — poate ieși mai târziu)");
                            return false;
                        }
                    }
                    // Runs on elapsed time, so it keeps its 30 s rhythm even on passes where the
                    // queue could not be read.
                    if (tine != null && ceas.Elapsed - salutLa >= TINE)
                    {
                        salutLa = ceas.Elapsed;
                        // A failing keep-alive is only logged and does not end the watch.
                        try { tine(); }
                        catch (Exception ex) { Jurnal.Scrie("salutul din timpul urmăririi n-a mers: " + ex.Message); }
                    }
                    Thread.Sleep(PAS_MS);
                }
            }
            catch (Exception ex)
            {
                // Line breaks are flattened so the log entry stays on one line.
                string m = ex.Message.Replace("\r", " ").Replace("\n", " ").Trim();
                var w = ex as Win32Exception;
                if (w != null) m += " (cod " + w.NativeErrorCode + ")";
                // Any failure that reaches here, including a printer that cannot be opened or too
                // many unreadable queue reads, reports the job as printed with no error.
                Jurnal.Scrie("„" + nume + "”: urmărirea în coada Windows n-a mers (" + m + ") — o socotesc ieșită, ca până acum");
                eroare = null;
                return true;
            }
            finally
            {
                if (h != IntPtr.Zero)
                {
                    // Any exception from closing is swallowed so it cannot replace the result
                    // being returned.
                    try { ClosePrinter(h); }
                    catch { }
                }
            }
        }

        // Caută lucrarea după id (odată găsită) ori după nume/semn; dintre mai multe
        // potriviri o ia pe cea mai nouă. `alta` spune dacă se tipărește altă lucrare.
        private static bool Gaseste(IntPtr h, ref uint id, string nume, string semn, out JOB_INFO_1 gasita, out string text, out bool alta)
        {
            // Outputs get defaults first, so an empty queue returns false with an empty job, empty
            // text and alta false.
            gasita = new JOB_INFO_1();
            text = string.Empty;
            alta = false;
            IntPtr buf = IntPtr.Zero;
            try
            {
                uint marime = 0;
                uint necesar, cate;
                int incercari = 0;
                // The first call passes a null buffer of size zero to learn the needed size. Each
                // ERROR_INSUFFICIENT_BUFFER reply reallocates to the reported size, up to four
                // times, since the queue can grow between calls. Level 1 asks for JOB_INFO_1
                // records, from the first job up to 9999 of them.
                while (!EnumJobs(h, 0, 9999, 1, buf, marime, out necesar, out cate))
                {
                    int cod = Marshal.GetLastWin32Error();
                    // Any other error, a fifth shortfall or a zero size hint ends the search with
                    // a Win32Exception for Urmareste to count.
                    if (cod != ERROR_INSUFFICIENT_BUFFER || incercari >= 4 || necesar == 0)
                        throw new Win32Exception(cod);
                    if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
                    buf = IntPtr.Zero;
                    marime = necesar;
                    buf = Marshal.AllocHGlobal((int)marime);
                    incercari++;
                }
                // No jobs, or a call that succeeded before any buffer was allocated, means the job
                // is not in the queue.
                if (cate == 0 || buf == IntPtr.Zero) return false;

                // Records lie back to back in the buffer, so the managed struct size is the
                // stride; this holds only while the struct layout matches the native one.
                int pas = Marshal.SizeOf(typeof(JOB_INFO_1));
                bool gasit = false;
                var toate = new List<JOB_INFO_1>();
                for (int i = 0; i < cate; i++)
                {
                    var j = (JOB_INFO_1)Marshal.PtrToStructure(IntPtr.Add(buf, i * pas), typeof(JOB_INFO_1));
                    toate.Add(j);
                    bool potrivita;
                    // Once the id is known only the id counts, so another job with the same
                    // document name cannot take its place.
                    if (id != 0)
                    {
                        potrivita = j.JobId == id;
                    }
                    else
                    {
                        string doc = j.pDocument == IntPtr.Zero ? string.Empty : (Marshal.PtrToStringUni(j.pDocument) ?? string.Empty);
                        // Before that, a job matches by exact document name or, when semn is not
                        // empty, by a document name containing semn.
                        potrivita = doc == nume || (semn != string.Empty && doc.Contains(semn));
                        // Among several matches the highest JobId wins whatever the order. With
                        // matches 12 then 7, job 7 is rejected; with 7 then 12, job 12 replaces
                        // it.
                        if (potrivita && gasit && j.JobId < gasita.JobId) potrivita = false;
                    }
                    if (!potrivita) continue;
                    gasita = j;
                    gasit = true;
                    // The status text is read from the same record while its buffer is still
                    // allocated.
                    text = j.pStatus == IntPtr.Zero ? string.Empty : (Marshal.PtrToStringUni(j.pStatus) ?? string.Empty).Trim();
                }
                // A second pass is needed because the matched job is only known after the whole
                // list has been read.
                foreach (var j in toate)
                {
                    if (gasit && j.JobId == gasita.JobId) continue;
                    // alta is true if any job other than the matched one has the printing bit set;
                    // with no match, every job counts.
                    if ((j.Status & Urmarire.L_TIPARESTE) != 0) alta = true;
                }
                // Writing the id back makes the next call follow this exact job.
                if (gasit) id = gasita.JobId;
                return gasit;
            }
            finally
            {
                // The buffer holds the strings the records point to, so those pointers are
                // unusable after this.
                if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
            }
        }

        /// <summary>
        /// Reads PRINTER_INFO_2 at level 2 with the same grow-and-retry loop as Gaseste and returns
        /// its Status and Attributes; both stay zero if no buffer was ever filled.
        /// </summary>
        private static void StareImprimanta(IntPtr h, out uint stare, out uint atribute)
        {
            stare = 0;
            atribute = 0;
            IntPtr buf = IntPtr.Zero;
            try
            {
                uint marime = 0;
                uint necesar;
                int incercari = 0;
                while (!GetPrinter(h, 2, buf, marime, out necesar))
                {
                    int cod = Marshal.GetLastWin32Error();
                    if (cod != ERROR_INSUFFICIENT_BUFFER || incercari >= 4 || necesar == 0)
                        throw new Win32Exception(cod);
                    if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
                    buf = IntPtr.Zero;
                    marime = necesar;
                    buf = Marshal.AllocHGlobal((int)marime);
                    incercari++;
                }
                if (buf == IntPtr.Zero) return;
                var info = (PRINTER_INFO_2)Marshal.PtrToStructure(buf, typeof(PRINTER_INFO_2));
                stare = info.Status;
                atribute = info.Attributes;
            }
            finally
            {
                if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
            }
        }

        /// <summary>
        /// Mirrors the native JOB_INFO_1 field for field; PtrToStructure fills it from the spooler
        /// buffer, so field order and types must not change.
        /// </summary>
        private struct JOB_INFO_1
        {
            public uint JobId;
            public IntPtr pPrinterName;
            public IntPtr pMachineName;
            public IntPtr pUserName;
            public IntPtr pDocument;
            public IntPtr pDatatype;
            public IntPtr pStatus;
            public uint Status;
            public uint Priority;
            public uint Position;
            public uint TotalPages;
            public uint PagesPrinted;
            /// <summary>
            /// SYSTEMTIME is embedded inline, as in the native record, and adds to the stride used
            /// in Gaseste.
            /// </summary>
            public SYSTEMTIME Submitted;
        }

        /// <summary>
        /// Mirrors the native PRINTER_INFO_2; only Status and Attributes are read, but every field
        /// before them fixes their offsets.
        /// </summary>
        private struct PRINTER_INFO_2
        {
            public IntPtr pServerName;
            public IntPtr pPrinterName;
            public IntPtr pShareName;
            public IntPtr pPortName;
            public IntPtr pDriverName;
            public IntPtr pComment;
            public IntPtr pLocation;
            public IntPtr pDevMode;
            public IntPtr pSepFile;
            public IntPtr pPrintProcessor;
            public IntPtr pDatatype;
            public IntPtr pParameters;
            public IntPtr pSecurityDescriptor;
            public uint Attributes;
            public uint Priority;
            public uint DefaultPriority;
            public uint StartTime;
            public uint UntilTime;
            public uint Status;
            public uint cJobs;
            public uint AveragePPM;
        }

        private struct SYSTEMTIME
        {
            public ushort wYear;
            public ushort wMonth;
            public ushort wDayOfWeek;
            public ushort wDay;
            public ushort wHour;
            public ushort wMinute;
            public ushort wSecond;
            public ushort wMilliseconds;
        }
    }
}
