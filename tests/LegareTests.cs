/*
 * Runs linking against an in-process Aplicatie on a free local port, both through the command path
 * Comenzi.Leaga and through Legare.Leaga directly. A successful link must write config.json with
 * the id and key the application issued, and make that key the only one it accepts. Refused links
 * must return an error and leave no config. These cover spent, unknown, expired and unreachable
 * codes, and a redirect.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using VanzariAplicatie;
using Xunit;

namespace VanzariPrint.Tests
{
    public class LegareTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own application and folder; Dispose stops the application.
        /// </summary>
        readonly Aplicatie ap = new Aplicatie(Ajutor.PortLiber());
        readonly string dir = Ajutor.DosarNou();

        public void Dispose() { ap.Dispose(); }

        int Leaga(string server, string cod, string nume)
        {
            return Comenzi.Leaga(Optiuni.Citeste(new[] { "--dir", dir, "--leaga", server, cod, nume }));
        }

        [Fact]
        public void Leaga_ScrieConfigulSiAplicatiaIlArata()
        {
            Assert.Equal(0, Leaga(ap.Adresa, ap.CodNou(Aplicatie.VALABIL), "BIROU"));

            Config c = Config.Citeste(Path.Combine(dir, "config.json"));
            Assert.True(c.Legat);
            Assert.Equal("BIROU", c.Nume);
            Assert.Equal(ap.Calculatoare[0].Id, c.Id);
            Assert.Equal(ap.Calculatoare[0].Cheie, c.Cheie);
            // The key must not appear as plain text in the file.
            Assert.DoesNotContain(c.Cheie, File.ReadAllText(Path.Combine(dir, "config.json")));

            // Linking again with a new code drops the old key in the application.
            Assert.Equal(0, Leaga(ap.Adresa, ap.CodNou(Aplicatie.VALABIL), "BIROU"));
            Assert.Equal(401, Retea.Cere(ap.Adresa, "POST", "/api/imprimanta/salut", new object(), c.Cheie, 5000).Cod);
            Assert.Equal(200, Retea.Cere(ap.Adresa, "POST", "/api/imprimanta/salut", new object(),
                Config.Citeste(Path.Combine(dir, "config.json")).Cheie, 5000).Cod);
        }

        [Fact]
        public void Leaga_RefuzaFaraSaAtingaConfigul()
        {
            string folosit = ap.CodNou(Aplicatie.VALABIL);
            Config gol;
            // A first link in a separate folder spends this code, so the loop below sees it as
            // already used.
            Assert.Null(Legare.Leaga(Optiuni.Citeste(new[] { "--dir", Ajutor.DosarNou() }), new Config(), ap.Adresa, folosit, "X", "", out gol));
            // A negative validity makes a code that is already expired.
            string expirat = ap.CodNou(TimeSpan.FromSeconds(-1));

            foreach (string[] caz in new[]
            {
                new[] { ap.Adresa, folosit, "deja folosit" },
                new[] { ap.Adresa, "NUEXISTA", "nu există" },
                new[] { ap.Adresa, expirat, "a expirat" },
                new[] { "http://127.0.0.1:" + Ajutor.PortLiber(), "COD", "nu pot ajunge" },
            })
            {
                Config nou;
                string er = Legare.Leaga(Optiuni.Citeste(new[] { "--dir", dir }), new Config(), caz[0], caz[1], "BIROU", "", out nou);
                Assert.Contains(caz[2], er);
                Assert.Null(nou);
            }
            // Through the command path a refused code returns 1 and config.json is never created.
            Assert.Equal(1, Leaga(ap.Adresa, "NUEXISTA", "BIROU"));
            Assert.False(File.Exists(Path.Combine(dir, "config.json")));
        }

        [Fact]
        public void Leaga_NuUrmeazaRedirectareaSiOSpune()
        {
            int port = Ajutor.PortLiber();
            HttpListener h = new HttpListener();
            h.Prefixes.Add("http://127.0.0.1:" + port + "/");
            h.Start();
            // The listener answers one request with a 308 and a new location. Leaga must report
            // that location rather than follow it.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                HttpListenerContext x = h.GetContext();
                x.Response.StatusCode = 308;
                x.Response.RedirectLocation = "https://vanzari.magazin.example/";
                x.Response.Close();
            });
            Config nou;
            string er = Legare.Leaga(Optiuni.Citeste(new[] { "--dir", dir }), new Config(), "http://127.0.0.1:" + port, "COD", "BIROU", "", out nou);
            h.Close();
            Assert.Contains("https://vanzari.magazin.example/", er);
            Assert.Null(nou);
        }
    }
}
