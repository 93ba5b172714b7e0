using System;
using System.IO;
using System.Threading;
using Xunit;

namespace VanzariPrint.Tests
{
    public class TiparireTests
    {
        [Fact]
        public void Tipareste_TrimiteFoaiaLaImprimantaNumita()
        {
            // The printer stand-in writes each job it gets into this folder.
            string dosar = "/var/spool/vanzari-print/Imprimanta-2";
            int inainte = Directory.Exists(dosar) ? Directory.GetFiles(dosar).Length : 0;
            Optiuni opt = Optiuni.Citeste(new[] { "--dir", Ajutor.DosarNou(), "--tipareste", "proba", "--imprimanta", "Imprimanta-2" });

            Assert.Equal(0, Comenzi.Tipareste(opt));

            for (int i = 0; i < 100 && Directory.GetFiles(dosar).Length == inainte; i++) Thread.Sleep(100);
            Assert.Equal(inainte + 1, Directory.GetFiles(dosar).Length);
            Assert.Equal(1, Comenzi.Tipareste(Optiuni.Citeste(new[] { "--tipareste", "proba", "--imprimanta", "Nimic" })));
        }

        [Fact]
        public void Tipareste_FoaiaCulcataUmpleHartia()
        {
            DesenDoc d = DesenDoc.DinJson(Json.Parse("{\"pagini\":[{\"peisaj\":true,\"lat\":841.89,\"ina\":595.28,"
                + "\"ops\":[[\"R\",10,10,820,570,null,\"#ff0000\",2,null]]}]}"));
            System.Collections.Generic.List<string> avert = new System.Collections.Generic.List<string>();
            int pagini;
            string eroare;

            Assert.True(Tiparire.Tipareste(d, null, Path.Combine(Ajutor.DosarNou(), "x.pdf"), "t", avert.Add, null, null, out pagini, out eroare), eroare);
            Assert.Equal(1, pagini);
            Assert.DoesNotContain(avert, a => a.Contains("micșorată"));
        }

        [Fact]
        public void Urmarire_HotarasteDupaCoada()
        {
            // Seen in the queue, then gone: it came out.
            Urmarire u = new Urmarire("P", 2);
            Assert.Equal(Hotarare.Asteapta, u.Pas(new Privire { InCoada = true, StareLucrare = Urmarire.L_TIPARESTE }, 1));
            Assert.Equal(Hotarare.Iesit, u.Pas(new Privire(), 2));

            // Never found: counted out only after CAUTA_S.
            u = new Urmarire("P", 1);
            Assert.Equal(Hotarare.Asteapta, u.Pas(new Privire(), 1));
            Assert.Equal(Hotarare.Iesit, u.Pas(new Privire(), Urmarire.CAUTA_S));

            // The printed flag wins over a printer problem.
            Assert.Equal(Hotarare.Iesit, new Urmarire("P", 1).Pas(new Privire
            { InCoada = true, StareLucrare = Urmarire.L_TIPARITA, StareImprimanta = Urmarire.I_FARA_HARTIE }, 0));

            // A problem stops the wait only once it has lasted PROBLEMA_S.
            u = new Urmarire("P", 1);
            Privire fara = new Privire { InCoada = true, StareImprimanta = Urmarire.I_FARA_HARTIE };
            Assert.Equal(Hotarare.Asteapta, u.Pas(fara, 1));
            Assert.Equal(Hotarare.Asteapta, u.Pas(fara, Urmarire.PROBLEMA_S));
            Assert.Equal(Hotarare.NuIese, u.Pas(fara, 1 + Urmarire.PROBLEMA_S));
            Assert.Contains("n-are hârtie", u.Motiv);

            // Waiting in the queue with no page past the time limit.
            u = new Urmarire("P", 1);
            Assert.Equal(Hotarare.Asteapta, u.Pas(new Privire { InCoada = true }, 10));
            Assert.Equal(Hotarare.NuIese, u.Pas(new Privire { InCoada = true }, u.Termen));
            Assert.Contains("n-a scos foaia", u.Motiv);

            // Gone from the queue while it was being deleted, pages missing: cancelled.
            u = new Urmarire("P", 2);
            u.Pas(new Privire { InCoada = true, StareLucrare = Urmarire.L_SE_STERGE, PaginiTiparite = 1 }, 1);
            Assert.Equal(Hotarare.NuIese, u.Pas(new Privire(), 2));
            Assert.Contains("anulată", u.Motiv);
        }
    }
}
