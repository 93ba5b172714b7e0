using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Text;

namespace VanzariPrint
{
    /// <summary>
    /// Desenul unei foi, cum îl trimite aplicația (câmpul „desen”) ori cum stă într-un fișier:
    /// paginile cu operațiile lor, în puncte, și pozele puse în el.
    /// </summary>
    internal sealed class DesenDoc
    {
        public int V = 1;
        public string Titlu = string.Empty;
        public List<PaginaDesen> Pagini = new List<PaginaDesen>();
        /// <summary>Id-ul pozei → octeții ei (PNG sau JPEG) în base64.</summary>
        public Dictionary<string, string> Imagini = new Dictionary<string, string>();

        /// <summary>
        /// Builds the document from the parsed JSON; anything that is not a drawing throws with a
        /// message a person can read. The ops themselves are checked only when drawn.
        /// </summary>
        public static DesenDoc DinJson(object o)
        {
            Dictionary<string, object> j = Json.Obiect(o);
            if (j == null) throw new FormatException("nu e un desen: trebuia un obiect JSON");
            IList pagini = Json.Lista(Json.Val(j, "pagini"));
            if (pagini == null) throw new FormatException("nu e un desen: lipsește lista „pagini”");
            DesenDoc d = new DesenDoc();
            d.V = (int)Json.Nr(Json.Val(j, "v"), 1);
            d.Titlu = Json.Sir(j, "titlu");
            foreach (object p in pagini)
            {
                Dictionary<string, object> pj = Json.Obiect(p);
                IList ops = Json.Lista(Json.Val(pj, "ops"));
                if (ops == null) throw new FormatException("pagina " + (d.Pagini.Count + 1) + " din desen n-are lista „ops”");
                PaginaDesen pg = new PaginaDesen();
                pg.Ops = new object[ops.Count];
                ops.CopyTo(pg.Ops, 0);
                pg.Lat = Json.Nr(Json.Val(pj, "lat"), pg.Lat);
                pg.Ina = Json.Nr(Json.Val(pj, "ina"), pg.Ina);
                pg.Peisaj = Json.Da(pj, "peisaj");
                d.Pagini.Add(pg);
            }
            Dictionary<string, object> im = Json.Obiect(Json.Val(j, "imagini"));
            if (im != null)
                foreach (KeyValuePair<string, object> kv in im)
                    d.Imagini[kv.Key] = Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
            return d;
        }

