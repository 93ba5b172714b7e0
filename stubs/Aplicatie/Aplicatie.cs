// Stand-in for the VANZARI application, a server that can't be had here. It serves the print
// agent's API (/api/imprimanta/...) and what the admin does in the application (/admin/...),
// with its state in memory, on 127.0.0.1 at the port it is given.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace VanzariAplicatie
{
    public sealed class Calculator
    {
        public string Id, Nume, Cheie, Imprimanta = "", Calculatorul = "", Versiune = "";
        public object[] Imprimante = new object[0];
        public bool Legat = true;
    }

    public sealed class Lucrare
    {
        public string Id, CalculatorId, Titlu, Fel, Instanta, Motiv = "", Imprimanta = "";
        public object Desen;
        public string Stare = "asteapta";   // asteapta, luata, tiparita, eroare
        public int Pagini;
        public bool Fisier;
    }

    public sealed class Aplicatie : IDisposable
    {
        public const string ANTET = "X-Vanzari-Imprimanta";
        public static readonly TimeSpan VALABIL = TimeSpan.FromMinutes(20);

        readonly HttpListener ascultator = new HttpListener();
        readonly object L = new object();
        readonly Dictionary<string, DateTime> coduri = new Dictionary<string, DateTime>();
        readonly HashSet<string> folosite = new HashSet<string>();
        public readonly List<Calculator> Calculatoare = new List<Calculator>();
        public readonly List<Lucrare> Lucrari = new List<Lucrare>();
        readonly Random rnd = new Random();
        public readonly string Adresa;

        public Aplicatie(int port)
        {
            Adresa = "http://127.0.0.1:" + port;
            ascultator.Prefixes.Add(Adresa + "/");
            Sus();
        }

        /// <summary>The application goes down: nothing answers at its address until Sus.</summary>
        public void Jos() { ascultator.Stop(); }

        public void Sus()
        {
            ascultator.Start();
            new Thread(Asculta) { IsBackground = true }.Start();
        }

        public static int Main(string[] a)
        {
            int port;
            if (a.Length != 1 || !int.TryParse(a[0], out port))
            {
                Console.Error.WriteLine("folosire: Aplicatie.exe <port>");
                return 2;
            }
            using (Aplicatie ap = new Aplicatie(port))
            {
                Console.WriteLine("aplicația VANZARI (stand-in) la " + ap.Adresa);
                Console.WriteLine("  POST /admin/cod [{\"secunde\":N}]           un cod de legare");
                Console.WriteLine("  POST /admin/lucrare {calculator,titlu,desen,fel}");
                Console.WriteLine("  GET  /admin/stare                          calculatoare și lucrări");
                Console.WriteLine("  POST /admin/dezleaga {calculator}");
                Console.WriteLine("  POST /admin/jos {\"secunde\":N}               oprită N secunde");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        // ---- what the admin does ----

        public string CodNou(TimeSpan valabil)
        {
            lock (L)
            {
                string cod = "";
                for (int i = 0; i < 8; i++) cod += "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[rnd.Next(32)];
                coduri[cod] = DateTime.UtcNow + valabil;
                return cod;
            }
        }

        public string AdaugaLucrare(string calculatorId, string titlu, object desen, string fel)
        {
            lock (L)
            {
                Lucrare l = new Lucrare { Id = "L" + (Lucrari.Count + 1), CalculatorId = calculatorId, Titlu = titlu, Desen = desen, Fel = fel ?? "foaie" };
                Lucrari.Add(l);
                return l.Id;
            }
        }

        public bool Dezleaga(string calculatorId)
        {
            lock (L)
            {
                Calculator c = Calculatoare.FirstOrDefault(x => x.Id == calculatorId && x.Legat);
                if (c == null) return false;
                c.Legat = false;
                return true;
            }
        }

        public Dictionary<string, object> Stare()
        {
            lock (L)
            {
                return new Dictionary<string, object>
                {
                    ["calculatoare"] = Calculatoare.Select(c => new Dictionary<string, object>
                    {
                        ["id"] = c.Id, ["nume"] = c.Nume, ["legat"] = c.Legat, ["imprimanta"] = c.Imprimanta,
                        ["imprimante"] = c.Imprimante, ["calculator"] = c.Calculatorul, ["versiune"] = c.Versiune
                    }).ToArray(),
                    ["lucrari"] = Lucrari.Select(l => new Dictionary<string, object>
                    {
                        ["id"] = l.Id, ["calculator"] = l.CalculatorId, ["titlu"] = l.Titlu, ["stare"] = l.Stare,
                        ["pagini"] = l.Pagini, ["motiv"] = l.Motiv, ["imprimanta"] = l.Imprimanta, ["fisier"] = l.Fisier
                    }).ToArray()
                };
            }
        }

        // ---- HTTP ----

        void Asculta()
        {
            while (ascultator.IsListening)
            {
                HttpListenerContext x;
                try { x = ascultator.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serveste(x));
            }
        }

        void Serveste(HttpListenerContext x)
        {
            int cod = 200;
            object raspuns;
            try
            {
                string text;
                using (StreamReader r = new StreamReader(x.Request.InputStream, Encoding.UTF8)) text = r.ReadToEnd();
                Dictionary<string, object> corp = text.Trim() == "" ? new Dictionary<string, object>()
                    : new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(text) as Dictionary<string, object>;
                lock (L) raspuns = Cale(x.Request.HttpMethod, x.Request.Url.AbsolutePath, x.Request.Headers[ANTET], corp ?? new Dictionary<string, object>(), out cod);
            }
            catch (Exception e) { cod = 500; raspuns = Eroare(e.Message); }
            try
            {
                byte[] b = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(raspuns));
                x.Response.StatusCode = cod;
                x.Response.ContentType = "application/json; charset=utf-8";
                x.Response.ContentLength64 = b.Length;
                x.Response.OutputStream.Write(b, 0, b.Length);
                x.Response.Close();
            }
            catch (Exception) { }
        }

        static Dictionary<string, object> Eroare(string m) { return new Dictionary<string, object> { ["error"] = m }; }

        static string Sir(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : "";
        }

        object Cale(string metoda, string cale, string cheie, Dictionary<string, object> b, out int cod)
        {
            cod = 200;
            switch (metoda + " " + cale)
            {
                case "POST /admin/cod":
                    double s;
                    string c0 = CodNou(double.TryParse(Sir(b, "secunde"), out s) ? TimeSpan.FromSeconds(s) : VALABIL);
                    return new Dictionary<string, object> { ["cod"] = c0 };
                case "POST /admin/lucrare":
                    object desen;
                    b.TryGetValue("desen", out desen);
                    return new Dictionary<string, object> { ["id"] = AdaugaLucrare(Sir(b, "calculator"), Sir(b, "titlu"), desen, b.ContainsKey("fel") ? Sir(b, "fel") : null) };
                case "GET /admin/stare":
                    return Stare();
                case "POST /admin/jos":
                    double js = double.Parse(Sir(b, "secunde"));
                    ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(200); Jos(); Thread.Sleep(TimeSpan.FromSeconds(js)); Sus(); });
                    return new Dictionary<string, object> { ["ok"] = true };
                case "POST /admin/dezleaga":
                    if (Dezleaga(Sir(b, "calculator"))) return new Dictionary<string, object> { ["ok"] = true };
                    cod = 404; return Eroare("nu există calculatorul legat „" + Sir(b, "calculator") + "”");
                case "POST /api/imprimanta/leaga":
                    return Leaga(b, out cod);
            }
            if (!cale.StartsWith("/api/imprimanta/")) { cod = 404; return Eroare("nu există " + cale); }

            Calculator calc = Calculatoare.FirstOrDefault(c => c.Legat && c.Cheie == cheie);
            if (calc == null) { cod = 401; return Eroare("calculatorul nu mai e legat de aplicație (cheie necunoscută)"); }
            Lucrare l = Lucrari.FirstOrDefault(x => x.Id == Sir(b, "id") && x.CalculatorId == calc.Id);
            switch (metoda + " " + cale)
            {
                case "POST /api/imprimanta/salut":
                    Salut(calc, b);
                    return new Dictionary<string, object> { ["nume"] = calc.Nume };
                case "GET /api/imprimanta/lucru":
                    return new Dictionary<string, object>
                    {
                        ["lucrari"] = Lucrari.Where(x => x.CalculatorId == calc.Id && (x.Stare == "asteapta" || x.Stare == "luata"))
                            .Select(x => new Dictionary<string, object> { ["id"] = x.Id, ["titlu"] = x.Titlu, ["fel"] = x.Fel }).ToArray()
                    };
                case "POST /api/imprimanta/incep":
                    if (l == null) { cod = 404; return Eroare("lucrarea nu există"); }
                    // A run that already claimed it may ask again (its answer was lost); another may not.
                    if (l.Stare != "asteapta" && !(l.Stare == "luata" && l.Instanta == Sir(b, "instanta")))
                    { cod = 409; return Eroare("lucrarea e deja luată de altă pornire a programului"); }
                    l.Stare = "luata";
                    l.Instanta = Sir(b, "instanta");
                    return new Dictionary<string, object> { ["desen"] = l.Desen };
                case "POST /api/imprimanta/gata":
                case "POST /api/imprimanta/eroare":
                    if (l == null) { cod = 404; return Eroare("lucrarea nu există"); }
                    bool gata = cale.EndsWith("/gata");
                    l.Stare = gata ? "tiparita" : "eroare";
                    l.Pagini = gata ? int.Parse(Sir(b, "pagini")) : 0;
                    l.Motiv = Sir(b, "motiv");
                    l.Imprimanta = Sir(b, "imprimanta");
                    l.Fisier = b.ContainsKey("fisier") && Equals(b["fisier"], true);
                    return new Dictionary<string, object> { ["ok"] = true };
                case "POST /api/imprimanta/dezleaga":
                    calc.Legat = false;
                    return new Dictionary<string, object> { ["ok"] = true };
            }
            cod = 404;
            return Eroare("nu există " + metoda + " " + cale);
        }

        object Leaga(Dictionary<string, object> b, out int cod)
        {
            cod = 400;
            string c = Sir(b, "cod").ToUpperInvariant();
            DateTime expira;
            if (!coduri.TryGetValue(c, out expira)) return Eroare("codul „" + c + "” nu există — cere adminului unul nou");
            if (folosite.Contains(c)) return Eroare("codul „" + c + "” a fost deja folosit — cere adminului unul nou");
            if (DateTime.UtcNow > expira) return Eroare("codul „" + c + "” a expirat (e bun 20 de minute) — cere adminului unul nou");
            if (Sir(b, "nume").Trim() == "") return Eroare("lipsește numele calculatorului");
            folosite.Add(c);
            Calculator calc = new Calculator { Id = "C" + (Calculatoare.Count + 1), Nume = Sir(b, "nume").Trim(), Cheie = Guid.NewGuid().ToString("N") };
            Salut(calc, b);
            Calculatoare.Add(calc);
            cod = 200;
            return new Dictionary<string, object> { ["cheie"] = calc.Cheie, ["id"] = calc.Id, ["nume"] = calc.Nume };
        }

        static void Salut(Calculator calc, Dictionary<string, object> b)
        {
            object imp;
            calc.Imprimanta = Sir(b, "imprimanta");
            calc.Imprimante = b.TryGetValue("imprimante", out imp) && imp is IList ? ((IList)imp).Cast<object>().ToArray() : new object[0];
            calc.Calculatorul = Sir(b, "calculator");
            calc.Versiune = Sir(b, "versiune");
        }

        public void Dispose()
        {
            try { ascultator.Stop(); ascultator.Close(); } catch (Exception) { }
        }
    }
}
