/*
 * Shows this computer's binding and printing status and passes each action to the Tava it
 * receives: test print, log, rebind, unbind and printer choice. Actualizeaza repaints all the
 * labels, the warning banner and the printer list from a StareAgent, a Config and the default
 * printer name. It can be called repeatedly on the same instance. While the printer list is being
 * refilled, umplu is set, so the selection changes this causes are not sent back to Tava as a
 * user's choice. Closing the window by the user only hides it, so the same instance can be shown
 * again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Security.Principal;

namespace VanzariPrint
{
	internal sealed class FereastraStare : Form
	{
		/// <summary>
		/// Every button and the printer choice are forwarded here; the form changes no
		/// configuration on its own.
		/// </summary>
		readonly Tava tava;
		readonly Label lStare;
		readonly Label lLegat;
		readonly Label lNume;
		readonly Label lImprimanta;
		readonly Label lUltima;
		readonly Label lVersiune;
		readonly Label lDezlegat;
		readonly ComboBox cImprimanta;
		readonly Button bProba;
		readonly Button bJurnal;
		readonly Button bLeaga;
		readonly Button bDezleaga;
		readonly Button bInchide;
		readonly Button bLeagaMare;
		readonly Panel pDezlegat;
		/// <summary>
		/// True while Actualizeaza rebuilds the printer list, so SelectedIndexChanged ignores the
		/// changes it makes.
		/// </summary>
		bool umplu;

		public FereastraStare(Tava tava)
		{
			this.tava = tava;
			Text = "VANZARI print";
			Font = SystemFonts.MessageBoxFont;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			Padding = new Padding(16);
			try { Icon = Ferestre.IconMare(); } catch { }

			float sc = Ferestre.Scara(this);
			int lat = (int)(480 * sc);

			TableLayoutPanel t = new TableLayoutPanel();
			// Captions go in the left column and values in the right one; the headings, the banner
			// and the buttons span both columns.
			t.ColumnCount = 2;
			t.AutoSize = true;
			t.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			t.Dock = DockStyle.Fill;

			Label titlu = Ferestre.Eticheta("Programul de print VANZARI", true, 13f);
			t.Controls.Add(titlu);
			t.SetColumnSpan(titlu, 2);

			lStare = Ferestre.Eticheta(string.Empty, true, 10f);
			lStare.MaximumSize = new Size(lat, 0);
			t.Controls.Add(lStare);
			t.SetColumnSpan(lStare, 2);

			// — banner: dezlegat in aplicatie —
			pDezlegat = new Panel();
			// Actualizeaza shows this banner when the computer is not bound or when the agent
			// reports that it was unbound; its button opens binding through Tava.
			pDezlegat.AutoSize = true;
			pDezlegat.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			pDezlegat.BackColor = Color.FromArgb(253, 236, 236);
			pDezlegat.Padding = new Padding(10);
			pDezlegat.Margin = new Padding(0, 6, 0, 6);
			FlowLayoutPanel fb = new FlowLayoutPanel();
			fb.FlowDirection = FlowDirection.TopDown;
			fb.AutoSize = true;
			fb.WrapContents = false;
			lDezlegat = Ferestre.Eticheta(string.Empty, false, 0f);
			lDezlegat.ForeColor = Color.FromArgb(153, 27, 27);
			// Narrower than lat, to leave room for the panel's padding on both sides.
			lDezlegat.MaximumSize = new Size(lat - (int)(24 * sc), 0);
			bLeagaMare = new Button();
			bLeagaMare.Text = "Leagă din nou";
			bLeagaMare.AutoSize = true;
			bLeagaMare.MinimumSize = new Size((int)(140 * sc), (int)(32 * sc));
			bLeagaMare.Margin = new Padding(0, 8, 0, 0);
			bLeagaMare.Click += delegate { tava.ArataLegare(); };
			fb.Controls.Add(lDezlegat);
			fb.Controls.Add(bLeagaMare);
			pDezlegat.Controls.Add(fb);
			t.Controls.Add(pDezlegat);
			t.SetColumnSpan(pDezlegat, 2);

			// — randuri —
			lLegat = Rand(t, "Legat la:", lat);
			lNume = Rand(t, "Numele în aplicație:", lat);

			// — imprimanta —
			t.Controls.Add(Ferestre.Eticheta("Imprimanta:", true, 0f));
			cImprimanta = new ComboBox();
			cImprimanta.DropDownStyle = ComboBoxStyle.DropDownList;
			cImprimanta.Width = (int)(300 * sc);
			cImprimanta.Margin = new Padding(0, 4, 0, 0);
			cImprimanta.SelectedIndexChanged += delegate
			{
				if (umplu) return;
				string s = cImprimanta.SelectedItem as string;
				if (s == null) return;
				// Index 0 is the Windows default entry and is sent as an empty string; any other
				// index sends the item's text.
				tava.AlegeImprimanta(cImprimanta.SelectedIndex == 0 ? string.Empty : s);
			};
			t.Controls.Add(cImprimanta);
			lImprimanta = Ferestre.Eticheta(string.Empty, false, 0f);
			lImprimanta.ForeColor = SystemColors.GrayText;
			lImprimanta.MaximumSize = new Size(lat, 0);
			// An empty label fills the caption column, so lImprimanta lands in the value column
			// under the list.
			t.Controls.Add(new Label { AutoSize = true });
			t.Controls.Add(lImprimanta);

			lUltima = Rand(t, "Ultima foaie:", lat);
			lVersiune = Rand(t, "Versiunea:", lat);

			// — butoane —
			FlowLayoutPanel f = new FlowLayoutPanel();
			f.AutoSize = true;
			f.Dock = DockStyle.Fill;
			f.Margin = new Padding(0, 14, 0, 0);
			bProba = Buton("Printează o probă", sc);
			bProba.Click += delegate { tava.Proba(); };
			bJurnal = Buton("Jurnal", sc);
			bJurnal.Click += delegate { tava.DeschideJurnal(); };
			bLeaga = Buton("Leagă din nou", sc);
			bLeaga.Click += delegate { tava.ArataLegare(); };
			bDezleaga = Buton("Dezleagă…", sc);
			bDezleaga.Click += delegate { tava.IntreabaDezleaga(); };
			bInchide = Buton("Închide fereastra", sc);
			// Closing only hides the form; Escape does the same through CancelButton.
			bInchide.Click += delegate { Hide(); };
			f.Controls.AddRange(new Control[] { bProba, bJurnal, bLeaga, bDezleaga, bInchide });
			t.Controls.Add(f);
			t.SetColumnSpan(f, 2);

			Label jos = Ferestre.Eticheta(
				"Programul lucrează singur și când fereastra e închisă (iconița de lângă ceas). " +
				"Pornește odată cu Windows-ul.", false, 0f);
			jos.ForeColor = SystemColors.GrayText;
			jos.MaximumSize = new Size(lat + (int)(140 * sc), 0);
			t.Controls.Add(jos);
			t.SetColumnSpan(jos, 2);

			Controls.Add(t);
			CancelButton = bInchide;

			Ferestre.PentruProba(this);
		}

		/// <summary>
		/// Adds a caption and an empty, wrapping value label as one row, and returns the value
		/// label for Actualizeaza to fill.
		/// </summary>
		static Label Rand(TableLayoutPanel t, string eticheta, int lat)
		{
			t.Controls.Add(Ferestre.Eticheta(eticheta, true, 0f));
			Label l = Ferestre.Eticheta(string.Empty, false, 0f);
			l.MaximumSize = new Size(lat, 0);
			t.Controls.Add(l);
			return l;
		}

		static Button Buton(string text, float sc)
		{
			return new Button
			{
				Text = text,
				AutoSize = true,
				MinimumSize = new Size(0, (int)(30 * sc)),
				Margin = new Padding(0, 0, 8, 0)
			};
		}

		public void Actualizeaza(StareAgent s, Config c, string implicita)
		{
			// Layout is suspended so that the many text and visibility changes on this auto-sized
			// form are applied in a single pass by ResumeLayout.
			SuspendLayout();

			lStare.Text = Tava.DescriereStare(s, c, true);
			// The first matching case decides the color: not bound or unbound by the application
			// first, then online, then contacted, otherwise the normal text color.
			lStare.ForeColor = !c.Legat || s.Dezlegat ? Color.FromArgb(153, 27, 27) :
							   s.Online ? Color.FromArgb(0x15, 0x80, 0x3d) :
							   s.Contactat ? Color.FromArgb(0xb4, 0x53, 0x09) :
							   SystemColors.ControlText;

			pDezlegat.Visible = !c.Legat || s.Dezlegat;
			lDezlegat.Text = !c.Legat
				? "Calculatorul ăsta nu e legat de aplicație, deci nu primește nimic de tipărit. " +
				  "Cere adminului un cod (Configurare → Calculatoare de print) și apasă „Leagă din nou”."
				: "Aplicația nu mai recunoaște calculatorul ăsta: a fost dezlegat din Configurare → " +
				  "Calculatoare de print (sau cheia lui s-a pierdut). Nu mai primește nimic de tipărit " +
				  "până îl legi din nou, cu un cod nou de la admin.";

			lLegat.Text = c.Legat ? c.Server : "—";
			// The Id is appended in parentheses only when it is not empty.
			lNume.Text = c.Legat ? c.Nume + (c.Id != string.Empty ? "  (" + c.Id + ")" : string.Empty) : "—";

			// The list is rebuilt between here and umplu = false; without the flag, each Clear and
			// each selection would call tava.AlegeImprimanta.
			umplu = true;
			cImprimanta.Items.Clear();
			cImprimanta.Items.Add("Imprimanta implicită a Windows" +
								  (implicita != string.Empty ? " (" + implicita + ")" : string.Empty));
			List<string> imp = Tiparire.Imprimante();
			foreach (string x in imp) cImprimanta.Items.Add(x);
			// Printers sit one index after their list position because item 0 is the default
			// entry. With printers [A, B] and a configured "b", FindIndex gives 1 and ales is 2.
			// An empty setting gives 0, and an unknown name gives -1 + 1 = 0.
			int ales = c.Imprimanta == string.Empty ? 0 :
					   imp.FindIndex(delegate(string x)
		{
			return string.Equals(x, c.Imprimanta, StringComparison.OrdinalIgnoreCase);
		}) + 1;
			// A configured printer that Windows no longer lists is added as an extra marked entry
			// and selected, so the setting stays visible instead of showing the default.
			if (ales <= 0 && c.Imprimanta != string.Empty)
			{
				cImprimanta.Items.Add(c.Imprimanta + " (nu mai există)");
				ales = cImprimanta.Items.Count - 1;
			}
			cImprimanta.SelectedIndex = Math.Max(0, ales);
			umplu = false;

			// The printer pages go to: the configured one, or the default when none is set.
			string la = c.Imprimanta != string.Empty ? c.Imprimanta : implicita;
			// A missing configured printer is reported first. Otherwise a note appears only when
			// Tiparire.EFisier says la writes files, naming Program.Opt.PdfIn or, when that is
			// null, Program.Opt.DirTiparite.
			lImprimanta.Text =
				c.Imprimanta != string.Empty && !Tiparire.Exista(c.Imprimanta)
					? "Imprimanta aleasă nu mai e în Windows — alege alta, altfel foile nu ies."
					: Tiparire.EFisier(la)
						? "„" + la + "” nu scoate hârtie: foile se scriu ca fișiere în " +
						  (Program.Opt.PdfIn ?? Program.Opt.DirTiparite)
						: string.Empty;
			lImprimanta.Visible = lImprimanta.Text != string.Empty;

			lUltima.Text = s.UltimaTitlu == string.Empty ? "încă nimic de când a pornit programul"
												   : "„" + s.UltimaTitlu + "” — " + s.UltimaText;
			// The normal color is used before any page and after a successful one; a failed last
			// page is shown in the warning color.
			lUltima.ForeColor = s.UltimaTitlu == string.Empty || s.UltimaOk
				? SystemColors.ControlText : Color.FromArgb(153, 27, 27);

			// The counts are appended only once something has printed or failed; 3 and 1, for
			// example, give "  ·  de la pornire: 3 ieșite, 1 neieșite".
			lVersiune.Text = Program.VERSIUNE +
				(s.Tiparite + s.Esuate > 0
				   ? string.Format("  ·  de la pornire: {0} ieșite, {1} neieșite", s.Tiparite, s.Esuate)
				   : string.Empty);

			// Unbinding is offered only while the computer is bound, and both bind buttons change
			// their wording with the binding state.
			bDezleaga.Enabled = c.Legat;
			bLeaga.Text = c.Legat ? "Leagă din nou" : "Leagă";
			bLeagaMare.Text = c.Legat ? "Leagă din nou" : "Leagă calculatorul";

			ResumeLayout(true);
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// Only a close started by the user is cancelled and turned into Hide. Other reasons,
			// such as WindowsShutDown or ApplicationExitCall, let the form close.
			if (e.CloseReason == CloseReason.UserClosing)
			{
				e.Cancel = true;
				Hide();
			}
			base.OnFormClosing(e);
		}
	}
}
