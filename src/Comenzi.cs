/*
 * Holds the handlers for each command-line command. Each handler takes the parsed options and
 * returns a process exit code: 0 on success and 1 on failure. The two drawing commands load fonts
 * first and build the drawing either as a sample or from a file. The binding and stopping commands
 * open the log file first. ProbaLegare drives the binding window by itself, using timers on the
 * window thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;

namespace VanzariPrint
{
    internal static class Comenzi
    {
        public static int Randeaza(Optiuni opt)
        {
            Fonturi.Incarca();
            // When the first positional argument is literally "proba", a sample drawing is built
            // from the config and the chosen or default printer. Otherwise that argument is read
            // as a drawing file path. The output path then comes from the second positional
            // argument.
            DesenDoc dd = opt.Poz[0] == "proba" ? DesenNou.Proba(Config.Citeste(opt.FisierConfig), opt.Imprimanta ?? Tiparire.Implicita()) : DesenDoc.DinFisier(opt.Poz[0]);
            // A version other than 1 only produces a warning, and rendering goes on.
            if (dd.V != 1) Consola.Eroare("atenție: desenul are versiunea " + dd.V + " (programul știe v1) — încerc oricum");
            // Warnings raised during saving go to the error output through the callback. The
            // returned list holds the paths of the files that were written.
            List<string> scrise = Randare.Salveaza(dd, opt.Poz[1], opt.Dpi, delegate(string s) { Consola.Eroare("atenție: " + s); });
            foreach (string f in scrise) Consola.Scrie(f);
            // Exit code 1 when no file was written, even if nothing threw.
            return scrise.Count > 0 ? 0 : 1;
        }

        public static int Tipareste(Optiuni opt)
        {
            Fonturi.Incarca();
            // The printer is resolved once, so the sample drawing and the print call both use the
            // same one.
            string printer = opt.Imprimanta ?? Tiparire.Implicita();
            DesenDoc dd = opt.Poz[0] == "proba" ? DesenNou.Proba(Config.Citeste(opt.FisierConfig), printer) : DesenDoc.DinFisier(opt.Poz[0]);
            string fisier = opt.Pdf;
            if (fisier == null && Tiparire.EFisier(printer))   // virtual PDF printer: needs to know where to save the file
                fisier = Path.Combine(opt.DirTiparite, Fisiere.NumeBun(dd.Titlu, 80) + Tiparire.Extensie(printer));
            int pag; string eroare;
            // The marker is "linie-" plus the local time as yyyyMMdd-HHmmss. It is formatted with
            // the invariant culture, so the digits and separators do not depend on the machine's
            // settings.
            string marca = "linie-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            // The page count and the error text come back through the out parameters. The message
            // printed afterwards depends only on the returned flag.
            bool ok = Tiparire.Tipareste(dd, printer, fisier, marca, delegate(string s) { Consola.Eroare("atenție: " + s); }, null, null, out pag, out eroare);
            if (ok) Consola.Scrie("tipărit: " + pag + " pagini la " + printer + (fisier != null ? " -> " + fisier : ""));
            else Consola.Eroare("n-a mers: " + eroare);
            return ok ? 0 : 1;
        }

        public static int Leaga(Optiuni opt)
        {
            Jurnal.Deschide(opt.FisierJurnal);
            Config cfg = Config.Citeste(opt.FisierConfig);
            Config nou;
            // The printer is chosen in this order: the fourth positional argument, then the
            // printer saved in the config when it is not empty, then the Windows default.
            string imp = opt.Poz.Count > 3 ? opt.Poz[3] : (cfg.Imprimanta != string.Empty ? cfg.Imprimanta : Tiparire.Implicita());
            // Returns null on success and fills nou with the new config. Any non-null value is the
            // error text shown to the user.
            string err = Legare.Leaga(opt, cfg, opt.Poz[0], opt.Poz[1], opt.Poz[2], imp, out nou);
            if (err != null) { Consola.Eroare("n-a mers: " + err); return 1; }
            Consola.Scrie("legat la " + nou.Server + " ca „" + nou.Nume + "” (" + nou.Id + "), imprimanta: " + (nou.Imprimanta != string.Empty ? nou.Imprimanta : "implicita Windows"));
            return 0;
        }

        /// <summary>
        /// Cere programului pornit să se oprească, așteaptă și spune dacă a mers.
        /// </summary>
        public static int Opreste(Optiuni opt)
        {
            Jurnal.Deschide(opt.FisierJurnal);
            // Probed before stopping because OpresteRulant also returns true when nothing was
            // running. Without this probe, the message could not tell "was not running" apart from
            // "stopped".
            bool eraPornit = Instalare.Merge(opt);
            // Waits up to 120000 ms, which is two minutes, for a clean exit before falling back to
            // a forced stop.
            bool oprit = Instalare.OpresteRulant(opt, 120000);
            Consola.Scrie(!eraPornit ? "nu era pornit" : oprit ? "oprit" : "nu s-a oprit");
            return oprit ? 0 : 1;
        }

        /// <summary>Probă: deschide fereastra de legare, apasă singură Leagă și salvează capturi înainte și după.</summary>
        public static int ProbaLegare(Optiuni opt)
        {
            Jurnal.Deschide(opt.FisierJurnal);
            Config cfg = Config.Citeste(opt.FisierConfig);
            FereastraLegare f = new FereastraLegare(opt, cfg, opt.Poz[0], opt.Poz[1], opt.Poz[2], opt.Poz.Count > 3 ? opt.Poz[3] : null, true);
            // Starts at failure, so closing the window before Terminat fires gives exit code 1.
            int rez = 1;
            f.Shown += delegate
            {
                // 700 ms after the window appears, a "before" capture is saved and the bind button
                // is pressed from code.
                Ferestre.Dupa(700, delegate { Captura.Salveaza(f, "legare-inainte"); f.ApasaLeaga(); });
            };
            f.Terminat += delegate
            {
                // 500 ms after the bind finishes, a second capture is saved and the result is
                // recorded. The window is then closed, which ends Application.Run.
                Ferestre.Dupa(500, delegate
                {
                    Captura.Salveaza(f, "legare-dupa");
                    rez = f.Reusita ? 0 : 1;
                    Consola.Scrie((f.Reusita ? "legat: " : "n-a mers: ") + f.MesajAfisat);
                    f.Close();
                });
            };
            // Blocks on the message loop until the form closes. Only then is rez read.
            Application.Run(f);
            return rez;
        }
    }
}
