/*
 * Builds the main window, which lists the registered applications with their licence descriptions,
 * activates the selected one with the typed login, and edits the proxy settings that Save writes
 * back to Program.Proxy. The list is read from the registry when the window opens and read again
 * after each activation, so licences stored by an activation show up. The proxy fields are filled
 * from Program.Proxy only once, in the constructor.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LicMan {
  internal class LicMan : Form {

    private ListView apps = new ListView();
    private TextBox userId = new TextBox();
    private TextBox password = new TextBox();
    private CheckBox useProxy = new CheckBox();
    private TextBox proxyAddress = new TextBox();
    private NumericUpDown proxyPort = new NumericUpDown();
    private TextBox proxyUser = new TextBox();
    private TextBox proxyPassword = new TextBox();
    private CheckBox proxyBypass = new CheckBox();
    /// <summary>
    /// Holds the y position of the next free row. Place moves it down 28 pixels per row, so the ten
    /// rows start at 200, 228, and so on up to 452, below the list, which spans 10 to 190.
    /// </summary>
    private int top = 200;

    public LicMan() {
      this.Text = "Product Activation Manager";
      this.ClientSize = new Size(520, 510);
      this.apps.View = View.Details;
      this.apps.FullRowSelect = true;
      this.apps.MultiSelect = false;
      this.apps.HideSelection = false;
      this.apps.Columns.Add("ID", 120);
      this.apps.Columns.Add("Description", 180);
      this.apps.Columns.Add("Licences", 195);
      this.apps.SetBounds(10, 10, 500, 180);
      this.Controls.Add(this.apps);
      this.password.PasswordChar = '*';
      this.proxyPassword.PasswordChar = '*';
      this.useProxy.Text = "Use proxy";
      this.proxyBypass.Text = "Bypass proxy for local addresses";
      // This must come before the port value is set below. NumericUpDown's default maximum is 100,
      // so assigning a saved port such as 3128 would throw.
      this.proxyPort.Maximum = 65535;
      this.Place("User ID", this.userId);
      this.Place("Password", this.password);
      this.Place("", this.NewButton("Activate", this.Activate_Click));
      this.Place("", this.useProxy);
      this.Place("Proxy address", this.proxyAddress);
      this.Place("Proxy port", this.proxyPort);
      this.Place("Proxy user", this.proxyUser);
      this.Place("Proxy password", this.proxyPassword);
      this.Place("", this.proxyBypass);
      this.Place("", this.NewButton("Save", this.Save_Click));
      this.useProxy.Checked = Program.Proxy.UseProxy;
      this.proxyAddress.Text = Program.Proxy.Address;
      this.proxyPort.Value = Program.Proxy.Port;
      this.proxyUser.Text = Program.Proxy.User;
      this.proxyPassword.Text = Program.Proxy.Password;
      this.proxyBypass.Checked = Program.Proxy.Bypass;
      this.LoadApps();
    }

    private void Place(string label, Control c) {
      Label l = new Label();
      l.Text = label;
      // The label sits 3 pixels lower than its control so that the two texts line up.
      l.SetBounds(10, this.top + 3, 110, 20);
      c.SetBounds(120, this.top, 250, 22);
      this.Controls.Add(l);
      this.Controls.Add(c);
      this.top += 28;
    }

    private Button NewButton(string text, EventHandler click) {
      Button b = new Button();
      b.Text = text;
      b.Click += click;
      return b;
    }

    private void LoadApps() {
      // Cleared first because this runs again after each activation and would otherwise list every
      // application twice.
      this.apps.Items.Clear();
      RegistryKey a = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GalviVel\Applications");
      // With no Applications key the list stays empty. A missing License key only leaves the
      // licence column blank.
      if (a == null) return;
      RegistryKey l = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GalviVel\License");
      foreach (string id in a.GetValueNames()) {
        string descs = "";
        // An application's licence value holds entries that each end in "|+|". The description is
        // the part after the first "|", so "k1|Pro|+|k2|Std|+|" gives "Pro, Std".
        string s = (l == null ? null : l.GetValue(id) as string) ?? "";
        foreach (string entry in s.Split(new string[] { "|+|" }, StringSplitOptions.RemoveEmptyEntries)) {
          descs = descs + (descs.Length > 0 ? ", " : "") + entry.Substring(entry.IndexOf('|') + 1);
        }
        // Each row is the ID, the stored description and the joined licence descriptions. A
        // missing description becomes "".
        this.apps.Items.Add(new ListViewItem(new string[] { id, Convert.ToString(a.GetValue(id)), descs }));
      }
      a.Close();
      if (l != null) l.Close();
    }

    private void Activate_Click(object sender, EventArgs e) {
      if (this.apps.SelectedItems.Count == 0) return;
      string appId = this.apps.SelectedItems[0].Text;
      // A user named guest, in any letter case, is turned away without a request once M1 in mode 4
      // counts two or more stored licence entries for the application.
      if (this.userId.Text.ToLower() == "guest" && (int)new m1.M1(appId, 0, 4).V() >= 2) return;
      Program.DoActivation(appId, this.userId.Text, this.password.Text, Program.Multi.undef);
      // Reloaded so that licences stored by the activation appear in the list.
      this.LoadApps();
    }

    private void Save_Click(object sender, EventArgs e) {
      Program.Proxy.UseProxy = this.useProxy.Checked;
      Program.Proxy.Address = this.proxyAddress.Text;
      // NumericUpDown holds a decimal. Its range of 0 to 65535 lets the cast to int always fit.
      Program.Proxy.Port = (int)this.proxyPort.Value;
      Program.Proxy.User = this.proxyUser.Text;
      Program.Proxy.Password = this.proxyPassword.Text;
      Program.Proxy.Bypass = this.proxyBypass.Checked;
      Program.Proxy.Save();
    }
  }
}
