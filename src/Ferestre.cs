using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace VanzariPrint
{
    internal static class Ferestre
    {
        private static Icon mare, mic;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr h);

        // ---- căsuțele: totdeauna cu textul și mesajul programului însuși ----

        public static void Eroare(string m)
        {
            MessageBox.Show(m, "VANZARI print", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void Atentie(string m)
        {
            MessageBox.Show(m, "VANZARI print", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static void Info(string m)
        {
            MessageBox.Show(m, "VANZARI print", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>Rulează f o singură dată după ms milisecunde, pe firul ferestrelor.</summary>
        public static void Dupa(int ms, MethodInvoker f)
        {
            // A WinForms timer ticks on the UI thread that created it, so this must be called from
            // that thread. Stopping on the first tick makes it run once.
            Timer t = new Timer();
            t.Interval = ms;
            t.Tick += delegate
            {
                t.Stop();
                t.Dispose();
                f();
            };
            t.Start();
        }

        // ---- pictograma ----

        /// <summary>Pictograma programului, 32×32, din resurse.</summary>
        public static Icon IconMare()
        {
            // Cached once per process, lazily and without locking; this is meant for the UI thread
            // only.
            if (mare == null)
            {
                using (MemoryStream ms = new MemoryStream(Resurse.Octeti("VanzariPrint.ico")))
                    mare = new Icon(ms, 32, 32);
            }
            return mare;
        }

        public static Icon IconMic()
        {
            if (mic == null)
            {
                using (MemoryStream ms = new MemoryStream(Resurse.Octeti("VanzariPrint.ico")))
                    mic = new Icon(ms, SystemInformation.SmallIconSize);
            }
            return mic;
        }

        /// <summary>Pictograma cu un punct colorat în colțul de jos (starea: verde, roșu).</summary>
        public static Icon CuPunct(Icon baza, Color c)
        {
            using (Bitmap bm = baza.ToBitmap())
            {
                using (Graphics g = Graphics.FromImage(bm))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    // The dot is half the icon wide, at least 7 px. For example, 32 px gives a 16
                    // px dot in the bottom-right corner.
                    int d = Math.Max(7, bm.Width / 2);
                    Rectangle r = new Rectangle(bm.Width - d, bm.Height - d, d - 1, d - 1);
                    using (SolidBrush b = new SolidBrush(c))
                        g.FillEllipse(b, r);
                    using (Pen p = new Pen(Color.White, Math.Max(1f, bm.Width / 16f)))
                        g.DrawEllipse(p, r);
                }
                // GetHicon creates a new native handle that Icon.FromHandle does not own: the
                // icon returned is a copy with a handle of its own, and this one is destroyed.
                IntPtr h = bm.GetHicon();
                Icon ic = (Icon)Icon.FromHandle(h).Clone();
                DestroyIcon(h);
                return ic;
            }
        }

        // ---- scara: textul arată același pe 100% și pe 150% ----

        public static float Scara(Control c)
        {
            // Example: 144 DPI gives 1.5, 96 DPI gives 1.0.
            using (Graphics g = c.CreateGraphics())
                return g.DpiX / 96f;
        }

        public static Label Eticheta(string text, bool aldin, float marime)
        {
            Label l = new Label();
            l.Text = text;
            l.AutoSize = true;
            l.Margin = new Padding(0, 6, 0, 2);
            Font f = SystemFonts.MessageBoxFont;
            l.Font = new Font(f.FontFamily, marime > 0 ? marime : f.SizeInPoints, aldin ? FontStyle.Bold : FontStyle.Regular);   // optional larger font size, else inherit system default
            return l;
        }

        // ---- probă: nimic pe ecran, nimic în bara de activități ----

        public static void PentruProba(Form f)
        {
            if (Program.Opt == null || !Program.Opt.Proba) return;
            f.StartPosition = FormStartPosition.Manual;
            // Moved off screen instead of hidden, so the form still shows, draws and can be
            // captured.
            f.Location = new Point(-5000, -5000);     // în afara ecranului
            f.ShowInTaskbar = false;
        }
    }

    internal static class Captura
    {
        /// <summary>
        /// Counter that keeps capture names unique within a process; the process id keeps them
        /// apart across runs.
        /// </summary>
        private static int n;

        /// <summary>Salvează captura ferestrei puțin după ce s-a afișat (doar cu opțiunea de captură).</summary>
        public static void Programeaza(Form f, string nume)
        {
            if (Program.Opt == null || Program.Opt.Captura == null) return;
            Ferestre.Dupa(800, delegate
            {
                // The form may have closed during the 800 ms delay.
                if (!f.IsDisposed && f.Visible) Salveaza(f, nume);
            });
        }

        /// <summary>Desen pe buffer, fără capturarea ecranului: merge și în sesiuni fără consolă.</summary>
        public static string Salveaza(Form f, string nume)
        {
            if (Program.Opt == null || Program.Opt.Captura == null) return null;
            try
            {
                Directory.CreateDirectory(Program.Opt.Captura);
                n++;
                string iesire = Path.Combine(Program.Opt.Captura, nume + "-" + System.Diagnostics.Process.GetCurrentProcess().Id + "-" + n + ".png");
                using (Bitmap bm = new Bitmap(f.Width, f.Height))
                {
                    // DrawToBitmap paints the form itself, so a covered or off-screen form still
                    // gives its real content.
                    f.DrawToBitmap(bm, new Rectangle(0, 0, f.Width, f.Height));
                    bm.Save(iesire, System.Drawing.Imaging.ImageFormat.Png);
                }
                Jurnal.Scrie("captura ferestrei: " + iesire);
                return iesire;
            }
            catch (Exception e)
            {
                Jurnal.Scrie("captura n-a mers: " + e.Message);
                return null;
            }
        }
    }

    internal static class Resurse
    {
        /// <summary>Octeții unei resurse puse în program (pictograma).</summary>
        public static byte[] Octeti(string nume)
        {
            using (Stream s = typeof(Resurse).Assembly.GetManifestResourceStream(nume))
            {
                if (s == null) throw new FileNotFoundException("resursa „" + nume + "” lipsește din program");
                using (MemoryStream m = new MemoryStream())
                {
                    s.CopyTo(m);
                    return m.ToArray();
                }
            }
        }
    }
}
