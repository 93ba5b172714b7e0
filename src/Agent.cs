/*
 * Runs the print agent: a background loop polls the web application for print jobs, prints them
 * through Tiparire and reports each outcome, while also watching config.json and printing local
 * test pages on request. Shared state (config, status snapshot, job in progress, test-page queue,
 * recently finished ids) lives behind the lock L, and public members hand out copies so callers
 * never hold it. A job moves through phases that are written to lucru.json before each risky step,
 * so after a crash or a network drop CitesteInCurs and Lucreaza resume it instead of starting
 * over. Every visible change goes through Anunta, which rewrites the status file and raises
 * Schimbat.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace VanzariPrint
{
    /// <summary>
    /// Status snapshot that is only changed under Agent.L; readers get a copy through Agent.Stare.
    /// </summary>
    internal sealed class StareAgent
    {
        /// <summary>
        /// Set once any reply or failure has come back for the current link, and cleared when the
        /// key or server changes; Offline uses it to log the very first failure.
        /// </summary>
        public bool Contactat;
        public bool Online;
        /// <summary>
        /// True after a 401: the loop stops asking for work and only rechecks every
        /// VERIFICA_DEZLEGAT.
        /// </summary>
        public bool Dezlegat;
        public DateTime UltimaLegatura = DateTime.MinValue;
        /// <summary>
        /// Local time the current outage began; repeated failures leave it unchanged.
        /// </summary>
        public DateTime OfflineDin = DateTime.MinValue;
        public string EroareRetea = string.Empty;
        /// <summary>
        /// Rezultat bumps it on every outcome, so two identical outcomes still differ in the
        /// snapshot.
        /// </summary>
        public int UltimaNr;        // numai crește
        public string UltimaTitlu = string.Empty;
        public string UltimaText = string.Empty;
        public bool UltimaOk;
        public DateTime UltimaLa = DateTime.MinValue;
        public int Tiparite;
        public int Esuate;
        /// <summary>
        /// Title and phase of the job in progress, as "Title (tiparesc)", or empty when there is
        /// none.
        /// </summary>
        public string InCurs = string.Empty;

        /// <summary>
        /// A shallow copy is enough because every field is a value type or an immutable string.
        /// </summary>
        public StareAgent Copie()
        {
            return (StareAgent)MemberwiseClone();
        }
    }

    /// <summary>
    /// The single job being handled; SeteazaInCurs writes it to lucru.json after every phase change
    /// so a restart can resume it.
    /// </summary>
    internal sealed class LucrareInCurs
    {
        public string Id = string.Empty;
        public string Titlu = string.Empty;
        public string Fel = string.Empty;
        /// <summary>
        /// Id of the agent instance that created the job, sent in the incep request; a job restored
        /// from lucru.json keeps the value of the process that started it.
        /// </summary>
        public string Instanta = string.Empty;
        // incep → tiparesc → gata/eroare: pas cu pas, ca să nu se tipărească de două ori dacă pică rețeaua
        // tocmai când trebuia raportat rezultatul
        public string Faza = string.Empty;
        /// <summary>
        /// Failure reason; empty on success.
        /// </summary>
        public string Motiv = string.Empty;
        public int Pagini;
        public string Imprimanta = string.Empty;
        /// <summary>
        /// True when output went to a file instead of a device; reported to the server as fisier.
        /// </summary>
        public bool InFisier;

        /// <summary>
        /// The keys here must match the ones Din reads back.
        /// </summary>
        public Dictionary<string, object> Dict()
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["id"] = Id;
            d["titlu"] = Titlu;
            d["fel"] = Fel;
            d["instanta"] = Instanta;
            d["faza"] = Faza;
            d["motiv"] = Motiv;
            d["pagini"] = Pagini;
            d["imprimanta"] = Imprimanta;
            d["inFisier"] = InFisier;
            return d;
        }

        /// <summary>
        /// Inverse of Dict, used by CitesteInCurs on the contents of lucru.json.
        /// </summary>
        public static LucrareInCurs Din(Dictionary<string, object> d)
        {
            LucrareInCurs l = new LucrareInCurs();
            l.Id = Json.Sir(d, "id");
            l.Titlu = Json.Sir(d, "titlu");
            l.Fel = Json.Sir(d, "fel");
            l.Instanta = Json.Sir(d, "instanta");
            l.Faza = Json.Sir(d, "faza");
            l.Motiv = Json.Sir(d, "motiv");
            l.Pagini = (int)Json.Nr(Json.Val(d, "pagini"), 0);
            l.Imprimanta = Json.Sir(d, "imprimanta");
            l.InFisier = Json.Da(d, "inFisier");
            return l;
        }
    }

    /// <summary>
    /// Owns one background thread, Bucla, that does all network and printing work; methods called
    /// from other threads only change state under L and wake the loop through trezeste.
    /// </summary>
    internal sealed class Agent
    {
        /// <summary>
        /// Minimum gap between hello (salut) requests while working normally.
        /// </summary>
        static readonly TimeSpan SALUT = TimeSpan.FromSeconds(60);
        /// <summary>
        /// How often an unbound agent asks again whether its key is accepted.
        /// </summary>
        static readonly TimeSpan VERIFICA_DEZLEGAT = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Normal sleep between loop passes; Trezeste cuts it short.
        /// </summary>
        const int PAS_MS = 2000;

        readonly Optiuni opt;
        readonly AutoResetEvent trezeste = new AutoResetEvent(false);
        /// <summary>
        /// Guards cfg, st, inCurs, probe, terminate and cfgCititLa.
        /// </summary>
        readonly object L = new object();
        /// <summary>
        /// Pending local test-page requests; each entry prints one page.
        /// </summary>
        readonly Queue<string> probe = new Queue<string>();
        /// <summary>
        /// Job id mapped to the UTC time it was finished; Terminata treats entries younger than 3
        /// hours as done.
        /// </summary>
        readonly Dictionary<string, DateTime> terminate = new Dictionary<string, DateTime>();
        /// <summary>
        /// Per-process id made of the first 20 hex digits of a new GUID, stamped on each job this
        /// process starts.
        /// </summary>
        readonly string instanta = Guid.NewGuid().ToString("N").Substring(0, 20);
        Config cfg;                 // numai sub L
        /// <summary>
        /// Write time of the config file as last read or written by this process; VeziConfig
        /// compares against it.
        /// </summary>
        DateTime cfgCititLa;
        StareAgent st = new StareAgent();
        LucrareInCurs inCurs;
        /// <summary>
        /// UTC time of the next allowed hello; MinValue forces one on the next pass.
        /// </summary>
        DateTime urmSalut = DateTime.MinValue;
        DateTime urmVerificare = DateTime.MinValue;
        /// <summary>
        /// Last message logged by SpuneOData, so a transient error is not logged on every pass.
        /// </summary>
        string ultimaEroareSpusa = string.Empty;
        Thread fir;
        volatile bool opreste;
        /// <summary>
        /// Set when the status file could not be written; Bucla retries at the start of its next
        /// pass.
        /// </summary>
        volatile bool stareDeRescris;

        public Agent(Optiuni opt, Config c)
        {
            this.opt = opt;
            cfg = c;
            try { cfgCititLa = File.GetLastWriteTimeUtc(opt.FisierConfig); }
            catch { }
        }

        public event EventHandler Schimbat;

        /// <summary>
        /// Copies under L so callers get a consistent config without holding the lock.
        /// </summary>
        public Config Cfg { get { lock (L) return cfg.Copie(); } }
        public StareAgent Stare { get { lock (L) return st.Copie(); } }

        /// <summary>
        /// Restores any interrupted job before the thread starts, so the first Lucreaza pass
        /// finishes it before taking new work.
        /// </summary>
        public void Porneste()
        {
            CitesteInCurs();
            fir = new Thread(Bucla);
            fir.IsBackground = true;
            fir.Name = "bucla";
            fir.Start();
            Anunta();
        }

        /// <summary>
        /// Returns true when the loop ended within ms or was never started.
        /// </summary>
        public bool Opreste(int ms)
        {
            opreste = true;
            trezeste.Set();
            return fir == null || fir.Join(ms);
        }

        public void Trezeste()
        {
            trezeste.Set();
        }

        /// <summary>
        /// Queues a test page for the loop thread instead of printing here, so printing never runs
        /// on the caller's thread.
        /// </summary>
        public void ProbaLocala()
        {
            lock (L) probe.Enqueue("proba");
            trezeste.Set();
        }

        /// <summary>
        /// Clearing the link flags and the hello timer makes the next pass greet the server afresh
        /// with the new settings; recording the file time keeps VeziConfig from reloading the same
        /// file.
        /// </summary>
        public void ConfigNoua(Config c)
        {
            lock (L)
            {
                cfg = c.Copie();
                try { cfgCititLa = File.GetLastWriteTimeUtc(opt.FisierConfig); }
                catch { }
                st.Dezlegat = false;
                st.Contactat = false;
                st.Online = false;
                urmSalut = DateTime.MinValue;
            }
            Anunta();
            trezeste.Set();
        }

        /// <summary>
        /// A null or empty name means the Windows default printer; resetting urmSalut makes the
        /// next pass report the new choice at once.
        /// </summary>
        public void AlegeImprimanta(string nume)
        {
            Config c;
            lock (L)
            {
                cfg.Imprimanta = nume ?? string.Empty;
                c = cfg.Copie();
                urmSalut = DateTime.MinValue;
            }
            SalveazaConfig(c);
            Jurnal.Scrie("imprimanta aleasă: " + (c.Imprimanta != string.Empty
                ? c.Imprimanta : "implicita Windows (" + Tiparire.Implicita() + ")"));
            Anunta();
            trezeste.Set();
        }

        // Dezlegarea cerută de om, din meniu: șterge cheia și anunță aplicația pe un fir separat.
        public void Dezleaga()
        {
            // The old copy still holds the key, which the server request needs to identify this
            // computer.
            Config vechi;
            Config nou;
            lock (L)
            {
                vechi = cfg.Copie();
                cfg.Cheie = string.Empty;
                nou = cfg.Copie();
                st.Dezlegat = false;
                st.Online = false;
                st.Contactat = false;
            }
            SalveazaConfig(nou);
            Jurnal.Scrie("DEZLEGAT de om, din meniul programului: cheia s-a șters de pe "
                + "calculatorul ăsta");
            Anunta();
            // Only a computer that was linked has anything to tell the server; the request can
            // wait up to 10 seconds, so the menu does not wait for it.
            if (vechi.Legat)
            {
                Thread t = new Thread(() => SpuneAplicatieiDezleaga(vechi));
                t.IsBackground = true;
                t.Start();
            }
        }

        /// <summary>
        /// Returns true when the server confirmed removal (200) or no longer knew the key (401);
        /// any other code or an exception returns false after logging that the admin has to remove
        /// the computer.
        /// </summary>
        public static bool SpuneAplicatieiDezleaga(Config c)
        {
            try
            {
                Raspuns r = Retea.Cere(c.Server, "POST", "/api/imprimanta/dezleaga",
                    new Dictionary<string, object>(), c.Cheie, 10000);
                if (r.Cod == 200) Jurnal.Scrie("aplicația a scos calculatorul din listă");
                else if (r.Cod == 401) Jurnal.Scrie("aplicația nu mai avea calculatorul în listă");
                else Jurnal.Scrie("aplicația n-a aflat de dezlegare (" + r.Mesaj + ") — îl scoate adminul din listă");
                return r.Cod == 200 || r.Cod == 401;
            }
            catch (Exception e)
            {
                Jurnal.Scrie("aplicația n-a aflat de dezlegare (" + e.Message
                    + ") — îl scoate adminul din listă");
                return false;
            }
        }

        /// <summary>
        /// An empty choice resolves to the Windows default printer.
        /// </summary>
        public string ImprimantaEfectiva(Config c)
        {
            return c.Imprimanta != string.Empty ? c.Imprimanta : Tiparire.Implicita();
        }

        /// <summary>
        /// Records the new write time under L right after writing, so VeziConfig does not mistake
        /// the agent's own save for an outside edit; write failures are only logged.
        /// </summary>
        void SalveazaConfig(Config c)
        {
            try
            {
                c.Scrie(opt.FisierConfig);
                lock (L) cfgCititLa = File.GetLastWriteTimeUtc(opt.FisierConfig);
            }
            catch (Exception e)
            {
                Jurnal.Scrie("config.json nu se poate scrie: " + e.Message);
            }
        }

        /// <summary>
        /// Called on every loop pass: compares the file's write time and reloads only when it
        /// differs; the file itself is read outside the lock.
        /// </summary>
        void VeziConfig()
        {
            DateTime scrisLa;
            try { scrisLa = File.GetLastWriteTimeUtc(opt.FisierConfig); }
            catch { return; }
            lock (L) { if (scrisLa == cfgCititLa) return; }

            Config nou = Config.Citeste(opt.FisierConfig);
            bool legaturaSchimbata;
            lock (L)
            {
                cfgCititLa = scrisLa;
                // Only a new key or server drops the link state; a change of name or printer just
                // swaps the config in.
                legaturaSchimbata = nou.Cheie != cfg.Cheie || nou.Server != cfg.Server;
                cfg = nou;
                if (legaturaSchimbata)
                {
                    st.Dezlegat = false;
                    st.Contactat = false;
                    st.Online = false;
                    urmSalut = DateTime.MinValue;
                }
            }
            if (legaturaSchimbata)
            {
                Jurnal.Scrie(nou.Legat
                    ? string.Format("config.json s-a schimbat: legat la {0} ca „{1}”", nou.Server, nou.Nume)
                    : "config.json s-a schimbat: calculatorul nu mai e legat");
            }
            Anunta();
        }

        /// <summary>
        /// Each pass retries the status file, picks up config edits, prints queued test pages, then
        /// acts on the link state; any exception is logged and lengthens the pause to 5 seconds so
        /// a repeating failure does not spin.
        /// </summary>
        void Bucla()
        {
            while (!opreste)
            {
                int pause = PAS_MS;
                try
                {
                    if (stareDeRescris) ScrieStare();
                    VeziConfig();
                    FaProbe();
                    Config c = Cfg;
                    bool dezlegat;
                    lock (L) dezlegat = st.Dezlegat;
                    if (!c.Legat)
                    {
                        // program neînregistrat: nu cere nimic, tot aici stă
                    }
                    else if (dezlegat)
                    {
                        // n-are ce cere, ar primi oricum 401; o dată la câteva minute întreabă iar
                        // dacă aplicația recunoaște cheia
                        if (DateTime.UtcNow >= urmVerificare)
                        {
                            // Set before the request, so a failing hello still waits the full
                            // interval.
                            urmVerificare = DateTime.UtcNow + VERIFICA_DEZLEGAT;
                            Raspuns r = Salut(c);
                            // Only 200 clears the flag; Salut has already marked the agent online,
                            // and a 401 leaves it waiting another interval.
                            if (r.Cod == 200)
                            {
                                lock (L) st.Dezlegat = false;
                                Jurnal.Scrie("aplicația recunoaște iar calculatorul — reiau lucrul");
                                Anunta();
                            }
                        }
                    }
                    else Lucreaza(c);
                }
                catch (Exception e)
                {
                    Jurnal.Scrie("EROARE în buclă: " + e);
                    pause = 5000;
                }
                // Returns early when Trezeste, ProbaLocala, ConfigNoua, AlegeImprimanta or Opreste
                // signal the event.
                trezeste.WaitOne(pause);
            }
        }

        /// <summary>
        /// Finishes a leftover job first; if that cannot go on (network down, unbound) nothing new
        /// is fetched this pass.
        /// </summary>
        void Lucreaza(Config c)
        {
            LucrareInCurs l;
            lock (L) l = inCurs;
            if (l != null && !Continua(c, l)) return;

            // Hello at most once per SALUT; a 401 here ends the pass before asking for work.
            if (DateTime.UtcNow >= urmSalut)
            {
                urmSalut = DateTime.UtcNow + SALUT;
                Raspuns s = Salut(c);
                if (s.Cod == 401) { Dezlegat(s); return; }
            }

            Raspuns r = Retea.Cere(c.Server, "GET", "/api/imprimanta/lucru", null, c.Cheie, 15000);
            if (r.Cod == 401) { Dezlegat(r); return; }
            if (r.Cod != 200) { Offline(r); return; }
            Online();

            // Jobs are handled one at a time in list order; the first that cannot continue ends
            // the pass and the rest wait for a later poll.
            IList lucrari = Json.Lista(Json.Val(r.J, "lucrari"));
            if (lucrari == null) return;
            foreach (object o in lucrari)
            {
                if (opreste) return;
                Dictionary<string, object> d = Json.Obiect(o);
                string id = Json.Sir(d, "id");
                if (id == string.Empty) continue;
                // Skips ids finished within the last 3 hours, so a job still listed shortly after
                // being reported is not printed twice.
                if (Terminata(id)) continue;
                LucrareInCurs noua = new LucrareInCurs();
                noua.Id = id;
                noua.Titlu = Json.Sir(d, "titlu");
                noua.Fel = Json.Sir(d, "fel");
                noua.Instanta = instanta;
                noua.Faza = "incep";
                // Saved in phase incep before any request, so a crash here resumes with the same
                // id.
                SeteazaInCurs(noua);
                if (!Continua(c, noua)) return;
            }
        }

        /// <summary>
        /// Reports the effective printer, all printers, version and machine name. On 200 it also
        /// adopts a new computer name from the reply, but only if the key did not change while the
        /// request was out; a 401 is left to the caller and other failures mark the agent offline.
        /// </summary>
        Raspuns Salut(Config c)
        {
            Dictionary<string, object> b = new Dictionary<string, object>();
            b["imprimanta"] = ImprimantaEfectiva(c);
            b["imprimante"] = Tiparire.Imprimante().ToArray();
            b["versiune"] = Program.VERSIUNE;
            b["calculator"] = Environment.MachineName;
            Raspuns r = Retea.Cere(c.Server, "POST", "/api/imprimanta/salut", b, c.Cheie, 15000);
            if (r.Cod == 200)
            {
                Online();
                string nume = Json.Sir(r.J, "nume");
                Config deSalvat = null;
                lock (L)
                {
                    if (nume != string.Empty && nume != cfg.Nume && c.Cheie == cfg.Cheie)
                    {
                        Jurnal.Scrie("în aplicație, calculatorul se cheamă acum „" + nume + "”");
                        cfg.Nume = nume;
                        deSalvat = cfg.Copie();
                    }
                }
                if (deSalvat != null) { SalveazaConfig(deSalvat); Anunta(); }
            }
            else if (r.Cod != 401) Offline(r);

            return r;
        }

        // Un pas al lucrării: false ≅ nu e treabă de continuat aici și acum (rețea căzută, dezlegat).
        bool Continua(Config c, LucrareInCurs l)
        {
            // Phase incep claims the job; the reply to that claim carries the drawing.
            if (l.Faza == "incep")
            {
                Dictionary<string, object> b = new Dictionary<string, object>();
                b["id"] = l.Id;
                b["instanta"] = l.Instanta;
                Raspuns r = Retea.Cere(c.Server, "POST", "/api/imprimanta/incep", b, c.Cheie, 60000);
                if (r.Cod == 401) { Dezlegat(r); return false; }
                // A transient failure leaves the job in phase incep on disk, so the claim is
                // simply repeated later.
                if (r.Trecator) { Offline(r); SpuneOData("„" + l.Titlu + "”: preluarea n-a ajuns la capăt (" + r.Mesaj + ") — reîncerc, foaia nu se pierde"); return false; }
                Online();
                // Any other refusal, such as 409 when the job is already taken, skips it for good
                // and returns true so the loop moves on.
                if (r.Cod != 200)
                {
                    Jurnal.Scrie(string.Format("„{0}” ({1}): {2} — o sar",
                        l.Titlu, l.Id, r.Cod == 409 ? "e deja luată (" + r.Mesaj + ")" : r.Mesaj));
                    Termina(l.Id);
                    SeteazaInCurs(null);
                    return true;
                }
                DesenDoc doc = null;
                string gre = null;
                // An unreadable drawing does not stop the job: gre carries the reason and the job
                // ends in phase eroare with 0 pages.
                try { doc = DesenDoc.DinJson(Json.Val(r.J, "desen")); }
                catch (Exception e) { gre = "desenul primit nu se poate citi: " + e.Message; }
                if (doc != null && l.Titlu == string.Empty) l.Titlu = doc.Titlu;

                int pagini = 0;
                string impr = ImprimantaEfectiva(c);
                string fis = doc != null ? FisierPentru(impr, l.Id, l.Titlu) : null;
                l.Imprimanta = impr;
                l.InFisier = fis != null;
                // Phase tiparesc is saved before printing; if the process dies during Tipareste,
                // CitesteInCurs turns it into an error instead of printing again.
                l.Faza = "tiparesc";
                SeteazaInCurs(l);
                if (doc != null)
                {
                    Jurnal.Scrie(string.Format("tipăresc „{0}” ({1}, {2} pagini) la {3}{4}",
                        l.Titlu, l.Id, doc.Pagini.Count,
                        impr != string.Empty ? impr : "(nicio imprimantă)",
                        fis != null ? " -> " + fis : string.Empty));
                    string motiv;
                    Tiparire.Tipareste(doc, impr, fis, l.Id, Avert,
                        TineInViata, Renunta, out pagini, out motiv);
                    // A null reason from Tipareste means the print succeeded.
                    gre = motiv;
                }
                l.Pagini = pagini;
                l.Motiv = gre ?? string.Empty;
                l.Faza = gre == null ? "gata" : "eroare";
                // Saved before reporting, so a failed report is retried from the stored result,
                // not reprinted.
                SeteazaInCurs(l);
                // Local counters are updated only here, so a job resumed at gata or eroare after a
                // restart is reported to the server but not counted again.
                Rezultat(l, gre == null, fis);
            }

            // A job found in phase tiparesc is reported as an error asking the user to check the
            // paper; it is never printed again.
            if (l.Faza == "tiparesc")
            {
                l.Faza = "eroare";
                l.Motiv = "programul de print s-a oprit chiar în timp ce tipărea foaia — vezi dacă "
                    + "a ieșit; dacă nu, trimite-o din nou";
                SeteazaInCurs(l);
            }

            bool ok = l.Faza == "gata";
            Dictionary<string, object> raport = new Dictionary<string, object>();
            raport["id"] = l.Id;
            // Success sends the page count, failure sends the reason cut to 200 characters.
            if (ok) raport["pagini"] = l.Pagini; else raport["motiv"] = Scurt(l.Motiv, 200);
            if (l.Imprimanta != string.Empty) raport["imprimanta"] = Scurt(l.Imprimanta, 200);
            raport["fisier"] = l.InFisier;
            Raspuns rasp = Retea.Cere(c.Server, "POST", ok ? "/api/imprimanta/gata"
                : "/api/imprimanta/eroare", raport, c.Cheie, 20000);
            // On 401 or a transient failure the job stays in inCurs with its result, and a later
            // pass sends the report again.
            if (rasp.Cod == 401) { Dezlegat(rasp); return false; }
            if (rasp.Trecator) { Offline(rasp); SpuneOData("„" + l.Titlu + "”: rezultatul n-a ajuns la aplicație (" + rasp.Mesaj + ") — îl trimit iar"); return false; }
            Online();
            // Any other answer, even a non-200 one, counts as delivered: the job is logged, marked
            // finished and cleared.
            Jurnal.Scrie(string.Format("„{0}” ({1}): {2} raportat ({3})", l.Titlu, l.Id,
                ok ? "ieșit" : "eșec",
                rasp.Cod == 200 ? "ok" : rasp.Cod + " " + rasp.Mesaj));
            Termina(l.Id);
            SeteazaInCurs(null);
            return true;
        }

        /// <summary>
        /// Drains the queue one request at a time, taking L only to dequeue so printing runs
        /// unlocked; test pages are recorded locally through Rezultat and never reported to the
        /// server.
        /// </summary>
        void FaProbe()
        {
            while (true)
            {
                lock (L)
                {
                    if (probe.Count == 0) return;
                    probe.Dequeue();
                }
                Config c = Cfg;
                string impr = ImprimantaEfectiva(c);
                DesenDoc doc = DesenNou.Proba(c, impr);
                string fis = FisierPentru(impr, "proba", doc.Titlu);
                Jurnal.Scrie("tipăresc pagina de probă la " + (impr != string.Empty ? impr : "(nicio imprimantă)")
                    + (fis != null ? " -> " + fis : string.Empty));
                int pagini;
                string motiv;
                string id = "proba-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                bool ok = Tiparire.Tipareste(doc, impr, fis, id, Avert,
                    TineInViata, Renunta, out pagini, out motiv);
                LucrareInCurs l = new LucrareInCurs();
                l.Titlu = doc.Titlu;
                l.Pagini = pagini;
                l.Motiv = motiv ?? string.Empty;
                Rezultat(l, ok, fis);
            }
        }

        /// <summary>
        /// The name is local time as yyyyMMdd-HHmmss, then the cleaned id (up to 40) and title (up
        /// to 80). With opt.PdfIn set every output becomes a PDF there; otherwise only printers
        /// that Tiparire.EFisier accepts get a path in DirTiparite, and null means printing to the
        /// device.
        /// </summary>
        string FisierPentru(string imp, string id, string titlu)
        {
            string nume = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                + " " + Fisiere.NumeBun(id, 40) + " " + Fisiere.NumeBun(titlu, 80);
            if (opt.PdfIn != null) return Path.Combine(opt.PdfIn, nume + ".pdf");
            if (Tiparire.EFisier(imp)) return Path.Combine(opt.DirTiparite, nume + Tiparire.Extensie(imp));
            return null;
        }

        /// <summary>
        /// Builds the status line: 3 pages gives "a ieșit la HH:mm (3 pagini)", a single page gets
        /// no count, and file output adds the file name.
        /// </summary>
        void Rezultat(LucrareInCurs l, bool ok, string fisier)
        {
            string s = ok
                ? string.Format("a ieșit la {0:HH:mm}{1}", DateTime.Now,
                    l.Pagini > 1 ? " (" + l.Pagini + " pagini)" : string.Empty)
                : "n-a ieșit: " + l.Motiv;
            if (ok && fisier != null) s += " — în fișierul " + Path.GetFileName(fisier);
            lock (L)
            {
                st.UltimaNr++;
                st.UltimaTitlu = l.Titlu;
                st.UltimaText = s;
                st.UltimaOk = ok;
                st.UltimaLa = DateTime.Now;
                if (ok) st.Tiparite++; else st.Esuate++;
            }
            Jurnal.Scrie("„" + l.Titlu + "”: " + s);
            Anunta();
        }

        void Avert(string s)
        {
            Jurnal.Scrie("atenție: " + s);
        }

        /// <summary>
        /// Keep-alive passed to Tipareste: sends a hello whenever called, regardless of urmSalut,
        /// and switches to unbound on 401.
        /// </summary>
        void TineInViata()
        {
            Config c = Cfg;
            if (!c.Legat) return;
            Raspuns r = Salut(c);
            if (r.Cod == 401) Dezlegat(r);
        }

        /// <summary>
        /// Lets Tipareste give up once Opreste has been called.
        /// </summary>
        bool Renunta()
        {
            return opreste;
        }

        /// <summary>
        /// Ignored once the config is no longer linked, as after Dezleaga cleared the key; only the
        /// first 401 logs and notifies, later ones just push the next recheck 10 minutes out.
        /// </summary>
        void Dezlegat(Raspuns r)
        {
            bool prima;
            lock (L)
            {
                if (!cfg.Legat) return;
                prima = !st.Dezlegat;
                st.Dezlegat = true;
                st.Contactat = true;
                urmVerificare = DateTime.UtcNow + VERIFICA_DEZLEGAT;
            }
            if (prima)
            {
                Jurnal.Scrie("DEZLEGAT: " + r.Mesaj
                    + " — nu mai cer lucru. Cheia rămâne pe calculator (dacă aplicația o "
                    + "recunoaște iar, reiau singur); altfel: fereastra programului -> Leagă din nou.");
                Anunta();
            }
        }

        /// <summary>
        /// Logs only the first failure after being online or after a fresh link, and sets
        /// OfflineDin at that moment; later failures just update EroareRetea.
        /// </summary>
        void Offline(Raspuns r)
        {
            bool prima;
            lock (L)
            {
                prima = st.Online || !st.Contactat;
                if (st.Online || !st.Contactat) st.OfflineDin = DateTime.Now;
                st.Online = false;
                st.Contactat = true;
                st.EroareRetea = r.Mesaj;
            }
            if (prima)
            {
                Jurnal.Scrie("fără legătură cu aplicația: " + r.Mesaj + " — reîncerc singur");
                Anunta();
            }
        }

        /// <summary>
        /// Logs and notifies only on the switch to online; clearing ultimaEroareSpusa lets the same
        /// transient message be logged again after the next outage.
        /// </summary>
        void Online()
        {
            bool schimbat;
            lock (L)
            {
                schimbat = !st.Online;
                st.Online = true;
                st.Contactat = true;
                st.UltimaLegatura = DateTime.Now;
                st.EroareRetea = string.Empty;
            }
            ultimaEroareSpusa = string.Empty;
            if (schimbat)
            {
                Jurnal.Scrie("vorbesc cu aplicația (" + Cfg.Server + ")");
                Anunta();
            }
        }

        /// <summary>
        /// Suppresses only consecutive repeats; a different message in between lets the first one
        /// through again.
        /// </summary>
        void SpuneOData(string s)
        {
            if (s == ultimaEroareSpusa) return;
            ultimaEroareSpusa = s;
            Jurnal.Scrie(s);
        }

        bool Terminata(string id)
        {
            lock (L)
            {
                DateTime t;
                return terminate.TryGetValue(id, out t) && DateTime.UtcNow - t < TimeSpan.FromHours(3);
            }
        }

        /// <summary>
        /// Prunes entries older than 3 hours only when more than 200 are stored; recent ones stay,
        /// so the map can grow past 200.
        /// </summary>
        void Termina(string id)
        {
            lock (L)
            {
                terminate[id] = DateTime.UtcNow;
                if (terminate.Count > 200)
                {
                    List<string> vechi = new List<string>();
                    foreach (KeyValuePair<string, DateTime> kv in terminate)
                        if (DateTime.UtcNow - kv.Value > TimeSpan.FromHours(3)) vechi.Add(kv.Key);
                    foreach (string k in vechi) terminate.Remove(k);
                }
            }
        }

        /// <summary>
        /// Keeps inCurs, the status text and lucru.json in step: null deletes the file, a job is
        /// written atomically; a disk failure is logged while the in-memory job still changes.
        /// </summary>
        void SeteazaInCurs(LucrareInCurs l)
        {
            lock (L)
            {
                inCurs = l;
                st.InCurs = l == null ? string.Empty : l.Titlu + " (" + l.Faza + ")";
            }
            try
            {
                if (l == null)
                {
                    if (File.Exists(opt.FisierLucru)) File.Delete(opt.FisierLucru);
                }
                else
                {
                    Fisiere.ScrieAtomic(opt.FisierLucru, Json.Scrie(l.Dict()));
                }
            }
            catch (Exception e)
            {
                Jurnal.Scrie("lucru.json nu se poate scrie: " + e.Message);
            }
        }

        /// <summary>
        /// Runs once from Porneste; a job caught in phase tiparesc becomes eroare because it may
        /// already be on paper, and any other phase resumes as saved.
        /// </summary>
        void CitesteInCurs()
        {
            try
            {
                if (!File.Exists(opt.FisierLucru)) return;
                LucrareInCurs l = LucrareInCurs.Din(Json.Obiect(Json.Parse(
                    File.ReadAllText(opt.FisierLucru, System.Text.Encoding.UTF8))));
                if (l.Id == string.Empty) return;
                if (l.Faza == "tiparesc")
                {
                    l.Faza = "eroare";
                    l.Motiv = "programul de print s-a oprit chiar în timp ce tipărea foaia — vezi dacă "
                        + "a ieșit; dacă nu, trimite-o din nou";
                }
                Jurnal.Scrie(string.Format("reiau „{0}” ({1}) de la pasul „{2}”", l.Titlu, l.Id, l.Faza));
                SeteazaInCurs(l);
            }
            catch (Exception e)
            {
                Jurnal.Scrie("lucru.json nu se poate citi: " + e.Message);
            }
        }

        /// <summary>
        /// Truncates to n characters including the ellipsis: with n = 200 a 250-character string
        /// becomes its first 199 characters plus "…"; n must be at least 1.
        /// </summary>
        static string Scurt(string s, int n)
        {
            s = s ?? string.Empty;
            return s.Length <= n ? s : s.Substring(0, n - 1) + "…";
        }

        /// <summary>
        /// Runs on whichever thread calls it, loop or caller; handler exceptions are swallowed so
        /// they cannot break the loop.
        /// </summary>
        void Anunta()
        {
            ScrieStare();
            EventHandler h = Schimbat;
            if (h != null) try { h(this, EventArgs.Empty); } catch { }
        }

        /// <summary>
        /// Config and status are copied under two separate locks, then written atomically to the
        /// status file.
        /// </summary>
        void ScrieStare()
        {
            try
            {
                StareAgent s = Stare;
                Config c = Cfg;
                Dictionary<string, object> d = new Dictionary<string, object>();
                d["versiune"] = Program.VERSIUNE;
                d["proces"] = System.Diagnostics.Process.GetCurrentProcess().Id;
                d["legat"] = c.Legat;
                d["dezlegat"] = s.Dezlegat;
                d["online"] = s.Online;
                d["server"] = c.Server;
                d["id"] = c.Id;
                d["nume"] = c.Nume;
                d["imprimantaAleasa"] = c.Imprimanta;
                d["ultimaLegatura"] = s.UltimaLegatura == DateTime.MinValue ? string.Empty
                    : s.UltimaLegatura.ToString("s", CultureInfo.InvariantCulture);
                d["eroareRetea"] = s.EroareRetea;
                d["tiparite"] = s.Tiparite;
                d["esuate"] = s.Esuate;
                d["ultimaTitlu"] = s.UltimaTitlu;
                d["ultimaText"] = s.UltimaText;
                d["ultimaOk"] = s.UltimaOk;
                d["inCurs"] = s.InCurs;
                d["scrisLa"] = DateTime.Now.ToString("s", CultureInfo.InvariantCulture);
                Fisiere.ScrieAtomic(opt.FisierStare, Json.Scrie(d));
                stareDeRescris = false;
            }
            catch
            {
                // se încearcă din nou la următorul pas al buclei
                stareDeRescris = true;
            }
        }
    }
}
