/*
 * Parses the command line into an options object, then either runs one console command (render,
 * print, bind, stop, uninstall, bind test) or takes the default path. The default path installs
 * the program into its base folder when it runs from elsewhere. Otherwise it claims a named mutex
 * so only one instance runs, loads the config, starts the agent and runs the tray window until it
 * closes. All paths and kernel object names come from the options, so a run given --dir stays
 * apart from the real install. The remaining classes supply lazily attached console output, a
 * self-rotating log, atomic file writes, JSON helpers, a config whose key is protected with DPAPI,
 * and an HTTP wrapper that reports failures in its result instead of throwing.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace VanzariPrint
{
    /// <summary>
    /// Agent local de tiparire: se leaga la un cont din aplicatie si tipareste
    /// la imprimantele instalate pe Windows.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Sent in the User-Agent of every request and written to the log at startup.
        /// </summary>
        public const string VERSIUNE = "2026-10-25.1";
        public const string SERVER_IMPLICIT = "https://app.example";
        /// <summary>
        /// Header name that carries the bound key on requests, and only when the key is non-empty.
        /// </summary>
        public const string ANTET = "X-Vanzari-Imprimanta";

        /// <summary>
        /// Set once, right after parsing succeeds, before any mode runs.
        /// </summary>
        public static Optiuni Opt;

        /// <summary>
        /// Called before any window is created, so Windows treats the process as DPI aware and does
        /// not bitmap-scale its forms.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        [STAThread]
        static int Main(string[] args)
        {
            // Only ArgumentException becomes exit code 2 with the help text; any other exception
            // from parsing is not caught here.
            Optiuni opt;
            try { opt = Optiuni.Citeste(args); }
            catch (ArgumentException e)
            {
                Consola.Eroare("VanzariPrint: " + e.Message);
                Consola.Eroare(Optiuni.AJUTOR);
                return 2;
            }
            Opt = opt;
            // Runs before Porneste creates the mutex and events, so any process started later does
            // not inherit copies of handles already open.
            Consola.NuDaMaiDeparte();

            // A failure here is ignored because it only affects scaling.
            try { SetProcessDPIAware(); } catch { }
            // The |= adds TLS 1.2 and keeps the protocols already enabled; a runtime that does not
            // know the value throws NotSupportedException, which is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch (NotSupportedException) { }
            // Stops POST bodies from waiting for a "100 Continue" reply before they are sent.
            ServicePointManager.Expect100Continue = false;

            try
            {
                // Each console command returns its own exit code. Only proba-legare and the
                // default branch set up WinForms, and the default branch covers no mode, "stare"
                // and "ascuns".
                switch (opt.Mod)
                {
                    case "randeaza": return Comenzi.Randeaza(opt);
                    case "tipareste": return Comenzi.Tipareste(opt);
                    case "leaga": return Comenzi.Leaga(opt);
                    case "opreste": return Comenzi.Opreste(opt);
                    case "dezinstaleaza": return Instalare.Dezinstaleaza(opt);
                    case "proba-legare": PregatesteFerestre(); return Comenzi.ProbaLegare(opt);
                    default: PregatesteFerestre(); return Porneste(opt);
                }
            }
            catch (Exception e)
            {
                // The log line is kept only if Jurnal.Deschide has already run. A message box
                // appears only when a person opened the program (no mode or --stare), never in the
                // hidden mode.
                Jurnal.Scrie("EROARE la pornire: " + e);
                Consola.Eroare("VanzariPrint: " + e.Message);
                if (opt.Mod == string.Empty || opt.Mod == "stare")
                    Ferestre.Eroare("Programul de print n-a putut porni:\n\n" + e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Must run before any form exists, because SetCompatibleTextRenderingDefault throws once a
        /// window has been created. Exceptions on the UI thread are caught and logged so the tray
        /// keeps running; the AppDomain handler can only log.
        /// </summary>
        static void PregatesteFerestre()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Jurnal.Scrie("EROARE in fereastra: " + e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Jurnal.Scrie("EROARE necontrolata: " + e.ExceptionObject);
        }

        /// <summary>
        /// Daca nu ruleaza din dosarul de instalare, se instaleaza si porneste de acolo,
        /// iar acest exemplar pleaca. Mutex: un singur exemplar; al doilea deschis doar
        /// semnaleaza primul sa se arate.
        /// </summary>
        static int Porneste(Optiuni opt)
        {
            string eu = Application.ExecutablePath;

            // An expired test run does not start. It opens its log, removes what it installed and
            // exits with 0.
            if (opt.Proba && opt.Expirat)
            {
                Jurnal.Deschide(opt.FisierJurnal);
                Jurnal.Scrie("proba a expirat (" + opt.ExpiraText + ") — scot ce a pus și ies");
                Instalare.CurataProba(opt);
                return 0;
            }
            // Acelasi compares full paths without regard to case. When this executable is not the
            // installed one, control passes to Instalare.InstaleazaSiPorneste with this
            // executable's path, and its exit code is returned.
            if (!Fisiere.Acelasi(eu, opt.ExeInstalat))
            {
                Jurnal.Deschide(opt.FisierJurnal);
                return Instalare.InstaleazaSiPorneste(opt, eu);
            }

            // The mutex is created unowned; IaMutex with timeout 0 tries once without waiting. Its
            // name ends with Sufix, so each test folder gets its own single-instance lock.
            Mutex mutex = new Mutex(false, opt.NumeMutex);
            bool singur = Instalare.IaMutex(mutex, 0);
            if (!singur)
            {
                // A second copy wakes the first to show itself, except when Windows started it
                // hidden, so a silent start never pops up the running window.
                if (opt.Mod != "ascuns") Instalare.Semnaleaza(opt.NumeArata);
                mutex.Dispose();
                return 0;
            }
            try
            {
                // Auto-reset events: each Set releases one waiter and then resets. Their names
                // also use Sufix, matching what Semnaleaza and the stop command open.
                EventWaitHandle arata = new EventWaitHandle(false, EventResetMode.AutoReset, opt.NumeArata);
                EventWaitHandle opreste = new EventWaitHandle(false, EventResetMode.AutoReset, opt.NumeOpreste);

                // From here on log lines are written; before Deschide, Jurnal.Scrie drops them.
                Jurnal.Deschide(opt.FisierJurnal);
                Jurnal.Scrie("pornit, versiunea " + VERSIUNE + " (" + (opt.Mod == string.Empty ? "deschis de om" : opt.Mod) + "), proces " + System.Diagnostics.Process.GetCurrentProcess().Id);

                Fonturi.Incarca();
                // A missing config file yields an empty, unbound Config rather than an error.
                Config config = Config.Citeste(opt.FisierConfig);

                Agent agent = new Agent(opt, config);
                agent.Porneste();

                // The repair thread is skipped for test runs. It is a background thread, so it
                // cannot keep the process alive after Application.Run returns.
                if (!opt.Proba)
                {
                    Thread repara = new Thread(() => Instalare.Repara(opt));
                    repara.IsBackground = true;
                    repara.Start();
                }

                // At most one of the two window flags is true. Example: opened by a person with no
                // saved key, Legat is false, so the first flag is false and the second is true; in
                // hidden mode both are false.
                bool arataDeLaPornire = opt.Mod != "ascuns";
                Application.Run(new Tava(opt, agent,
                                         arataDeLaPornire && config.Legat,
                                         arataDeLaPornire && !config.Legat,
                                         arata, opreste));
                Jurnal.Scrie("oprit");
            }
            finally
            {
                // ReleaseMutex throws if this thread does not own the mutex; that is ignored, and
                // Dispose always runs.
                try { mutex.ReleaseMutex(); } catch { }
                mutex.Dispose();
            }
            return 0;
        }
    }

    #region optiuni

    /// <summary>
    /// Parsed command line plus every path and object name derived from it. A null isolation option
    /// (Dir, Sarcina, Run, Desktop) means the real location or name is used.
    /// </summary>
    sealed class Optiuni
    {
        public string Mod = string.Empty;
        public string Dir;              // prezent: toate caile merg in loc de baza adevarata
        public string Sarcina;
        public string Run;
        public string Desktop;          // prezent: scurtatura nu se pune pe Desktop-ul adevarat
        public string PdfIn;
        public string Captura;
        public string Imprimanta;
        public string Pdf;
        /// <summary>
        /// Default rendering resolution; --dpi replaces it only with a value from 30 to 1200.
        /// </summary>
        public double Dpi = 150;
        public bool Proba;
        public DateTime? Expira;        // moment UTC

        const string FORMAT_EXPIRA = "yyyyMMddHHmmss";

        /// <summary>
        /// Positional values taken after mode flags, kept in the order they appear.
        /// </summary>
        public readonly List<string> Poz = new List<string>();

        public const string AJUTOR =
            "Folosire:\n" +
            "  VanzariPrint.exe                  instalează / actualizează și pornește programul\n" +
            "  VanzariPrint.exe --stare          fereastra de stare (scurtătura de pe Desktop)\n" +
            "  VanzariPrint.exe --ascuns         pornit de Windows (fără ferestre)\n" +
            "  VanzariPrint.exe --leaga <adresa> <cod> <nume> [imprimanta]\n" +
            "  VanzariPrint.exe --randeaza <desen.json|proba|-> <iesire-prefix> [--dpi 150]\n" +
            "  VanzariPrint.exe --tipareste <desen.json|proba> [--imprimanta <nume>] [--pdf <fisier.pdf>]\n" +
            "  VanzariPrint.exe --opreste        oprește programul pornit\n" +
            "  VanzariPrint.exe --dezinstaleaza  scoate tot de pe calculator\n" +
            "Pentru probe: --dir <dosar> --sarcina <nume> --run <nume> --desktop <dosar>\n" +
            "              --pdf-in <dosar> --captura <dosar> --proba [--expira <UTC yyyyMMddHHmmss>]";

        /// <summary>
        /// Walks the arguments once. Mode flags go through SeteazaMod, so two different modes
        /// throw, while repeating the same one is allowed. Value flags consume the following
        /// argument, and any unknown argument throws. Cross-checks between options run after the
        /// loop.
        /// </summary>
        public static Optiuni Citeste(string[] a)
        {
            Optiuni o = new Optiuni();
            for (int i = 0; i < a.Length; i++)
            {
                string k = a[i];
                switch (k)
                {
                    // The mode is the flag without its leading dashes, for example "--stare" gives
                    // "stare".
                    case "--ascuns": case "--stare": case "--opreste": case "--dezinstaleaza":
                        o.SeteazaMod(k.Substring(2)); break;
                    case "--randeaza":
                        // Counts taken: randeaza exactly 2, tipareste exactly 1, leaga and
                        // proba-legare 3 or 4.
                        o.SeteazaMod("randeaza"); i = o.IaPozitionale(a, i, 2, 2); break;
                    case "--tipareste":
                        o.SeteazaMod("tipareste"); i = o.IaPozitionale(a, i, 1, 1); break;
                    case "--leaga":
                        o.SeteazaMod("leaga"); i = o.IaPozitionale(a, i, 3, 4); break;
                    case "--proba-legare":
                        o.SeteazaMod("proba-legare"); i = o.IaPozitionale(a, i, 3, 4); break;
                    // Folder options are normalized by Cale. --pdf goes through GetFullPath only,
                    // so it keeps any trailing backslash.
                    case "--dir": o.Dir = Cale(Valoare(a, ref i)); break;
                    case "--sarcina": o.Sarcina = Valoare(a, ref i); break;
                    case "--run": o.Run = Valoare(a, ref i); break;
                    case "--desktop": o.Desktop = Cale(Valoare(a, ref i)); break;
                    case "--pdf-in": o.PdfIn = Cale(Valoare(a, ref i)); break;
                    case "--captura": o.Captura = Cale(Valoare(a, ref i)); break;
                    case "--imprimanta": o.Imprimanta = Valoare(a, ref i); break;
                    case "--pdf": o.Pdf = Path.GetFullPath(Valoare(a, ref i)); break;
                    case "--proba": o.Proba = true; break;
                    case "--expira":
                        DateTime de;
                        // Needs 14 digits in FORMAT_EXPIRA. AssumeUniversal with AdjustToUniversal
                        // reads the value as UTC and returns it with Kind Utc, which Expirat
                        // compares against DateTime.UtcNow.
                        if (!DateTime.TryParseExact(Valoare(a, ref i), FORMAT_EXPIRA, CultureInfo.InvariantCulture,
                            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out de))
                            throw new ArgumentException("--expira vrea ora UTC ca " + FORMAT_EXPIRA);
                        o.Expira = de; break;
                    case "--dpi":
                        double d;
                        // Parsed with the invariant culture, so the decimal separator is a dot
                        // whatever the Windows locale; non-numbers and values outside 30–1200
                        // throw.
                        if (!double.TryParse(Valoare(a, ref i), NumberStyles.Float, CultureInfo.InvariantCulture, out d)
                            || d < 30 || d > 1200) throw new ArgumentException("--dpi vrea un număr între 30 și 1200");
                        o.Dpi = d; break;
                    default:
                        throw new ArgumentException("nu știu ce e „" + k + "”");
                }
            }
            // --expira without --proba is rejected. --proba without --expira expires 30 minutes
            // after parsing.
            if (o.Expira != null && !o.Proba) throw new ArgumentException("--expira merge doar cu --proba");
            if (o.Proba && o.Expira == null) o.Expira = DateTime.UtcNow + PROBA_IMPLICIT;
            // The comparison is ordinal and case-sensitive, so only the exact real task name or
            // Run value is refused.
            if (o.Proba && (o.Sarcina == SARCINA_ADEVARATA || o.Run == RUN_ADEVARAT))
                throw new ArgumentException("o probă nu folosește sarcina sau valoarea Run adevărată");
            return o;
        }

        static readonly TimeSpan PROBA_IMPLICIT = TimeSpan.FromMinutes(30);

        /// <summary>A trecut atunci când zice ea, după ora UTC.</summary>
        public bool Expirat { get { return Expira != null && DateTime.UtcNow >= Expira.Value; } }
        /// <summary>
        /// Shown in local time; empty when there is no expiry.
        /// </summary>
        public string ExpiraText { get { return Expira == null ? string.Empty : Expira.Value.ToLocalTime().ToString(@"yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); } }

        /// <summary>Proba atinge numai ce e al ei.</summary>
        public string ProbaNeizolata()
        {
            // Returns null when this is not a test or the test is isolated; otherwise it returns
            // the message to show. All four isolation options must be given, and neither the
            // folder nor the desktop may equal the real one.
            if (!Proba) return null;
            if (Dir == null || Sarcina == null || Run == null || Desktop == null)
                return "o probă de instalare vrea --dir, --sarcina, --run și --desktop (toate de probă)";
            if (Fisiere.Acelasi(Dir, BazaAdevarata) || Fisiere.Acelasi(Desktop, DesktopAdevarat))
                return "o probă nu lucrează în dosarul sau pe Desktop-ul adevărat";
            return null;
        }

        void SeteazaMod(string m)
        {
            // An empty Mod means no mode has been chosen yet.
            if (Mod != string.Empty && Mod != m) throw new ArgumentException("două lucruri deodată: --" + Mod + " și --" + m);
            Mod = m;
        }

        /// <summary>
        /// Takes arguments after the flag until it reaches max or an option of the form "--x"; a
        /// lone "-" or "--" counts as a value. Example: "--leaga A B C --dpi 200" takes A, B and C,
        /// stops at --dpi and returns the index of C, so the outer loop goes on with --dpi. Fewer
        /// than min values throws.
        /// </summary>
        int IaPozitionale(string[] a, int i, int min, int max)
        {
            string k = a[i];
            int n = 0;
            while (n < max && i + 1 < a.Length && !(a[i + 1].StartsWith("--") && a[i + 1].Length > 2))
            {
                Poz.Add(a[++i]); n++;
            }
            if (n < min) throw new ArgumentException(k + " vrea cel puțin " + min + " valori");
            return i;
        }

        static string Valoare(string[] a, ref int i)
        {
            // A flag at the end with nothing after it throws; otherwise i moves onto the value, so
            // the caller's loop skips it.
            if (i + 1 >= a.Length) throw new ArgumentException(a[i] + " vrea o valoare");
            return a[++i];
        }

        static string Cale(string s)
        {
            // Trailing backslashes are trimmed unless the path is a root of three characters or
            // fewer: "C:\" stays as is, while "D:\probe\" becomes "D:\probe". This gives one
            // spelling per folder, which keeps Sufix stable.
            string c = Path.GetFullPath(s);
            return c.Length > 3 ? c.TrimEnd('\\') : c;
        }

        // ---------------- locurile bune ----------------

        public const string SARCINA_ADEVARATA = "VANZARI - print";
        public const string RUN_ADEVARAT = "VanzariPrint";

        public static string BazaAdevarata
        {
            // The real install sits in a folder named RUN_ADEVARAT under the user's local
            // application data.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), RUN_ADEVARAT); }
        }
        public static string DesktopAdevarat
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); }
        }

        /// <summary>
        /// Every file path below hangs from Baza, so --dir moves all of them together.
        /// </summary>
        public string Baza { get { return Dir ?? BazaAdevarata; } }
        public string ExeInstalat { get { return Path.Combine(Baza, "VanzariPrint.exe"); } }
        public string FisierConfig { get { return Path.Combine(Baza, "config.json"); } }
        public string FisierJurnal { get { return Path.Combine(Baza, "jurnal.txt"); } }
        public string FisierLucru { get { return Path.Combine(Baza, "lucru.json"); } }
        public string FisierStare { get { return Path.Combine(Baza, "stare.json"); } }
        public string DirTiparite { get { return Path.Combine(Baza, "tiparite"); } }

        /// <summary>Sufix luat din dosarul de proba: probele nu se ating reciproc prin mutex sau evenimente.</summary>
        public string Sufix
        {
            get
            {
                // The real install has no suffix, so its names stay exactly as written.
                if (Dir == null) return string.Empty;
                using (SHA1 sha = SHA1.Create())
                {
                    // Dir is lowercased before hashing, so case variants of one folder share
                    // names, matching Acelasi, which ignores case. The first 4 bytes of the SHA-1
                    // give 8 lowercase hex digits after a "-".
                    byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(Dir.ToLowerInvariant()));
                    return "-" + BitConverter.ToString(h, 0, 4).Replace("-", string.Empty).ToLowerInvariant();
                }
            }
        }
        /// <summary>
        /// The "Local\" prefix puts these objects in the current session's namespace, so other
        /// logged-on users do not collide.
        /// </summary>
        public string NumeMutex { get { return "Local\\VanzariPrint" + Sufix; } }
        public string NumeArata { get { return "Local\\VanzariPrint-arata" + Sufix; } }
        public string NumeOpreste { get { return "Local\\VanzariPrint-opreste" + Sufix; } }
        public string NumeSarcina { get { return Sarcina ?? SARCINA_ADEVARATA; } }
        public string NumeRun { get { return Run ?? RUN_ADEVARAT; } }
        public string DirDesktop { get { return Desktop ?? DesktopAdevarat; } }
        public string Scurtatura { get { return Path.Combine(DirDesktop, "VANZARI print.lnk"); } }

        /// <summary>
        /// Rebuilds only the isolation and test options, each with a leading space, to pass to
        /// another copy of the program. Mode, Dpi, Imprimanta and Pdf are not carried. Expira is
        /// written back in FORMAT_EXPIRA as UTC, so a child expires at the same moment instead of
        /// getting a fresh 30 minutes.
        /// </summary>
        public string ArgumenteDePurtat()
        {
            StringBuilder s = new StringBuilder();
            if (Dir != null) s.Append(" --dir ").Append(Q(Dir));
            if (Sarcina != null) s.Append(" --sarcina ").Append(Q(Sarcina));
            if (Run != null) s.Append(" --run ").Append(Q(Run));
            if (Desktop != null) s.Append(" --desktop ").Append(Q(Desktop));
            if (PdfIn != null) s.Append(" --pdf-in ").Append(Q(PdfIn));
            if (Captura != null) s.Append(" --captura ").Append(Q(Captura));
            if (Proba) s.Append(" --proba");
            if (Expira != null) s.Append(" --expira ").Append(Expira.Value.ToString(FORMAT_EXPIRA, CultureInfo.InvariantCulture));
            return s.ToString();
        }

        /// <summary>
        /// Wraps the value in double quotes so a path containing spaces stays a single argument.
        /// </summary>
        public static string Q(string s) { return "\"" + s + "\""; }
    }

    /// <summary>
    /// Console output for a program that may have been started without a console.
    /// </summary>
    static class Consola
    {
        // canalele se iau tarziu, cand se stie ca acest proces chiar tipareste la consola.
        static TextWriter iesire, eroare;
        static readonly object L = new object();

        public static void NuDaMaiDeparte()
        {
            // Handle-urile marcate ca mostenibile se fac nemostenibile, ca procesele copil
            // sa nu tina o copie a mutexului sau a evenimentelor.
            try
            {
                const int flagInherit = 1;
                // Kernel handle values are multiples of 4, so the loop visits each candidate up to
                // 64K. Values that are not open handles make GetHandleInformation return false and
                // are skipped.
                for (int h = 4; h < 64 * 1024; h += 4)
                {
                    int flags;
                    IntPtr ptr = new IntPtr(h);
                    if (GetHandleInformation(ptr, out flags) && (flags & flagInherit) != 0)
                        SetHandleInformation(ptr, flagInherit, 0);
                }
            }
            catch { }
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool AttachConsole(int pid);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern IntPtr GetStdHandle(int n);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool SetHandleInformation(IntPtr h, int masca, int valori);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool GetHandleInformation(IntPtr h, out int valori);

        /// <summary>
        /// Runs once, on the first write. GetStdHandle(-11) asks for standard output; when there is
        /// none or it is invalid, AttachConsole(-1) attaches to the parent process's console, so
        /// output from a command typed in a console window shows up there.
        /// </summary>
        static void Pregateste()
        {
            if (iesire != null) return;
            IntPtr std = GetStdHandle(-11);
            if (std == IntPtr.Zero || std == new IntPtr(-1)) AttachConsole(-1);
            iesire = Deschide(() => Console.OpenStandardOutput());
            eroare = Deschide(() => Console.OpenStandardError());
        }

        static TextWriter Deschide(Func<Stream> f)
        {
            // UTF-8 without a BOM, flushed after each write so lines appear at once. When a stream
            // cannot be opened, TextWriter.Null silently drops the output.
            try { return new StreamWriter(f(), new UTF8Encoding(false)) { AutoFlush = true }; }
            catch { return TextWriter.Null; }
        }

        public static void Scrie(string s)
        {
            // The lock keeps lines from different threads whole and makes Pregateste run only
            // once.
            lock (L) { Pregateste(); try { iesire.WriteLine(s); } catch { } }
        }

        public static void Eroare(string s)
        {
            lock (L) { Pregateste(); try { eroare.WriteLine(s); } catch { } }
        }
    }

    #endregion

    #region jurnal

    /// <summary>
    /// Append-only text log shared by every thread; nothing is written until Deschide sets the
    /// path.
    /// </summary>
    static class Jurnal
    {
        static string cale;
        static readonly object L = new object();
        /// <summary>
        /// Rotation threshold of 2 MiB. Once the log is larger, it becomes jurnal-vechi.txt,
        /// replacing any older one, so at most two log files exist.
        /// </summary>
        const long MAX = 2 * 1024 * 1024;

        public static void Deschide(string fisier)
        {
            cale = fisier;
        }

        public static string Cale { get { return cale; } }

        public static void Scrie(string text)
        {
            // The timestamp uses local time and is taken before the lock, so under contention
            // lines can land slightly out of order.
            string rand = DateTime.Now.ToString(@"yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + text;
            lock (L)
            {
                if (cale == null) return;
                try
                {
                    // Every failure is swallowed so that logging never breaks its caller.
                    Directory.CreateDirectory(Path.GetDirectoryName(cale));
                    FileInfo fi = new FileInfo(cale);
                    if (fi.Exists && fi.Length > MAX)
                    {
                        string vechi = Path.Combine(Path.GetDirectoryName(cale), "jurnal-vechi.txt");
                        if (File.Exists(vechi)) File.Delete(vechi);
                        File.Move(cale, vechi);
                    }
                    File.AppendAllText(cale, rand + "\r\n", new UTF8Encoding(false));
                }
                catch { }
            }
        }
    }

    #endregion

    #region fisiere

    static class Fisiere
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        static extern bool DeleteFileW(string cale);

        /// <summary>
        /// Returns false on any error from GetFullPath, including a null or malformed path.
        /// </summary>
        public static bool Acelasi(string a, string b)
        {
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>
        /// Writes the full text to "&lt;cale&gt;.nou" first, then swaps it in with Replace, or with
        /// Move when there is no target yet. Readers see either the old file or the new one, never
        /// a half-written file.
        /// </summary>
        public static void ScrieAtomic(string cale, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cale));
            string tmp = cale + ".nou";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            Exception ultim = null;
            // Up to 10 tries 50 ms apart (about half a second) while the target is locked or
            // access is denied; after that the temp file is copied over the target, and if even
            // that fails the last error is rethrown.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    if (File.Exists(cale)) File.Replace(tmp, cale, null);
                    else File.Move(tmp, cale);
                    return;
                }
                catch (IOException e) { ultim = e; } catch (UnauthorizedAccessException e) { ultim = e; }
                Thread.Sleep(50);
            }
            try { File.Copy(tmp, cale, true); try { File.Delete(tmp); } catch { } return; } catch (IOException e) { ultim = e; } catch (UnauthorizedAccessException e) { ultim = e; }
            throw ultim;
        }

        /// <summary>Numele unui fisier, nu locul lui: caracterele interzise devin „_”.</summary>
        public static string NumeBun(string s, int max)
        {
            // Example with max 40: "Factura: 12/3." becomes "Factura_ 12_3", because ':' and '/'
            // are invalid and the trailing dot is trimmed. Characters below space also become '_',
            // and an empty result becomes "foaie".
            StringBuilder n = new StringBuilder();
            char[] interzis = Path.GetInvalidFileNameChars();
            foreach (char c in s ?? string.Empty)
                n.Append(Array.IndexOf(interzis, c) >= 0 || c < ' ' ? '_' : c);
            string b = n.ToString().Trim().TrimEnd('.');
            if (b.Length > max) b = b.Substring(0, max).Trim();
            return b.Length == 0 ? "foaie" : b;
        }

        /// <summary>Scoate semnul prin care Windows spune că fișierul e de pe net (Mark of the Web).</summary>
        public static void ScoateSemnulDeDescarcare(string cale)
        {
            // Deletes the Zone.Identifier alternate data stream. When it is absent, DeleteFileW
            // just returns false, and that result is ignored.
            try { DeleteFileW(cale + ":Zone.Identifier"); } catch { }
        }
    }

    #endregion

    #region json

    static class Json
    {
        /// <summary>
        /// A new serializer on each call, with no length limit and nesting allowed up to 512
        /// levels.
        /// </summary>
        static System.Web.Script.Serialization.JavaScriptSerializer Ser()
        {
            return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 512 };
        }

        public static object Parse(string s) { return Ser().DeserializeObject(s); }
        public static string Scrie(object o) { return Ser().Serialize(o); }

        /// <summary>
        /// Returns null when the value is not a JSON object.
        /// </summary>
        public static Dictionary<string, object> Obiect(object o) { return o as Dictionary<string, object>; }

        public static System.Collections.IList Lista(object o)
        { return o is string ? (System.Collections.IList)null : o as System.Collections.IList; }

        /// <summary>
        /// A null dictionary or a missing key both give null, so calls can be chained on absent
        /// data.
        /// </summary>
        public static object Val(Dictionary<string, object> d, string k)
        { object v; return d != null && d.TryGetValue(k, out v) ? v : null; }

        /// <summary>
        /// Missing or null gives an empty string; numbers use the invariant culture, so 1.5 gives
        /// "1.5".
        /// </summary>
        public static string Sir(Dictionary<string, object> d, string k)
        { object v = Val(d, k); return v == null ? string.Empty : Convert.ToString(v, CultureInfo.InvariantCulture); }

        /// <summary>
        /// Only an actual JSON true counts; the string "true" gives false.
        /// </summary>
        public static bool Da(Dictionary<string, object> d, string k)
        { object v = Val(d, k); return v is bool && (bool)v; }

        /// <summary>
        /// Null, booleans, unparsable strings, NaN, infinities and values that fail conversion all
        /// return the default. Example: "12.5" gives 12.5, while "abc" or true gives implicit_.
        /// </summary>
        public static double Nr(object o, double implicit_)
        {
            if (o == null || o is bool) return implicit_;
            string s = o as string;
            if (s != null) { double d; return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : implicit_; }
            try { double d = Convert.ToDouble(o, CultureInfo.InvariantCulture); return double.IsNaN(d) || double.IsInfinity(d) ? implicit_ : d; }
            catch { return implicit_; }
        }
    }

    #endregion

    #region config

    /// <summary>Ce ține minte despre unde e legat: cheia e protejată cu DPAPI pentru utilizatorul curent.</summary>
    sealed class Config
    {
        public string Server = string.Empty;
        public string Cheie = string.Empty;
        public string Id = string.Empty;
        public string Nume = string.Empty;
        public string Imprimanta = string.Empty;
        public string LegatLa = string.Empty;

        /// <summary>
        /// Bound only when both a key and a server are present; a key that failed to decrypt stays
        /// empty, so the config reads as unbound.
        /// </summary>
        public bool Legat { get { return Cheie.Length > 0 && Server.Length > 0; } }
        /// <summary>
        /// A shallow copy; every field is an immutable string, so the copy is independent.
        /// </summary>
        public Config Copie() { return (Config)MemberwiseClone(); }

        /// <summary>
        /// Extra entropy passed to DPAPI; Unprotect needs the same bytes that Protect used.
        /// </summary>
        static readonly byte[] ENTROPIE = Encoding.UTF8.GetBytes("VanzariPrint:cheie");

        /// <summary>
        /// A missing file gives an empty config. A read or parse failure is logged and keeps the
        /// fields read so far. A key that cannot be decrypted, for example under another Windows
        /// user, is logged and left empty.
        /// </summary>
        public static Config Citeste(string cale)
        {
            Config c = new Config();
            if (!File.Exists(cale)) return c;
            try
            {
                var d = Json.Obiect(Json.Parse(File.ReadAllText(cale, Encoding.UTF8)));
                c.Server = Json.Sir(d, "server");
                c.Id = Json.Sir(d, "id");
                c.Nume = Json.Sir(d, "nume");
                c.Imprimanta = Json.Sir(d, "imprimanta");
                c.LegatLa = Json.Sir(d, "legatLa");
                string pc = Json.Sir(d, "cheieProtejata");
                if (pc != string.Empty)
                {
                    try { c.Cheie = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(pc), ENTROPIE, DataProtectionScope.CurrentUser)); }
                    catch (Exception e) { Jurnal.Scrie("cheia din config.json nu se poate deschide (alt utilizator de Windows?): " + e.Message); }
                }
            }
            catch (Exception e) { Jurnal.Scrie("config.json nu se poate citi: " + e.Message); }
            return c;
        }

        public void Scrie(string cale)
        {
            var d = new Dictionary<string, object>();
            d["server"] = Server;
            d["id"] = Id;
            d["nume"] = Nume;
            d["imprimanta"] = Imprimanta;
            d["legatLa"] = LegatLa;
            // An empty key is saved as an empty string, which Citeste skips.
            d["cheieProtejata"] = Cheie == string.Empty ? string.Empty
                : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Cheie), ENTROPIE, DataProtectionScope.CurrentUser));
            d["nota"] = "Cheia e protejată cu DPAPI: o poate citi doar utilizatorul ăsta de Windows, pe calculatorul ăsta.";
            // Saved through ScrieAtomic, so a crash during the write cannot leave a truncated
            // config.json.
            Fisiere.ScrieAtomic(cale, Json.Scrie(d));
        }
    }

    #endregion

    #region retea

    /// <summary>
    /// Result of one HTTP call. Cod 0 means no HTTP response arrived, and EroareRetea then says
    /// why.
    /// </summary>
    sealed class Raspuns
    {
        public int Cod;
        public string Text = string.Empty;
        public Dictionary<string, object> J;
        public string EroareRetea = string.Empty;
        public string Locatie = string.Empty;

        /// <summary>
        /// Priority: the JSON "error" field, then the network error text, then "HTTP &lt;code&gt;".
        /// </summary>
        public string Mesaj
        {
            get
            {
                string e = Json.Sir(J, "error");
                if (e != string.Empty) return e;
                if (Cod == 0) return EroareRetea != string.Empty ? EroareRetea : "serverul nu răspunde";
                return "HTTP " + Cod;
            }
        }

        /// <summary>
        /// Treats as transient the cases of no response, 5xx, 408 and 429.
        /// </summary>
        public bool Trecator { get { return Cod == 0 || Cod >= 500 || Cod == 408 || Cod == 429; } }
    }

    static class Retea
    {
        /// <summary>
        /// Never throws: every failure ends up in the returned Raspuns. Trailing slashes are
        /// trimmed from server before cale is appended, and ms serves as both the response timeout
        /// and the read/write timeout.
        /// </summary>
        public static Raspuns Cere(string server, string metoda, string cale, object corp, string cheie, int ms)
        {
            Raspuns r = new Raspuns();
            HttpWebRequest w;
            try
            {
                w = (HttpWebRequest)WebRequest.Create(server.TrimEnd('/') + cale);
            }
            catch (Exception e) { r.EroareRetea = "adresa aplicației nu e bună (" + e.Message + ")"; return r; }

            w.Method = metoda;
            w.Timeout = ms;
            w.ReadWriteTimeout = ms;
            // Redirects are not followed; Citeste stores the Location header in Locatie for the
            // caller.
            w.AllowAutoRedirect = false;
            w.UserAgent = "VanzariPrint/" + Program.VERSIUNE;
            w.Accept = "application/json";
            w.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            w.Headers["Cache-Control"] = "no-store";
            if (!string.IsNullOrEmpty(cheie)) w.Headers[Program.ANTET] = cheie;

            try
            {
                // The body is JSON in UTF-8 without a BOM. ContentLength must be set before the
                // request stream is opened.
                if (corp != null)
                {
                    byte[] b = new UTF8Encoding(false).GetBytes(Json.Scrie(corp));
                    w.ContentType = "application/json";
                    w.ContentLength = b.Length;
                    using (Stream s = w.GetRequestStream()) s.Write(b, 0, b.Length);
                }
                using (HttpWebResponse x = (HttpWebResponse)w.GetResponse())
                {
                    Citeste(x, r);
                }
            }
            catch (WebException e)
            {
                // GetResponse throws for 4xx and 5xx statuses; such responses are read the same
                // way, so Cod, Text and J are filled in. If reading fails there, Cod is reset to
                // 0.
                HttpWebResponse x = e.Response as HttpWebResponse;
                if (x != null)
                {
                    try
                    {
                        using (x) Citeste(x, r);
                    }
                    catch (Exception e2) { r.Cod = 0; r.EroareRetea = e2.Message; }
                }
                else
                {
                    r.Cod = 0;
                    // Without any response, a timeout gets its own message; other statuses keep
                    // the exception message.
                    r.EroareRetea = e.Status == WebExceptionStatus.Timeout ? "serverul n-a răspuns la timp" : e.Message;
                }
            }
            catch (Exception e) { r.Cod = 0; r.EroareRetea = e.Message; }
            return r;
        }

        static void Citeste(HttpWebResponse w, Raspuns r)
        {
            // Cod is assigned to r only after the body is read, so a failure while reading leaves
            // it at 0. A body that is not a JSON object leaves J null, and Mesaj then falls back
            // to the HTTP code.
            int cod = (int)w.StatusCode;
            r.Locatie = w.Headers["Location"] ?? string.Empty;
            using (StreamReader rd = new StreamReader(w.GetResponseStream(), Encoding.UTF8))
                r.Text = rd.ReadToEnd();
            try { r.J = Json.Obiect(Json.Parse(r.Text)); }
            catch { r.J = null; }
            r.Cod = cod;
        }
    }

    #endregion
}
