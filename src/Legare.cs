using System;
using System.Collections.Generic;
using System.Globalization;

namespace VanzariPrint
{
    // Legarea calculatorului de un cont din aplicație, cu un cod de unică folosință.
    internal static class Legare
    {
        /// <summary>
        /// Null dacă a mers (noul config e scris în config.json), altfel mesajul de arătat omului.
        /// </summary>
        public static string Leaga(Optiuni opt, Config vechi, string server, string cod, string nume, string imprimanta, out Config nou)
        {
            nou = null;
            server = (server ?? string.Empty).Trim().TrimEnd('/');
            Dictionary<string, object> b = new Dictionary<string, object>();
            b["cod"] = (cod ?? string.Empty).Trim();
            b["nume"] = (nume ?? string.Empty).Trim();
            b["imprimanta"] = imprimanta ?? string.Empty;
            b["imprimante"] = Tiparire.Imprimante().ToArray();
            b["calculator"] = Environment.MachineName;
            b["versiune"] = Program.VERSIUNE;
            // No key yet: this call is what hands one out.
            Raspuns r = Retea.Cere(server, "POST", "/api/imprimanta/leaga", b, null, 20000);
            if (r.Cod >= 300 && r.Cod < 400)
                return "aplicația răspunde de la altă adresă (" + (r.Locatie != string.Empty ? r.Locatie : "HTTP " + r.Cod)
                    + ") — leagă cu adresa aceea";
            if (r.Cod == 0) return "nu pot ajunge la aplicație la " + server + ": " + r.Mesaj;
            if (r.Cod != 200) return r.Mesaj;
            string cheie = Json.Sir(r.J, "cheie");
            if (cheie == string.Empty) return "aplicația n-a trimis cheia calculatorului";

            Config c = new Config();
            c.Server = server;
            c.Cheie = cheie;
            c.Id = Json.Sir(r.J, "id");
            c.Nume = Json.Sir(r.J, "nume") != string.Empty ? Json.Sir(r.J, "nume") : (string)b["nume"];
            c.Imprimanta = imprimanta ?? string.Empty;
            c.LegatLa = DateTime.Now.ToString("s", CultureInfo.InvariantCulture);
            c.Scrie(opt.FisierConfig);
            Jurnal.Scrie("LEGAT la " + c.Server + " ca „" + c.Nume + "” (" + c.Id + ")");
            // The key it had before is dropped in the application, so it cannot print here any more.
            if (vechi != null && vechi.Legat && vechi.Cheie != cheie) Agent.SpuneAplicatieiDezleaga(vechi);
            nou = c;
            return null;
        }
    }
}
