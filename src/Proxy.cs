/*
 * Holds the proxy settings used for service calls. The constructor takes host and port from the
 * system proxy for a fixed probe address, then Load overlays any values stored under the Proxy
 * registry key, and Save writes them back. The password is held in memory only in the
 * 128-character form made by Crypt and is decoded by the Password getter.
 */
using System;
using System.Windows.Forms;
using System.Net;
using Microsoft.Win32;

namespace LicMan {
  public class Proxy {

    private bool useProxy = false;
    private bool bypass = true;
    private string address = "";
    private int port = 0;
    private string user = "";
    private string password = "";

    public Proxy() {
      IWebProxy wp = WebRequest.GetSystemWebProxy();
      if (wp != null) {
        Uri u = new Uri("http://www.vendor.example");
        Uri ur = null;
        // GetProxy returns the probe address itself when no proxy applies, so a different URI
        // means a system proxy is set.
        if ((ur = wp.GetProxy(u)) != u) {
          this.address = ur.Host;
          this.port = ur.Port;
          this.useProxy = true;
        }
      }
      this.Load();
    }

    public void Save() {
      try {
        RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GalviVel\Proxy");
        k.SetValue("proxy-use", useProxy ? 1 : 0);
        k.SetValue("proxy-bypass", bypass ? 1 : 0);
        k.SetValue("proxy-address", address);
        k.SetValue("proxy-port", port);
        k.SetValue("proxy-user", user);
        // Password goes through the getter, so the decoded text is stored; Load encodes it again
        // through the setter.
        k.SetValue("proxy-password", Password);
        k.Close();
      } catch (Exception ex) {
        MessageBox.Show(ex.Message, "Product Activation Manager");
      }
    }

    public void Load() {
      try {
        RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GalviVel\Proxy");
        if (k != null) {
          // Each value overrides its field only when present. The casts expect DWORD values for
          // the flags and the port; a value of another type throws, fields read so far keep their
          // new values, and the message box reports the error.
          object o = k.GetValue("proxy-use");
          if (o != null) {
            this.useProxy = (int)o != 0;
          }
          o = k.GetValue("proxy-bypass");
          if (o != null) {
            this.bypass = (int)o != 0;
          }
          o = k.GetValue("proxy-address");
          if (o != null) {
            this.address = (string)o;
          }
          o = k.GetValue("proxy-port");
          if (o != null) {
            this.port = (int)o;
          }
          o = k.GetValue("proxy-user");
          if (o != null) {
            this.user = (string)o;
          }
          o = k.GetValue("proxy-password");
          if (o != null) {
            this.Password = (string)o;
          }
          k.Close();
        }
      } catch (Exception ex) {
        MessageBox.Show(ex.Message, "Product Activation Manager");
      }
    }

    public bool UseProxy {
      get { return this.useProxy; }
      set { this.useProxy = value; }
    }

    public bool Bypass {
      get { return this.bypass; }
      set { this.bypass = value; }
    }

    public String Address {
      get { return this.address; }
      set { this.address = value;  }
    }

    public Int32 Port {
      get { return port; }
      set { port = value; }
    }

    public String User {
      get { return this.user; }
      set { this.user = value; }
    }

    public String Password {
      get { return Decrypt(this.password); }
      set { this.password = Crypt(value); }
    }

    /// <summary>
    /// Fills 128 random chars below 256, then XORs char j of s with random char j and stores the
    /// result at 127 - n + j, where n is s.Length, and puts n + 33 in the last char. Example: "ab"
    /// gives c[125] = c[0] ^ 'a', c[126] = c[1] ^ 'b', c[127] = 35. Only chars below 256 come back
    /// unchanged.
    /// </summary>
    internal String Crypt(string s) {
      char[] c = new char[128];
      Random r = new Random();
      int i = 0;

      while (i < 128) {
        c[i] = (char)(r.Next() % 256);
        i++;
      }
      i = 127 - s.Length;
      while (i < 127) {
        c[i] = (char)(((c[i - 127 + s.Length] ^ s[i - 127 + s.Length]) % 256));
        i++;
      }
      c[127] = (char)(s.Length + 33);
      return new String(c);
    }

    /// <summary>
    /// Reads n from the last char and XORs chars 127 - n to 126 with chars 0 to n - 1. Any input
    /// not exactly 128 long, such as the initial empty field, is replaced by Crypt(""), so it
    /// decodes to an empty string.
    /// </summary>
    private String Decrypt(String s) {
      char[] cs;
      int n;
      String ss;
      int i;
      if (s.Length != 128) {
        s = Crypt("");
      }
      cs = s.ToCharArray();
      n = cs[127] - 33;
      ss = "";
      for (i = 127 - n; i < 127; i++) {
        ss = ss + (char)((cs[i] ^ cs[i - 127 + n]) % 256);
      }
      return ss;
    }
  }
}
