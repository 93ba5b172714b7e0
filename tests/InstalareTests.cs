/*
 * Exercises install, uninstall and test cleanup through Instalare with options marked --proba.
 * Each test gets its own temporary folder, its own scheduled-task folder, and a uniquely named
 * task and Run entry. Results are checked on disk, in the current user's Run registry key and
 * through Instalare.SarcinaExista. Optiuni.Citeste and ProbaNeizolata must also refuse test runs
 * that could touch the real task, Run entry or install folder.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace VanzariPrint.Tests
{
    public class InstalareTests : IDisposable
    {
        const string RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";
        readonly string b = Ajutor.DosarNou();
        readonly string eu;
        readonly Optiuni opt;

        public InstalareTests()
        {
            // The tasks go into a folder of this test; the copy started after install is a script
            // that exits at once, so no window opens.
            Environment.SetEnvironmentVariable("SCHTASKS_DIR", Path.Combine(b, "sarcini"));
            eu = Path.Combine(b, "VanzariPrint.exe");
            File.WriteAllText(eu, "#!/bin/sh\nexit 0\n");
            // A fresh id per test keeps task and Run names from clashing between tests or with
            // leftovers.
            string id = Guid.NewGuid().ToString("N");
            opt = Optiuni.Citeste(new[] { "--dir", Path.Combine(b, "D"), "--sarcina", "T-" + id, "--run", "R-" + id,
                "--desktop", Path.Combine(b, "K"), "--proba" });
        }

        /// <summary>
        /// Runs after every test, including a failed one, and removes any task and Run entry it
        /// left behind.
        /// </summary>
        public void Dispose() { Instalare.CurataProba(opt); }

        static string Run(string nume)
        {
            // Returns null when the Run key or the named value is missing, which is how removal is
            // checked.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RUN)) return k == null ? null : k.GetValue(nume) as string;
        }

        [Fact]
        public void Instaleaza_CopiazaScrieRunSiSarcina()
        {
            Assert.Equal(0, Instalare.InstaleazaSiPorneste(opt, eu));

            Assert.True(File.Exists(opt.ExeInstalat));
            // The Run value must start the installed copy hidden, with its quoted path first.
            Assert.StartsWith(Optiuni.Q(opt.ExeInstalat) + " --ascuns --dir", Run(opt.NumeRun));
            Assert.True(Instalare.SarcinaExista(opt.NumeSarcina));
        }

        [Fact]
        public void Dezinstaleaza_ScoateTot()
        {
            Assert.Equal(0, Instalare.InstaleazaSiPorneste(opt, eu));

            Assert.Equal(0, Instalare.Dezinstaleaza(opt));

            Assert.False(Directory.Exists(opt.Baza));
            Assert.Null(Run(opt.NumeRun));
            Assert.False(Instalare.SarcinaExista(opt.NumeSarcina));
        }

        [Fact]
        public void CurataProba_ScoateSarcinaSiRun()
        {
            Assert.Equal(0, Instalare.InstaleazaSiPorneste(opt, eu));

            Instalare.CurataProba(opt);

            Assert.Null(Run(opt.NumeRun));
            Assert.False(Instalare.SarcinaExista(opt.NumeSarcina));
        }

        [Fact]
        public void Citeste_RefuzaOptiunileGresite()
        {
            // Each set must be refused: --expira with this value, test runs that name the real
            // task or Run entry, a dpi of 5, and --stare together with --opreste.
            foreach (string[] a in new[]
            {
                new[] { "--expira", "20260101000000" },
                new[] { "--proba", "--sarcina", Optiuni.SARCINA_ADEVARATA },
                new[] { "--proba", "--run", Optiuni.RUN_ADEVARAT },
                new[] { "--randeaza", "a", "b", "--dpi", "5" },
                new[] { "--stare", "--opreste" },
            })
                Assert.Throws<ArgumentException>(() => Optiuni.Citeste(a));
        }

        [Fact]
        public void ProbaNeizolata_NuAtingeCeEAdevarat()
        {
            // Isolating only --dir is not enough. Install and uninstall both return 2 and leave no
            // folder behind.
            Optiuni fara = Optiuni.Citeste(new[] { "--proba", "--dir", Path.Combine(b, "D") });
            Assert.Contains("vrea --dir", fara.ProbaNeizolata());
            Assert.Equal(2, Instalare.InstaleazaSiPorneste(fara, eu));
            Assert.Equal(2, Instalare.Dezinstaleaza(fara));
            Assert.False(Directory.Exists(fara.Baza));

            Optiuni reala = Optiuni.Citeste(new[] { "--proba", "--dir", Optiuni.BazaAdevarata, "--sarcina", "T", "--run", "R", "--desktop", b });
            Assert.Contains("adevărat", reala.ProbaNeizolata());
            Assert.Null(opt.ProbaNeizolata());
        }
    }
}
