/*
 * Turns a DesenDoc into output. Randare draws each page into a PNG file. Tiparire sends the pages
 * to a Windows printer, or through the printer to a file, then hands a queue-bound job to
 * CoadaWindows for tracking. Both draw through Desenator.Pagina, with a CachePoze built from the
 * document's images and shared by all pages. Tiparire's printer enumeration, default-printer
 * lookup and printing all run under one lock. Privire carries one polling snapshot, and Urmarire
 * turns a sequence of snapshots into a Hotarare, keeping its deadlines and the highest page count
 * across calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace VanzariPrint
{
    /// <summary>
    /// Pages are sized by multiplying Lat and Ina by dpi/72, so those values are taken as points: a
    /// 595 x 842 page at 150 dpi gives f = 2.0833 and a 1240 x 1754 bitmap.
    /// </summary>
    internal static class Randare
    {
        // Randează fiecare pagină în PNG, puse prefix + "-1.png", "-2.png"… (fără zerouri).
        public static List<string> Salveaza(DesenDoc d, string prefix, double dpi, Action<string> avert)
        {
            var cai = new List<string>();
            // The prefix is resolved to a full path first, so a bare name lands in the current
            // directory; the directory is created if missing.
            string dir = Path.GetDirectoryName(Path.GetFullPath(prefix));
            Directory.CreateDirectory(dir);
            double f = dpi / 72.0;
            // One cache serves every page and is disposed only after the last PNG is written.
            using (var cache = new CachePoze(d.Imagini))
            {
                for (int i = 0; i < d.Pagini.Count; i++)
                {
                    var pag = d.Pagini[i];
                    // Rounding can reach zero for tiny pages, so each side is held to at least one
                    // pixel.
                    int w = (int)Math.Max(1, Math.Round(pag.Lat * f));
                    int h = (int)Math.Max(1, Math.Round(pag.Ina * f));
                    using (var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                    {
                        // The bitmap resolution is set to the target dpi so the point-based page
                        // unit below maps onto the computed pixel size.
                        bmp.SetResolution((float)dpi, (float)dpi);
                        using (Graphics g = Graphics.FromImage(bmp))
                        {
                            g.Clear(Color.White);
                            g.PageUnit = GraphicsUnit.Point;
                            Desenator.Pagina(g, d, i, true, f, cache, avert);
                        }
                        // Page numbers are 1-based without zero padding, so the returned list, not
                        // a text sort of the names, gives page order.
                        string cale = prefix + "-" + (i + 1) + ".png";
                        bmp.Save(cale, System.Drawing.Imaging.ImageFormat.Png);
                        cai.Add(cale);
                    }
                }
            }
            return cai;
        }
    }

    // Tipărirea: StandardPrintController, QueryPageSettings cu hârtia, orientarea
    // și marginile puse explicit pentru fiecare pagină.
    internal static class Tiparire
    {
        // Mono ține lista imprimantelor în tabele statice fără lacăt: un singur fir le folosește odată.
        private static readonly object lacat = new object();

        // Lista imprimantelor instalate.
        public static List<string> Imprimante()
        {
            // Any failure while enumerating is swallowed, so the list can be empty or hold only
            // the names read before the failure.
            var l = new List<string>();
            lock (lacat)
                try { foreach (string n in System.Drawing.Printing.PrinterSettings.InstalledPrinters) l.Add(n); }
                catch { }
            return l;
        }

        public static string Implicita()
        {
            // An empty string stands for either no default printer or a failed lookup.
            lock (lacat)
                try { return new System.Drawing.Printing.PrinterSettings().PrinterName ?? string.Empty; }
                catch { return string.Empty; }
        }

        public static bool Exista(string nume)
        {
            // Case-insensitive match against the installed list, so each call enumerates printers
            // again under the lock.
            foreach (string n in Imprimante()) if (string.Equals(n, nume, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // E imprimanta de scris în fișier? "Print to PDF", "XPS Document Writer"
        // ori o imprimantă cu portul PORTPROMPT: în registru.
        public static bool EFisier(string nume)
        {
            if (string.IsNullOrEmpty(nume)) return false;
            string l = nume.ToLowerInvariant();
            // Name checks come first and need no registry access; both are made on the lower-cased
            // name.
            if (l.Contains("print to pdf") || l.Contains("xps document writer")) return true;
            try
            {
                // The printer name is appended to the key path as given. A missing key yields null
                // and simply fails the port test, and any registry error counts as not a file
                // printer.
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Print\Printers\" + nume))
                {
                    string port = k == null ? null : k.GetValue("Port") as string;
                    // The port is trimmed and upper-cased before comparing, so surrounding spaces
                    // and letter case do not matter.
                    if (port != null && port.Trim().ToUpperInvariant() == "PORTPROMPT:") return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Picks the extension from the name alone. pdf is checked before xps, so a name containing
        /// both gets .pdf, and anything else gets .prn.
        /// </summary>
        public static string Extensie(string nume)
        {
            string l = (nume ?? string.Empty).ToLowerInvariant();
            if (l.Contains("pdf")) return ".pdf";
            if (l.Contains("xps")) return ".oxps";
            return ".prn";
        }

        // Tipărește desenul pe imprimanta dată (ori pe cea implicită, dacă e null/gol).
        // `id` intră în numele lucrării, ca s-o găsim în coada Windows.
        public static bool Tipareste(DesenDoc d, string imprimanta, string fisier, string id, Action<string> avert, Action tine, Func<bool> renunta, out int pagini, out string eroare)
        {
            // pagini reports how many pages went through PrintPage, including on failure, so the
            // caller can tell a partial print.
            pagini = 0;
            eroare = null;
            // An empty drawing fails before any printer is touched.
            if (d.Pagini.Count == 0) { eroare = "desenul foii n-are nicio pagină"; return false; }
            // Shared by both event handlers: it is the index of the next page to draw and, after
            // printing, the count of pages drawn.
            int facute = 0;
            // The bracketed id goes into the document name and is also passed to CoadaWindows as
            // the text to look for; with no id, the job is matched by exact name only.
            string simbolic = string.IsNullOrEmpty(id) ? string.Empty : "[" + id + "]";
            string nume = (string.IsNullOrEmpty(d.Titlu) ? "VANZARI" : d.Titlu)
                + (simbolic != string.Empty ? " " + simbolic : string.Empty);
            // Starts as the requested name and is replaced by the resolved name, which for an
            // empty request is the default printer's.
            string numeImprimanta = imprimanta;
            try
            {
                // The lock covers settings, page setup and the whole synchronous Print call, and
                // is released before the queue is watched.
                lock (lacat)
                using (var pd = new System.Drawing.Printing.PrintDocument())
                using (var poze = new CachePoze(d.Imagini))
                {
                    pd.PrintController = new System.Drawing.Printing.StandardPrintController();
                    pd.DocumentName = nume;
                    // Mono throws while it loads the settings of a name it doesn't know, where Windows
                    // leaves IsValid false; the check below reads IsValid either way.
                    if (!string.IsNullOrEmpty(imprimanta))
                        try { pd.PrinterSettings.PrinterName = imprimanta; } catch (NullReferenceException) { }
                    // IsValid is false when no printer is installed or the name is unknown; which
                    // message is used depends only on whether a name was given.
                    if (!pd.PrinterSettings.IsValid)
                    {
                        eroare = string.IsNullOrEmpty(imprimanta)
                            ? "calculatorul n-are nicio imprimantă"
                            : "imprimanta „" + imprimanta + "” nu există pe calculatorul ăsta";
                        return false;
                    }
                    numeImprimanta = pd.PrinterSettings.PrinterName;
                    // With a file path, the output goes to that file and its folder is created
                    // first; no queue tracking follows.
                    if (fisier != null)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(fisier));
                        pd.PrinterSettings.PrintToFile = true;
                        pd.PrinterSettings.PrintFileName = fisier;
                    }

                    // A4 din hârtia imprimantei; dacă lipsește, rămâne cea implicită
                    // a imprimantei și se zice.
                    System.Drawing.Printing.PaperSize a4 = null;
                    try
                    {
                        // Any exception from reading the paper list is swallowed and treated as no
                        // A4.
                        foreach (System.Drawing.Printing.PaperSize ps in pd.PrinterSettings.PaperSizes)
                            if (ps.Kind == System.Drawing.Printing.PaperKind.A4) { a4 = ps; break; }
                    }
                    catch { }
                    if (a4 == null) avert("imprimanta nu spune că are A4 — tipăresc pe hârtia ei");

                    // Zero margins with OriginAtMargins false put the drawing origin at the
                    // printable area's corner, which PrintPage then shifts back to the paper
                    // corner.
                    pd.OriginAtMargins = false;
                    pd.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0);
                    if (a4 != null)
                        pd.DefaultPageSettings.PaperSize = a4;
                    // The first page decides the default orientation; each page sets its own in
                    // QueryPageSettings.
                    pd.DefaultPageSettings.Landscape = d.Pagini[0].Peisaj;

                    // Micșorarea se spune o singură dată.
                    bool spusMicsorat = false;

                    pd.QueryPageSettings += (s, e) =>
                    {
                        // Raised before each page, while facute still indexes that page; the clamp
                        // keeps the index inside the list.
                        var pg = d.Pagini[Math.Min(facute, d.Pagini.Count - 1)];
                        e.PageSettings.Landscape = pg.Peisaj;
                        if (a4 != null) e.PageSettings.PaperSize = a4;
                        e.PageSettings.Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0);
                    };
                    pd.PrintPage += (s, e) =>
                    {
                        var pg = d.Pagini[facute];
                        Graphics g = e.Graphics;
                        g.PageUnit = GraphicsUnit.Point;
                        // Compensează marginile fizice ale imprimantei, ca (0,0) să fie colțul hârtiei.
                        g.TranslateTransform(
                            -e.PageSettings.HardMarginX * 0.72f,
                            -e.PageSettings.HardMarginY * 0.72f);
                        // PageBounds, like the hard margins above, is in hundredths of an inch,
                        // and 1/100 inch is 0.72 points. An A4 sheet of 827 x 1169 therefore gives
                        // about 595 x 842 points of room.
                        double avLat = e.PageBounds.Width * 0.72;
                        double avIna = e.PageBounds.Height * 0.72;
                        // Mono dă marginile hârtiei în picioare și pentru foaia culcată, pe care o tipărește culcată.
                        if (e.PageSettings.Landscape && pd.DefaultPageSettings.Landscape && avIna > avLat)
                        {
                            double t = avLat;
                            avLat = avIna;
                            avIna = t;
                        }
                        // A 2-point tolerance lets a page that is marginally larger than the paper
                        // print unscaled.
                        if (avLat + 2 < pg.Lat || avIna + 2 < pg.Ina)
                        {
                            // Scară uniformă: nu deformează desenul.
                            float f = (float)Math.Min(avLat / pg.Lat, avIna / pg.Ina);
                            // For a 595 x 842 page on 576 x 792 points of room, f = min(0.968,
                            // 0.941) = 0.941, which is reported once as 94%.
                            g.ScaleTransform(f, f);
                            if (!spusMicsorat)
                            {
                                avert(string.Format(CultureInfo.InvariantCulture,
                                    "hârtia imprimantei e mai mică decât foaia — micșorată la {0:0}%", f * 100));
                                spusMicsorat = true;
                            }
                        }
                        // Unlike Randare, this passes false and a factor of 1; any shrinking comes
                        // only from the Graphics transform set above.
                        Desenator.Pagina(g, d, facute, false, 1, poze, avert);
                        // Incremented only after a page is drawn, so an exception mid-page leaves
                        // facute at the number of pages completed.
                        facute++;
                        // Ends the job after the last page in d.Pagini.
                        e.HasMorePages = facute < d.Pagini.Count;
                    };
                    pd.Print();
                }
            }
            catch (Exception ex)
            {
                // On failure the count is the pages drawn before the exception; whether the
                // spooler kept them is not checked.
                pagini = facute;
                eroare = Mesaj(ex);
                return false;
            }
            pagini = facute;
            // Only printer-bound jobs are watched in the queue, and the watch's result and error
            // become this method's result.
            if (fisier == null) return CoadaWindows.Urmareste(numeImprimanta, nume, simbolic, facute, tine, renunta, out eroare);
            return true;
        }

        private static string Mesaj(Exception e)
        {
            // Flattens the message to one line, appends the native code for Win32 errors, and
            // prefixes it as a failure to deliver the sheet.
            string m = e.Message.Replace("\r", " ").Replace("\n", " ").Trim();
            var w = e as System.ComponentModel.Win32Exception;
            if (w != null) m += " (cod " + w.NativeErrorCode + ")";
            return "imprimanta n-a primit foaia: " + m;
        }
    }

    // Ce se vede la un pas despre o lucrare: coada Windows plus starea imprimantei.
    internal sealed class Privire
    {
        /// <summary>
        /// True when Gaseste found the job; the job fields below are filled only in that case and
        /// stay zero otherwise.
        /// </summary>
        public bool InCoada;
        public uint StareLucrare;
        public int PaginiTiparite;
        public uint StareImprimanta;
        public uint Atribute;
        public bool AltaSeTipareste;
        /// <summary>
        /// Set when the printer state could not be read on this pass, even though StareImprimanta
        /// may still hold earlier values.
        /// </summary>
        public bool ImprimantaNecunoscuta;
    }

    // Hotărăște, pas cu pas, dacă lucrarea a ieșit, nu iese ori încă așteptăm.
    internal sealed class Urmarire
    {
        /// <summary>
        /// All times are seconds since tracking started. CAUTA_S is how long a never-found job is
        /// awaited, PROBLEMA_S how long a reported fault may last without progress, and ASTEAPTA_S
        /// plus PE_PAGINA_S per page form the idle deadline, capped by MAX_S.
        /// </summary>
        public const double CAUTA_S = 6;
        public const double PROBLEMA_S = 45;
        public const double ASTEAPTA_S = 120;
        public const double PE_PAGINA_S = 15;
        public const double MAX_S = 600;

        /// <summary>
        /// L_ bits are tested against the job's status word, I_ bits against the printer's status
        /// word, and A_OFFLINE against the printer's attributes.
        /// </summary>
        public const uint L_PAUZA = 0x01, L_EROARE = 0x02, L_SE_STERGE = 0x04, L_TIPARESTE = 0x10,
            L_OFFLINE = 0x20, L_FARA_HARTIE = 0x40, L_TIPARITA = 0x80, L_STEARSA = 0x100,
            L_BLOCATA = 0x200, L_OM = 0x400, L_GATA = 0x1000;
        public const uint I_PAUZA = 0x01, I_EROARE = 0x02, I_HARTIE_BLOCATA = 0x08, I_FARA_HARTIE = 0x10,
            I_PROBLEMA_HARTIE = 0x40, I_OFFLINE = 0x80, I_TIPARESTE = 0x400, I_INDISPONIBILA = 0x1000,
            I_FARA_TONER = 0x40000, I_OM = 0x100000, I_CAPAC = 0x400000;
        public const uint A_OFFLINE = 0x0400;

        private readonly string imprimanta;
        private readonly int pagini;
        /// <summary>
        /// Set once the job has been seen in the queue, so later absence means it left rather than
        /// was never found.
        /// </summary>
        private bool gasita;
        /// <summary>
        /// Last time the printer was seen busy with no fault, starting at zero; the idle deadline
        /// counts from it.
        /// </summary>
        private double ocupataLa;
        /// <summary>
        /// Highest page count seen so far. It never decreases, so a lower reading does not undo
        /// progress.
        /// </summary>
        private int paginiMax;
        /// <summary>
        /// Job status from the last pass that saw the job, used to judge how it left the queue.
        /// </summary>
        private uint ultimaStare;
        /// <summary>
        /// Start of the current fault, or -1 when there is none.
        /// </summary>
        private double problemaDin = -1;

        /// <summary>
        /// Motiv is filled before each NuIese and Cum before each Iesit, for Urmareste to log or
        /// return.
        /// </summary>
        public string Motiv = string.Empty;
        public string Cum = string.Empty;

        public Urmarire(string imprimanta, int pagini)
        {
            // Messages fall back to the label "implicită" when no printer name was given. pagini
            // is at least 1, so the deadline and page comparisons always expect one page.
            this.imprimanta = string.IsNullOrEmpty(imprimanta) ? "implicită" : imprimanta;
            this.pagini = Math.Max(1, pagini);
        }

        /// <summary>
        /// Idle deadline of 120 s plus 15 s per page, at most 600 s: 3 pages give 165 s, and 40
        /// pages would give 720 s, capped to 600.
        /// </summary>
        public double Termen { get { return Math.Min(ASTEAPTA_S + PE_PAGINA_S * pagini, MAX_S); } }

        public Hotarare Pas(Privire p, double t)
        {
            if (!p.InCoada)
            {
                if (gasita)
                {
                    // Scoasă din coadă cât se ștergea, fără să fi fost tipărită.
                    if ((ultimaStare & (L_SE_STERGE | L_STEARSA)) != 0 && (ultimaStare & (L_TIPARITA | L_GATA)) == 0 && paginiMax < pagini)
                    {
                        Motiv = "lucrarea a fost anulată în coada Windows a imprimantei „" + imprimanta
                            + "” — " + CatAIesit();
                        return Hotarare.NuIese;
                    }
                    // Ieșită din coadă fără nicio pagină, pe o imprimantă offline ori pe pauză.
                    if (paginiMax == 0 && !p.ImprimantaNecunoscuta)
                    {
                        if ((p.Atribute & A_OFFLINE) != 0 || (p.StareImprimanta & I_PAUZA) != 0)
                        {
                            Motiv = "imprimanta „" + imprimanta + "” "
                                + ((p.Atribute & A_OFFLINE) != 0 ? "e pusă pe «offline» în Windows (ori e oprită)" : "e pusă pe pauză în Windows")
                                + ", iar lucrarea a fost scoasă din coadă — foaia n-a ieșit";
                            return Hotarare.NuIese;
                        }
                    }
                    Cum = "a ieșit din coada Windows";
                    return Hotarare.Iesit;
                }
                // A job never found within the first 6 s counts as printed; before that the loop
                // keeps looking.
                if (t >= CAUTA_S)
                {
                    Cum = "n-am găsit-o în coada Windows (ieșise deja ori driverul o numește altfel) — o socotesc ieșită";
                    return Hotarare.Iesit;
                }
                return Hotarare.Asteapta;
            }

            gasita = true;
            ultimaStare = p.StareLucrare;
            // creste also restarts a running fault's clock below, so a printer that keeps
            // producing pages is not given up on.
            bool creste = p.PaginiTiparite > paginiMax;
            if (creste) paginiMax = p.PaginiTiparite;
            // A printed or completed bit ends the watch at once, before any fault is considered.
            if ((p.StareLucrare & (L_TIPARITA | L_GATA)) != 0)
            {
                Cum = "Windows o arată tipărită";
                return Hotarare.Iesit;
            }

            // Only the first fault found is named; a fault while pages are still arriving restarts
            // its timer.
            string problema = Problema(p);
            if (problema == string.Empty) problemaDin = -1;
            else if (problemaDin < 0 || creste) problemaDin = t;
            if (problema == string.Empty)
            {
                // Cât timp imprimanta lucrează, termenul de așteptare se mută.
                if ((p.StareLucrare & L_TIPARESTE) != 0 || p.AltaSeTipareste || (p.StareImprimanta & I_TIPARESTE) != 0)
                    ocupataLa = t;
            }
            // A fault is reported only after 45 s and only while pages are still missing. For
            // example, paper out from 10 s with no new page gives NuIese at 55 s.
            if (problema != string.Empty && paginiMax < pagini && t - problemaDin >= PROBLEMA_S)
            {
                Motiv = "imprimanta „" + imprimanta + "” " + problema + " — " + CatAIesit();
                return Hotarare.NuIese;
            }
            // With no page yet, the deadline counts from the last busy moment. For one page (135
            // s), a printer last busy at 20 s and silent since fails at 155 s; 600 s is a hard
            // limit either way.
            if (paginiMax == 0)
            {
                if (t - ocupataLa >= Termen || t >= MAX_S)
                {
                    Motiv = "imprimanta „" + imprimanta + "” n-a scos foaia în " + Minute(t)
                        + " — stătea în coada Windows";
                    return Hotarare.NuIese;
                }
            }
            else if (t >= MAX_S)
            {
                Cum = "iese de " + Minute(t) + " (" + PaginiTiparite(paginiMax) + ") — n-o mai urmăresc, o socotesc ieșită";
                return Hotarare.Iesit;
            }
            return Hotarare.Asteapta;
        }

        private string CatAIesit()
        {
            return paginiMax == 0
                ? "foaia n-a ieșit"
                : "din foaie au ieșit doar " + paginiMax + " din " + pagini + " pagini";
        }

        public static string PaginiTiparite(int n)
        {
            // Chooses the Romanian wording by count: 1, 2 to 19, and 20 or more each take a
            // different form.
            return n == 1 ? "o pagină tipărită" : n < 20 ? n + " pagini tipărite" : n + " de pagini tipărite";
        }

        /// <summary>
        /// Checks run in order and the first match wins, so a printer both jammed and offline is
        /// reported as jammed; an empty result means no fault.
        /// </summary>
        public static string Problema(Privire p)
        {
            uint l = p.StareLucrare, im = p.StareImprimanta;
            if ((im & I_HARTIE_BLOCATA) != 0) return "are hârtia blocată";
            if ((im & I_FARA_HARTIE) != 0 || (l & L_FARA_HARTIE) != 0) return "n-are hârtie";
            if ((im & I_CAPAC) != 0) return "are capacul deschis";
            if ((im & I_FARA_TONER) != 0) return "n-are toner";
            if ((im & I_PROBLEMA_HARTIE) != 0) return "are o problemă cu hârtia";
            if ((im & (I_OFFLINE | I_INDISPONIBILA)) != 0 || (l & L_OFFLINE) != 0) return "e oprită ori deconectată";
            if ((p.Atribute & A_OFFLINE) != 0) return "e pusă pe «offline» în Windows (ori e oprită)";
            if ((im & I_PAUZA) != 0 || (l & L_PAUZA) != 0) return "e pusă pe pauză în Windows";
            if ((im & I_OM) != 0 || (l & L_OM) != 0) return "cere ceva de la om (vezi ecranul imprimantei)";
            if ((im & I_EROARE) != 0 || (l & (L_EROARE | L_BLOCATA)) != 0) return "e în eroare";
            return string.Empty;
        }

        public static string Minute(double s)
        {
            // Rounds to the nearest minute, with a minimum of one: 29 s gives one minute and 90 s
            // gives 2.
            int n = Math.Max(1, (int)Math.Floor(s / 60 + 0.5));
            return n == 1 ? "un minut" : n < 20 ? n + " minute" : n + " de minute";
        }
    }
}
