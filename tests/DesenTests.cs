/*
 * Runs the drawing pipeline end to end: a JSON drawing written to disk is parsed, rendered by
 * Comenzi.Randeaza into one PNG per page, and checked by pixel. The other tests check
 * DesenDoc.DinJson validation, the warning path of Desenator.Pagina, and the word wrapping of
 * DesenNou.Rupt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;

namespace VanzariPrint.Tests
{
    public class DesenTests
    {
        [Fact]
        public void Randeaza_ScrieOPaginaPngPentruFiecarePagina()
        {
            string d = Ajutor.DosarNou();
            string desen = Path.Combine(d, "desen.json");
            // The first page has a 2-point black line at y 100. The second page sets its own lat
            // and ina with peisaj, so its image size must come out swapped.
            File.WriteAllText(desen, "{\"v\":1,\"titlu\":\"t\",\"pagini\":["
                + "{\"ops\":[[\"L\",0,100,595,100,2,\"#000000\",null],[\"T\",50,50,12,\"b\",\"#000000\",\"ĂȘ\",\"l\"]]},"
                + "{\"lat\":841.89,\"ina\":595.28,\"peisaj\":true,\"ops\":[]}]}");
            // At 72 dpi one point is one pixel, so the line lands on pixel row 100 and the page
            // sizes round to whole pixels, for example 841.89 to 842.
            Optiuni opt = Optiuni.Citeste(new[] { "--randeaza", desen, Path.Combine(d, "p"), "--dpi", "72" });

            Assert.Equal(0, Comenzi.Randeaza(opt));

            using (Bitmap p1 = new Bitmap(Path.Combine(d, "p-1.png")))
            using (Bitmap p2 = new Bitmap(Path.Combine(d, "p-2.png")))
            {
                Assert.Equal(new Size(595, 842), p1.Size);
                Assert.Equal(new Size(842, 595), p2.Size);
                Assert.True(p1.GetPixel(300, 100).GetBrightness() < 0.5f);
                Assert.True(p1.GetPixel(300, 120).GetBrightness() > 0.9f);
            }
        }

        [Fact]
        public void DinJson_RefuzaCeNuEDesen()
        {
            // An array, an object without pagini, and a page without ops must each fail with a
            // message that mentions desen.
            foreach (string j in new[] { "[1,2]", "{\"titlu\":\"x\"}", "{\"pagini\":[{\"lat\":10}]}" })
            {
                FormatException e = Assert.Throws<FormatException>(() => DesenDoc.DinJson(Json.Parse(j)));
                Assert.Contains("desen", e.Message);
            }
            DesenDoc d = DesenDoc.DinJson(Json.Parse("{\"pagini\":[{\"ops\":[]}]}"));
            Assert.Equal(1, d.V);
            Assert.Equal(210 * DesenNou.MM, d.Pagini[0].Lat, 3);
        }

        [Fact]
        public void Pagina_SareCuAvertismentOperatiaCeNuSePoateDesena()
        {
            Fonturi.Incarca();
            // Five ops are broken in different ways: an unknown kind, an absent image, a
            // non-numeric coordinate, a colour not written as hex, and too few fields. The last op
            // is a good line at y 5.
            DesenDoc d = DesenDoc.DinJson(Json.Parse("{\"pagini\":[{\"ops\":["
                + "[\"Z\",1],[\"I\",0,0,10,10,\"lipsa\"],[\"L\",0,0,\"x\",1,1,\"#000000\",null],[\"R\",0,0,5,5,\"rosu\",null,0,null],"
                + "[\"T\",1],[\"L\",0,5,20,5,1,\"#000000\",null]]}]}"));
            List<string> avert = new List<string>();
            using (Bitmap bmp = new Bitmap(20, 20))
            {
                bmp.SetResolution(72, 72);
                using (Graphics g = Graphics.FromImage(bmp))
                using (CachePoze poze = new CachePoze(d.Imagini))
                {
                    g.Clear(Color.White);
                    g.PageUnit = GraphicsUnit.Point;
                    Desenator.Pagina(g, d, 0, true, 1, poze, avert.Add);
                }
                // The good line after the bad ops is still drawn.
                Assert.True(bmp.GetPixel(10, 5).GetBrightness() < 0.5f);
            }
            // One warning per bad op, in op order.
            Assert.Equal(5, avert.Count);
            Assert.Contains("„Z”", avert[0]);
            Assert.Contains("lipsa", avert[1]);
        }

        [Fact]
        public void Rupt_RupeLaCuvantCandNuIncape()
        {
            Fonturi.Incarca();
            DesenNou d = new DesenNou();
            // The width holds either half of the text but not the whole, so Rupt must break
            // between doi and trei.
            double lat = Math.Max(Fonturi.Normal.Latime("unu doi", 10), Fonturi.Normal.Latime("trei patru", 10)) + 1;
            double y = d.Rupt(0, 100, lat, 10, "n", "#000000", "unu doi trei patru", "l");
            object[] ops = d.Gata("t").Pagini[0].Ops;
            Assert.Equal(2, ops.Length);
            Assert.Equal("unu doi", ((object[])ops[0])[6]);
            Assert.Equal("trei patru", ((object[])ops[1])[6]);
            // Each T op keeps its text at index 6. Two lines of 13 points each at size 10 move y
            // from 100 to 126.
            Assert.Equal(100 + 2 * 13.0, y, 6);
        }
    }
}
