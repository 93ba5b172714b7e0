/*
 * Builds a one-page vector drawing of text, lines, rectangles and ellipses as a list of tagged
 * operation arrays and wraps it in a DesenDoc, the same type the agent prints for server jobs.
 * Coordinates are in points with y growing down the page, written as millimetres times MM. Proba
 * uses these builders to lay out an A4 test page with the link details, a diacritics sample, a 10
 * cm ruler and three 5 cm shapes, so scaling and margins can be checked on paper.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VanzariPrint
{
    internal sealed class DesenNou
    {
        /// <summary>
        /// One millimetre in points (72 / 25.4).
        /// </summary>
        public const double MM = 2.834645669291339;
        /// <summary>
        /// Each entry is an object[] tagged "T", "L", "R" or "E", followed by the call's arguments
        /// in order.
        /// </summary>
        readonly List<object> ops = new List<object>();

        public void T(double x, double y, double m, string f, string c, string s, string al)
        {
            ops.Add(new object[] { "T", x, y, m, f, c, s, al });
        }

        // Rupe textul la cuvinte ca să încapă pe lățimea `lat`; întoarce y-ul de sub ultimul rând.
        public double Rupt(double x, double y, double lat, double m, string f, string c, string s,
            string al)
        {
            // Only "b" measures with the bold font; any other value uses the normal one.
            FontDesen fnt = f == "b" ? Fonturi.Aldin : Fonturi.Normal;
            string rand = string.Empty;
            // Greedy wrap: a word that would overflow starts a new line, but a single word wider
            // than lat stays whole on its own line.
            foreach (string cuv in s.Split(' '))
            {
                string randNou = rand == string.Empty ? cuv : rand + " " + cuv;
                if (rand != string.Empty && fnt.Latime(randNou, m) > lat)
                {
                    // For centred text the anchor moves to the middle of the box.
                    T(al == "c" ? x + lat / 2 : x, y, m, f, c, rand, al);
                    // Line height is 1.3 × size, so 14.3 points at size 11.
                    y += m * 1.3;
                    rand = cuv;
                }
                else
                {
                    rand = randNou;
                }
            }
            if (rand != string.Empty)
            {
                T(al == "c" ? x + lat / 2 : x, y, m, f, c, rand, al);
            }
            // Even an empty string adds one line height.
            return y + m * 1.3;
        }

        public void L(double x1, double y1, double x2, double y2, double g, string c, double[] p)
        {
            ops.Add(new object[] { "L", x1, y1, x2, y2, g, c, p });
        }

        public void R(double x, double y, double w, double h, string u, string c, double g,
            double[] p)
        {
            ops.Add(new object[] { "R", x, y, w, h, u, c, g, p });
        }

        public void E(double x, double y, double w, double h, string u, string c, double g)
        {
            ops.Add(new object[] { "E", x, y, w, h, u, c, g });
        }

        /// <summary>
        /// ToArray copies the list, so operations added afterwards do not change the returned page.
        /// </summary>
        public DesenDoc Gata(string titlu)
        {
            DesenDoc doc = new DesenDoc();
            doc.Titlu = titlu;
            PaginaDesen pag = new PaginaDesen();
            pag.Ops = ops.ToArray();
            doc.Pagini.Add(pag);
            return doc;
        }

        public static DesenDoc Proba(Config c, string imprimanta)
        {
            DesenNou d = new DesenNou();

            // Chenarul la 1 cm de marginea foii și banda de sus.
            d.R(10 * MM, 10 * MM, 210 * MM - 20 * MM, 297 * MM - 20 * MM,
                null, "#1e3a8a", 0.8, null);
            // Fill only, no outline: the 26 mm band behind the title.
            d.R(10 * MM, 10 * MM, 210 * MM - 20 * MM, 26 * MM, "#e8edf6", null, 0,
                null);

            d.T(210 * MM / 2, 24 * MM, 20, "b", "#1e3a8a",
                "VANZARI print", "c");
            d.T(210 * MM / 2, 31 * MM, 11, "n", "#555555",
                "pagină de probă — dacă o ții în mână, printul merge", "c");

            string[][] linii = new string[][]
            {
                new string[] { "Numele din aplicație:", c.Legat ? c.Nume : "(calculatorul nu e legat)" },
                new string[] { "Calculatorul (Windows):", System.Environment.MachineName },
                new string[] { "Imprimanta:", string.IsNullOrEmpty(imprimanta) ? "(niciuna)" : imprimanta },
                new string[] { "Legat la:", c.Legat ? c.Server : "—" },
                new string[] { "Tipărită la:", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture) },
                new string[] { "Versiunea programului:", Program.VERSIUNE },
            };
            // Labels sit at 20 mm, values at 78 mm, one row every 7 mm.
            double y = 50 * MM;
            foreach (string[] linie in linii)
            {
                d.T(20 * MM, y, 11, "b", "#000000", linie[0], "l");
                d.T(78 * MM, y, 11, "n", "#000000", linie[1], "l");
                y += 7 * MM;
            }
            y += 4 * MM;
            d.Rupt(20 * MM, y, 170 * MM, 11, "n", "#000000",
                "Diacritice: ĂÂÎȘȚ ăâîșț — trebuie să arate ca aici, nu cu semne ciudate.", "l");

            // Linia de măsură: 10 cm fix, semne la fiecare jumătate de cm, cifre la fiecare cm.
            double x0 = 20 * MM;
            double sus = 125 * MM;
            d.T(20 * MM, sus - 9 * MM, 11, "b", "#000000",
                "Linia de mai jos are exact 10 cm:", "l");
            d.L(x0, sus, x0 + 100 * MM, sus, 0.8, "#000000", null);
            // 21 ticks 5 mm apart span the 100 mm line; even ones are 4 mm tall and numbered cm /
            // 2, so cm = 6 sits 30 mm in, labelled 3. Ticks rise above the line because y grows
            // downward.
            for (int cm = 0; cm <= 20; cm++)
            {
                double x = x0 + cm * 5 * MM;
                double h = cm % 2 == 0 ? 4 * MM : 2 * MM;
                d.L(x, sus, x, sus - h, 0.5, "#000000", null);
                if (cm % 2 == 0)
                {
                    d.T(x, sus + 5 * MM, 8, "n", "#555555",
                        (cm / 2).ToString(CultureInfo.InvariantCulture), "c");
                }
            }
            d.T(x0 + 100 * MM + 3 * MM, sus + MM, 9, "n", "#555555", "cm", "l");

            d.Rupt(20 * MM, sus + 13 * MM, 170 * MM, 10, "n", "#555555",
                "Dacă pe hârtie iese mai scurtă, imprimanta micșorează foaia: alege „Mărime reală” "
                + "(100%) în setările ei.", "l");

            // Trei forme de 5 cm, una lângă alta, fiecare cu numele dedesubt.
            string[][] forme = new string[][]
            {
                new string[] { "pătrat de 5 × 5 cm", "D" },
                new string[] { "cerc cu diametrul de 5 cm", "E" },
                new string[] { "chenar punctat", "P" },
            };
            double p = 160 * MM;
            const double LAT = 50 * MM;
            // Shapes start at 20, 80 and 140 mm, so the last ends at 190 mm, inside the border at
            // 200 mm.
            double xf = 20 * MM;
            foreach (string[] fr in forme)
            {
                double mj = xf + LAT / 2;
                if (fr[1] == "D")
                    d.R(xf, p, LAT, LAT, null, "#000000", 0.5, null);
                else if (fr[1] == "E")
                    d.E(xf, p, LAT, LAT, "#e8edf6", "#1e3a8a", 0.8);
                else
                    d.R(xf, p, LAT, LAT, null, "#000000", 0.5, new double[] { 3, 2 });
                d.T(mj, p + LAT + 7 * MM, 10, "n", "#555555", fr[0], "c");
                xf += 60 * MM;
            }

            // Centred text is anchored at 20 + 170 / 2 = 105 mm, the middle of the 210 mm page.
            d.Rupt(20 * MM, 268 * MM, 170 * MM, 9, "n", "#555555",
                "Chenarul albastru e la 1 cm de marginea foii. Dacă îi lipsește o bucată, imprimanta nu "
                + "tipărește atât de aproape de margine.", "c");

            return d.Gata("Probă VANZARI print");
        }
    }
}
