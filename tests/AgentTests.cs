/*
 * Tests that run an Agent against an in-process Aplicatie on a free port, with a new folder for
 * each test. Every test links the computer through Legare.Leaga with a fresh code, starts the
 * agent, and queues jobs with AdaugaLucrare. It then polls the application's job and computer
 * lists until the expected state shows up.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using VanzariAplicatie;
using Xunit;

namespace VanzariPrint.Tests
{
    public class AgentTests : IDisposable
    {
        /// <summary>
        /// Two pages: the first has one left-aligned black text op of size 12 at (50,50), with
        /// fields in Desenator's T order; the second page is empty but still counts as a page.
        /// </summary>
        const string DESEN = "{\"titlu\":\"d\",\"pagini\":[{\"ops\":[[\"T\",50,50,12,\"n\",\"#000000\",\"unu\",\"l\"]]},{\"ops\":[]}]}";
        readonly Aplicatie ap = new Aplicatie(Ajutor.PortLiber());
        readonly string dir = Ajutor.DosarNou();
        Agent agent;

        public void Dispose()
        {
            // The agent exists only if Porneste ran, and it is stopped before the application goes
            // down.
            if (agent != null) agent.Opreste(10000);
            ap.Dispose();
        }

        /// <summary>
        /// Every option set starts with --dir pointing at this test's folder, so config.json and
        /// the job file stay inside it.
        /// </summary>
        Optiuni Opt(params string[] a) { return Optiuni.Citeste(new[] { "--dir", dir }.Concat(a).ToArray()); }

        Config Leaga(Optiuni opt, string nume)
        {
            Config c;
            // Null means the link worked. Each call gets a new code, because the application
            // refuses a code that was already used. The config read first is passed as the old
            // one.
            Assert.Null(Legare.Leaga(opt, Config.Citeste(opt.FisierConfig), ap.Adresa, ap.CodNou(Aplicatie.VALABIL), nume, "Imprimanta-2", out c));
            return c;
        }

        void Porneste(Optiuni opt)
        {
            // Desenator takes its fonts from Fonturi, so they must be loaded before the agent
            // draws; a second call returns at once.
            Fonturi.Incarca();
            agent = new Agent(opt, Config.Citeste(opt.FisierConfig));
            agent.Porneste();
        }

        Lucrare Lucrarea(string id) { return ap.Lucrari.First(l => l.Id == id); }

        static void Asteapta(Func<bool> cond)
        {
            // Polls up to 300 times, 100 ms apart (about 30 s), then asserts once more so a
            // timeout fails.
            for (int i = 0; i < 300 && !cond(); i++) Thread.Sleep(100);
            Assert.True(cond());
        }

        [Fact]
        public void Agent_TiparesteLucrareaSiORaporteaza()
        {
            Optiuni opt = Opt();
            Config c = Leaga(opt, "BIROU");
            Porneste(opt);
            string id = ap.AdaugaLucrare(c.Id, "Factura 1", Json.Parse(DESEN), null);

            Asteapta(() => Lucrarea(id).Stare == "tiparita");
            // Two pages, because DESEN has two even though the second draws nothing.
            Assert.Equal(2, Lucrarea(id).Pagini);
            Assert.Equal("Imprimanta-2", Lucrarea(id).Imprimanta);
            Assert.Contains("Imprimanta-2", ap.Calculatoare[0].Imprimante);

            // A test page prints and is not reported.
            agent.ProbaLocala();
            // Two prints means the job plus the test page; the single job in the application shows
            // the test page was not reported.
            Asteapta(() => agent.Stare.Tiparite == 2);
            Assert.Single(ap.Lucrari);

            // Linked again from outside (--leaga while it runs): the new config.json is picked up.
            Config nou = Leaga(opt, "ALT");
            Asteapta(() => agent.Cfg.Id == nou.Id);

            // Unlinked in the application: DEZLEGAT.
            ap.Dezleaga(nou.Id);
            Asteapta(() => agent.Stare.Dezlegat);
        }

        [Fact]
        public void Agent_TiparesteCatFereastraCitesteImprimantele()
        {
            Optiuni opt = Opt();
            Config c = Leaga(opt, "BIROU");
            // What the status window and the tray menu do after every change the agent announces.
            bool gata = false;
            // Reads the printer lists in a loop while the agent prints; all five jobs must still
            // end as tiparita.
            Thread fereastra = new Thread(() => { while (!Volatile.Read(ref gata)) { Tiparire.Imprimante(); Tiparire.Implicita(); } });
            fereastra.Start();
            string[] id = Enumerable.Range(1, 5).Select(i => ap.AdaugaLucrare(c.Id, "F" + i, Json.Parse(DESEN), null)).ToArray();
            try
            {
                Porneste(opt);
                Asteapta(() => id.All(i => Lucrarea(i).Stare == "tiparita" || Lucrarea(i).Stare == "eroare"));
            }
            finally { Volatile.Write(ref gata, true); fereastra.Join(); }
            Assert.All(id, i => Assert.Equal("tiparita", Lucrarea(i).Stare));
        }

        [Fact]
        public void Agent_SareLucrareaLuataSiRaporteazaDesenulStricat()
        {
            string pdf = Path.Combine(dir, "pdf");
            Optiuni opt = Opt("--pdf-in", pdf);
            Config c = Leaga(opt, "BIROU");
            string luata = ap.AdaugaLucrare(c.Id, "Luată", Json.Parse(DESEN), null);
            // Claims the job for another run, "alta", before the agent starts. The agent's own
            // incep then gets 409, and the job must stay taken by alta.
            Assert.Equal(200, Retea.Cere(ap.Adresa, "POST", "/api/imprimanta/incep",
                new System.Collections.Generic.Dictionary<string, object> { { "id", luata }, { "instanta", "alta" } }, c.Cheie, 5000).Cod);
            // A plain string instead of a drawing object, so this job must end as eroare.
            string stricata = ap.AdaugaLucrare(c.Id, "Stricată", "nu e desen", null);
            string buna = ap.AdaugaLucrare(c.Id, "Bună", Json.Parse(DESEN), null);
            Porneste(opt);

            Asteapta(() => Lucrarea(buna).Stare == "tiparita");
            // With --pdf-in the job is reported as written to a file, and only the good job
            // produces a PDF.
            Assert.True(Lucrarea(buna).Fisier);
            Assert.Single(Directory.GetFiles(pdf, "*.pdf"));
            Assert.Equal("eroare", Lucrarea(stricata).Stare);
            Assert.Contains("nu se poate citi", Lucrarea(stricata).Motiv);
            Assert.Equal("alta", Lucrarea(luata).Instanta);
            Assert.Equal("luata", Lucrarea(luata).Stare);
        }

        [Fact]
        public void Agent_NuTiparesteDeDouaOriDupaCadereSiAsteaptaAplicatia()
        {
            Optiuni opt = Opt();
            Config c = Leaga(opt, "BIROU");
            string id = ap.AdaugaLucrare(c.Id, "Factura 2", Json.Parse(DESEN), null);
            // Fakes a job file left in phase "tiparesc" by a run that stopped mid-print, so the
            // job must be reported as an error rather than printed again.
            File.WriteAllText(opt.FisierLucru, Json.Scrie(new LucrareInCurs { Id = id, Titlu = "Factura 2", Faza = "tiparesc" }.Dict()));
            ap.Jos();
            Porneste(opt);

            // The agent has tried the application and found it down; only then does the
            // application come back.
            Asteapta(() => agent.Stare.Contactat && !agent.Stare.Online);
            ap.Sus();
            Asteapta(() => Lucrarea(id).Stare == "eroare");
            Assert.Contains("s-a oprit chiar în timp ce tipărea", Lucrarea(id).Motiv);
            Assert.Equal(0, agent.Stare.Tiparite);
            // Once the job is reported, the job file is removed.
            Asteapta(() => !File.Exists(opt.FisierLucru));
        }
    }
}
