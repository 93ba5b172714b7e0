/*
 * Collects a server address, a one-time code, a display name and a printer, then binds this
 * computer by calling Legare.Leaga on a background thread, so the dialog stays responsive. Leaga
 * checks the code and the name and disables the inputs through Activ. The worker then posts its
 * result back to the UI thread, where Rezultatul shows the outcome and fills Reusita and Rezultat.
 * Every attempt ends in Gata, which raises Terminat, whether it stops at validation or comes back
 * from the worker. ApasaLeaga goes through the same path as a click on the button.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading;

namespace VanzariPrint
{
	internal sealed class FereastraLegare : Form
	{
		readonly Optiuni opt;
		/// <summary>
		/// Passed unchanged to Legare.Leaga together with opt; the form itself does not read it.
		/// </summary>
		readonly Config vechi;
		/// <summary>
		/// When true, a successful binding leaves the dialog open instead of closing it after a
		/// delay.
		/// </summary>
		readonly bool proba;

		readonly TextBox tServer;
		readonly TextBox tCod;
		readonly TextBox tNume;
		readonly ComboBox cImprimanta;
		readonly Label lMesaj;
		readonly Button bLeaga;
		readonly Button bRenunta;

		/// <summary>
		/// Raised by Gata at the end of every attempt, on success and on failure alike.
		/// </summary>
		public event EventHandler Terminat;

		/// <summary>
		/// Set only on success, to the Config that Legare.Leaga produced; it stays null otherwise.
		/// </summary>
		public Config Rezultat;
		public bool Reusita;
		/// <summary>
		/// Mirrors the text last shown in lMesaj, so the current message can be read without
		/// touching the label.
		/// </summary>
		public string MesajAfisat = string.Empty;

		public FereastraLegare(Optiuni opt, Config vechi, string server, string cod,
							   string nume, string imprimanta, bool proba)
	{
		this.opt = opt;
		this.vechi = vechi;
		this.proba = proba;

		Text = "VANZARI print — leagă calculatorul";
		Font = SystemFonts.MessageBoxFont;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		MinimizeBox = false;
		StartPosition = FormStartPosition.CenterScreen;
		AutoSize = true;
		AutoSizeMode = AutoSizeMode.GrowAndShrink;
		Padding = new Padding(16);
		try { Icon = Ferestre.IconMare(); } catch { }

		float sc = Ferestre.Scara(this);
		// Base width scaled by Ferestre.Scara; the wide fields and every wrapping label use it, so
		// the layout grows with the display scale.
		int lat = (int)(460 * sc);

		TableLayoutPanel t = new TableLayoutPanel();
		t.ColumnCount = 1;
		t.AutoSize = true;
		t.AutoSizeMode = AutoSizeMode.GrowAndShrink;
		t.Dock = DockStyle.Fill;

		Label titlu = Ferestre.Eticheta("Leagă calculatorul ăsta de aplicația VANZARI", true, 12f);
		t.Controls.Add(titlu);
		Label ajut = Ferestre.Eticheta(
			"După legare, foile trimise la print din aplicație ies singure la imprimanta " +
			"de aici — fără niciun buton apăsat pe calculatorul ăsta.", false, 0f);
		// A MaximumSize with zero height lets the auto-sized label wrap at lat while its height
		// stays free.
		ajut.MaximumSize = new Size(lat, 0);
		t.Controls.Add(ajut);

		// — adresa aplicației —
		t.Controls.Add(Ferestre.Eticheta("Adresa aplicației", true, 0f));
		tServer = Camp(lat, server ?? "https://vanzari.magazin.example");
		t.Controls.Add(tServer);

		// — cod —
		t.Controls.Add(Ferestre.Eticheta("Codul", true, 0f));
		tCod = Camp((int)(200 * sc), cod ?? string.Empty);
		// The code is upper-cased as it is typed and capped at 16 characters.
		tCod.CharacterCasing = CharacterCasing.Upper;
		tCod.MaxLength = 16;
		t.Controls.Add(tCod);
		t.Controls.Add(Ajutor("Îl face adminul în aplicație: Configurare → Calculatoare de print " +
							  "→ „Leagă un calculator”. E bun 20 de minute, o singură dată.", lat));

		// — nume —
		t.Controls.Add(Ferestre.Eticheta("Numele calculatorului ăstuia", true, 0f));
		tNume = Camp(lat, nume ?? Environment.MachineName);
		tNume.MaxLength = 40;
		t.Controls.Add(tNume);
		t.Controls.Add(Ajutor("Așa apare în aplicație, când alegi unde printezi " +
							  "(de exemplu BIROU sau RECEPȚIE).", lat));

		// — imprimanta —
		t.Controls.Add(Ferestre.Eticheta("Imprimanta", true, 0f));
		cImprimanta = new ComboBox();
		cImprimanta.DropDownStyle = ComboBoxStyle.DropDownList;
		cImprimanta.Width = lat;
		cImprimanta.Margin = new Padding(0, 0, 0, 4);
		List<string> imp = Tiparire.Imprimante();
		string implicita = Tiparire.Implicita();
		foreach (string s in imp) cImprimanta.Items.Add(s);
		// A printer passed in wins; otherwise the one from Tiparire.Implicita is chosen. Matching
		// ignores case and the loop does not break, so the last match is selected; for example, a
		// passed "hp" selects a listed "HP".
		string aleasa = !string.IsNullOrEmpty(imprimanta) ? imprimanta : implicita;
		foreach (string s in imp)
			if (string.Equals(s, aleasa, StringComparison.OrdinalIgnoreCase))
				cImprimanta.SelectedItem = s;
		// If nothing matched, the first listed printer is selected rather than leaving the list
		// with no selection.
		if (cImprimanta.SelectedIndex < 0 && cImprimanta.Items.Count > 0) cImprimanta.SelectedIndex = 0;
		// With no printers a disabled placeholder is shown, and Leaga then sends an empty printer
		// name.
		if (imp.Count == 0)
		{
			cImprimanta.Items.Add("(nicio imprimantă instalată)");
			cImprimanta.SelectedIndex = 0;
			cImprimanta.Enabled = false;
		}
		t.Controls.Add(cImprimanta);

		// — mesajul —
		lMesaj = Ferestre.Eticheta(string.Empty, true, 0f);
		lMesaj.MaximumSize = new Size(lat, 0);
		lMesaj.Margin = new Padding(0, 10, 0, 4);
		t.Controls.Add(lMesaj);

		// — butoane —
		FlowLayoutPanel f = new FlowLayoutPanel();
		f.FlowDirection = FlowDirection.RightToLeft;
		f.AutoSize = true;
		f.Dock = DockStyle.Fill;
		f.Margin = new Padding(0, 8, 0, 0);
		bRenunta = Buton("Renunță", sc);
		bRenunta.Click += delegate { Close(); };
		bLeaga = Buton("Leagă", sc);
		bLeaga.Click += delegate { Leaga(); };
		f.Controls.Add(bRenunta);
		f.Controls.Add(bLeaga);
		t.Controls.Add(f);

		Controls.Add(t);
		AcceptButton = bLeaga;
		CancelButton = bRenunta;

		Ferestre.PentruProba(this);

		// Once the dialog is visible, focus goes to the code box only when it is empty, and
		// Activate brings the dialog to the front.
		Shown += delegate
		{
			if (tCod.Text == string.Empty) tCod.Focus();
			Activate();
		};
	}

	static TextBox Camp(int lat, string text)
	{
		return new TextBox { Width = lat, Text = text, Margin = new Padding(0, 0, 0, 4) };
	}

	static Label Ajutor(string text, int lat)
	{
		Label l = Ferestre.Eticheta(text, false, 0f);
		l.ForeColor = SystemColors.GrayText;
		l.MaximumSize = new Size(lat, 0);
		l.Margin = new Padding(0, 0, 0, 4);
		return l;
	}

	static Button Buton(string text, float sc)
	{
		return new Button
		{
			Text = text,
			AutoSize = true,
			MinimumSize = new Size((int)(96 * sc), (int)(30 * sc)),
			Margin = new Padding(8, 0, 0, 0)
		};
	}

	void Mesaj(string text, Color c)
	{
		MesajAfisat = text;
		lMesaj.Text = text;
		lMesaj.ForeColor = c;
	}

	/// <summary>Apasă „Leagă” ca de mână.</summary>
	public void ApasaLeaga()
	{
		bLeaga.PerformClick();
	}

	// ------------------------- Legarea -------------------------

	void Leaga()
	{
		string server = tServer.Text;
		string cod = tCod.Text;
		string nume = tNume.Text;
		// The selection is read only while the list is enabled, so the placeholder text is never
		// sent.
		string imp = cImprimanta.Enabled ? (cImprimanta.SelectedItem as string ?? string.Empty) : string.Empty;

		// Trim is used only for this check; the untrimmed values are what reach Legare.Leaga. The
		// server address is not checked here.
		if (cod.Trim() == string.Empty)
		{
			Mesaj("Scrie codul din aplicație.", Color.Firebrick);
			tCod.Focus();
			// Validation failures also call Gata, so Terminat fires for them too.
			Gata();
			return;
		}
		if (nume.Trim() == string.Empty)
		{
			Mesaj("Scrie un nume pentru calculatorul ăsta.", Color.Firebrick);
			tNume.Focus();
			Gata();
			return;
		}

		// The inputs stay disabled until Rezultatul runs, which blocks a second request while one
		// is in flight.
		Activ(false);
		Mesaj("Leg calculatorul…", SystemColors.ControlText);

		Thread th = new Thread(delegate ()
		{
			string er;
			Config nou = null;
			// A null error means success, with nou filled in. An exception becomes its message, so
			// it is shown like any other error.
			try { er = Legare.Leaga(opt, vechi, server, cod, nume, imp, out nou); }
			catch (Exception ex) { er = ex.Message; }

			try
			{
				// BeginInvoke moves the result back to the UI thread. If the form's handle is gone
				// it throws InvalidOperationException, which is ignored so that the worker ends
				// quietly.
				BeginInvoke((MethodInvoker)delegate() { Rezultatul(er, nou); });
			}
			catch (InvalidOperationException) { }
		});
		// As a background thread, the worker does not keep the process alive if the application
		// exits during a request.
		th.IsBackground = true;
		th.Start();
	}

	void Rezultatul(string er, Config nou)
	{
		// Re-enabling comes first because, on success, bLeaga is disabled again right after, so
		// the same dialog cannot bind twice.
		Activ(true);
		if (er != null)
		{
			Reusita = false;
			Mesaj(er, Color.Firebrick);
			// On failure the code is selected, so a corrected code can be typed straight over it.
			tCod.SelectAll();
			tCod.Focus();
		}
		else
		{
			Reusita = true;
			Rezultat = nou;
			bLeaga.Enabled = false;
			Mesaj("Legat! În aplicație, calculatorul apare ca „" + nou.Nume + "”. " +
										"Foile trimise la el ies de acum aici.",
										Color.FromArgb(0x15, 0x80, 0x3d));
			// În modul probă fereastra nu se închide singură; în rest, îi dăm un răgaz.
			if (!proba) Ferestre.Dupa(1800, delegate()
				{
					// Setting DialogResult to OK before Close lets a ShowDialog caller see the
					// success.
					DialogResult = DialogResult.OK;
					Close();
				});
		}
		Gata();
	}

	void Gata()
	{
		EventHandler e = Terminat;
		if (e != null) e(this, EventArgs.Empty);
	}

	void Activ(bool da)
	{
		bLeaga.Enabled = tServer.Enabled = tNume.Enabled = tCod.Enabled = da;
		// The list is re-enabled only if printers still exist, so the disabled placeholder stays
		// disabled.
		if (cImprimanta.Items.Count > 0 && Tiparire.Imprimante().Count > 0)
			cImprimanta.Enabled = da;
		UseWaitCursor = !da;
	}
	}
}