        /// <summary>Desenul dintr-un fișier UTF-8; „-” îl citește de la intrarea standard.</summary>
        public static DesenDoc DinFisier(string cale)
        {
            string text;
            if (cale == "-")
                using (StreamReader r = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)))
                    text = r.ReadToEnd();
            else text = File.ReadAllText(cale, Encoding.UTF8);
            return DinJson(Json.Parse(text));
        }
    }

    internal sealed class PaginaDesen
    {
        public object[] Ops = new object[0];
        // A4 în picioare, cât timp desenul nu spune altfel.
        public double Lat = 210 * DesenNou.MM;
        public double Ina = 297 * DesenNou.MM;
        /// <summary>Foaia se întoarce la imprimantă (culcată).</summary>
        public bool Peisaj;
    }

    // Desenează operațiile unei pagini: T, L, R, E, I, cu câmpurile în ordinea din DesenNou.
    internal static class Desenator
    {
        public static void Pagina(Graphics g, DesenDoc d, int pagina, bool ecran, double f, CachePoze poze, Action<string> avert)
        {
            // A printer does its own smoothing of lines; the PNG gets antialiased ones. Text is never
            // grid-fitted, so it keeps the width FontDesen measures.
            g.SmoothingMode = ecran ? SmoothingMode.AntiAlias : SmoothingMode.None;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            object[] ops = d.Pagini[pagina].Ops ?? new object[0];
            for (int i = 0; i < ops.Length; i++)
            {
                // One bad op costs only itself: the rest of the page is still drawn.
                try { Op(g, Json.Lista(ops[i]), ecran, f, poze); }
                catch (Exception e) { avert("pagina " + (pagina + 1) + ", operația " + (i + 1) + " sărită: " + e.Message); }
            }
        }

        static void Op(Graphics g, IList op, bool ecran, double f, CachePoze poze)
        {
            string fel = op != null && op.Count > 0 ? op[0] as string : null;
            switch (fel)
            {
                case "T":
                    FontDesen fnt = Sir(op, 4) == "b" ? Fonturi.Aldin : Fonturi.Normal;
                    double x = Nr(op, 1), m = Nr(op, 3);
                    Color? ct = Culoare(op, 5);
                    string s = Sir(op, 6), al = op.Count > 7 ? Sir(op, 7) : "l";
                    if (ct == null || s == string.Empty) return;
                    // x is the left end, the middle or the right end of the line, by alignment.
                    if (al == "c") x -= fnt.Latime(s, m) / 2;
                    else if (al == "r") x -= fnt.Latime(s, m);
                    fnt.Scrie(g, s, m, x, Nr(op, 2), ct.Value, f);
                    return;
                case "L":
                    using (Pen p = Creion(op, 5, 6, 7, ecran, f))
                        if (p != null) g.DrawLine(p, (float)Nr(op, 1), (float)Nr(op, 2), (float)Nr(op, 3), (float)Nr(op, 4));
                    return;
                case "R":
                case "E":
                    RectangleF r = new RectangleF((float)Nr(op, 1), (float)Nr(op, 2), (float)Nr(op, 3), (float)Nr(op, 4));
                    Color? u = Culoare(op, 5);
                    if (u != null)
                        using (Brush b = new SolidBrush(u.Value))
                            if (fel == "R") g.FillRectangle(b, r); else g.FillEllipse(b, r);
                    using (Pen p = Creion(op, 7, 6, fel == "R" ? 8 : -1, ecran, f))
                        if (p != null && fel == "R") g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
                        else if (p != null) g.DrawEllipse(p, r);
                    return;
                case "I":
                    string id = Sir(op, 5);
                    Image im = poze.Poza(id);
                    if (im == null) throw new FormatException("poza „" + id + "” lipsește din desen ori nu se poate citi");
                    g.DrawImage(im, new RectangleF((float)Nr(op, 1), (float)Nr(op, 2), (float)Nr(op, 3), (float)Nr(op, 4)));
                    return;
                default:
                    throw new FormatException("nu știu să desenez „" + fel + "”");
            }
        }

        // Creionul unei linii ori al unui contur; null: partea asta nu se desenează.
        static Pen Creion(IList op, int iLat, int iCuloare, int iLinii, bool ecran, double f)
        {
            double lat = Nr(op, iLat);
            Color? c = Culoare(op, iCuloare);
            if (c == null || lat <= 0) return null;
            // On screen a line is at least one pixel wide, so thin lines do not fade away.
            if (ecran) lat = Math.Max(lat, 1 / f);
            Pen p = new Pen(c.Value, (float)lat);
            IList linii = iLinii >= 0 && op.Count > iLinii ? Json.Lista(op[iLinii]) : null;
            if (linii != null && linii.Count > 0)
            {
                // GDI+ counts dash lengths in pen widths; the drawing gives them in points.
                float[] model = new float[linii.Count];
                for (int i = 0; i < model.Length; i++) model[i] = (float)(Json.Nr(linii[i], 1) / lat);
                p.DashPattern = model;
            }
            return p;
        }

        static object Camp(IList op, int i)
        {
            if (i >= op.Count) throw new FormatException("„" + op[0] + "” are doar " + op.Count + " câmpuri");
            return op[i];
        }

        static double Nr(IList op, int i)
        {
            double d = Json.Nr(Camp(op, i), double.NaN);
            if (double.IsNaN(d)) throw new FormatException("câmpul " + i + " din „" + op[0] + "” nu e număr");
            return d;
        }

        static string Sir(IList op, int i)
        {
            return Convert.ToString(Camp(op, i), CultureInfo.InvariantCulture) ?? string.Empty;
        }

        // „#rrggbb”; null: partea aceea nu se desenează.
        static Color? Culoare(IList op, int i)
        {
            object o = Camp(op, i);
            if (o == null) return null;
            string s = o as string;
            int v;
            if (s == null || s.Length != 7 || s[0] != '#' || !int.TryParse(s.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v))
                throw new FormatException("culoarea „" + o + "” nu e de forma #rrggbb");
            return Color.FromArgb(255, Color.FromArgb(v));
        }
    }

    // Un font al desenului: măsoară exact cum scrie Desenator.
    internal sealed class FontDesen
    {
        static readonly object L = new object();
        static readonly StringFormat FORMAT = Format();
        static readonly Graphics masura = Masura();
        readonly FontFamily familie;
        readonly FontStyle stil;

        public FontDesen(FontFamily familie, FontStyle stil)
        {
            this.familie = familie;
            this.stil = stil;
        }

        /// <summary>Lățimea textului în puncte, la mărimea m.</summary>
        public double Latime(string text, double m)
        {
            // Measured in pixels with a font of m pixels: the width comes out in points.
            lock (L)
                using (Font fo = new Font(familie, (float)m, stil, GraphicsUnit.Pixel))
                    return masura.MeasureString(text, fo, PointF.Empty, FORMAT).Width;
        }

        /// <summary>Scrie textul cu linia de bază la y (g are PageUnit în puncte, f pixeli pe punct).</summary>
        public void Scrie(Graphics g, string text, double m, double x, double y, Color c, double f)
        {
            // Text is placed in device pixels, the way it is measured: Mono's GDI+ puts text at the
            // wrong place and size when PageUnit is not Pixel.
            PointF[] p = { new PointF((float)x, (float)y), new PointF((float)x, (float)(y + m)) };
            using (Matrix lume = g.Transform) lume.TransformPoints(p);
            float k = (float)f;
            float px = (float)Math.Sqrt(Math.Pow(p[1].X - p[0].X, 2) + Math.Pow(p[1].Y - p[0].Y, 2)) * k;
            // DrawString places the top of the line box; the ascent lifts it to the baseline.
            float urcare = px * familie.GetCellAscent(stil) / familie.GetEmHeight(stil);
            GraphicsState st = g.Save();
            try
            {
                g.ResetTransform();
                g.PageUnit = GraphicsUnit.Pixel;
                g.PageScale = 1;
                using (Font fo = new Font(familie, px, stil, GraphicsUnit.Pixel))
                using (Brush b = new SolidBrush(c))
                    g.DrawString(text, fo, b, p[0].X * k, p[0].Y * k - urcare, FORMAT);
            }
            finally { g.Restore(st); }
        }

        static StringFormat Format()
        {
            // Typographic: no padding around the text, and trailing spaces count in the width.
            StringFormat s = (StringFormat)StringFormat.GenericTypographic.Clone();
            s.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoClip | StringFormatFlags.NoWrap;
            return s;
        }

        static Graphics Masura()
        {
            Graphics g = Graphics.FromImage(new Bitmap(1, 1));
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            return g;
        }
    }

    internal static class Fonturi
    {
        public static FontDesen Normal;
        public static FontDesen Aldin;

        /// <summary>Arial unde e instalat, altfel fontul fără serife al sistemului.</summary>
        public static void Incarca()
        {
            if (Normal != null) return;
            FontFamily fam;
            try { fam = new FontFamily("Arial"); }
            catch (ArgumentException) { fam = FontFamily.GenericSansSerif; }
            Normal = new FontDesen(fam, FontStyle.Regular);
            Aldin = new FontDesen(fam, fam.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold : FontStyle.Regular);
        }
    }

    /// <summary>Pozele desenului, citite o singură dată, la prima folosire.</summary>
    internal sealed class CachePoze : IDisposable
    {
        readonly Dictionary<string, string> date;
        readonly Dictionary<string, Image> poze = new Dictionary<string, Image>();

        public CachePoze(Dictionary<string, string> imagini)
        {
            date = imagini ?? new Dictionary<string, string>();
        }

        /// <summary>Null când desenul n-are poza ori octeții ei nu sunt o poză.</summary>
        public Image Poza(string id)
        {
            Image im;
            if (poze.TryGetValue(id, out im)) return im;
            string b64;
            if (date.TryGetValue(id, out b64))
            {
                // Copied into a Bitmap of its own, so the image no longer needs its stream.
                try
                {
                    using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(b64)))
                    using (Image citit = Image.FromStream(ms))
                        im = new Bitmap(citit);
                }
                catch (Exception) { im = null; }
            }
            poze[id] = im;
            return im;
        }

        public void Dispose()
        {
            foreach (Image im in poze.Values) if (im != null) im.Dispose();
            poze.Clear();
        }
    }
}
