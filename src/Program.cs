/*
 * Entry point of the activation manager. It first proves it can create and delete a subkey under
 * HKEY_LOCAL_MACHINE and stops with a message if it cannot. With no arguments it opens the LicMan
 * window. With arguments it parses switches, optionally copies proxy settings into the shared
 * Proxy, then either registers an application through Install or requests and stores a license
 * through DoActivation. Both paths build their Service through ProductActivation.GetInstance and
 * pass it to SetProxy.
 */
using System;
using System.Windows.Forms;
using LicMan.WebReference;
using Microsoft.Win32;

namespace LicMan {
  internal static class Program {

    /// <summary>
    /// Shared proxy settings, created once before first use; the Proxy constructor reads the system
    /// proxy and the stored registry values, and SetProxy reads them for every Service.
    /// </summary>
    private static Proxy proxy = new Proxy();

    public static Proxy Proxy {
      get { return Program.proxy; }
    }

    /// <summary>
    /// Selects how DoActivation picks a license when several are returned; undef means no MULTI=
    /// argument was given.
    /// </summary>
    internal enum Multi { undef, auto, nou, old };

    [STAThread]
    static void Main(string[] argv) {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      bool HKLMAcc = false;
      {
        // Write access is tested by creating a throwaway Test subkey and deleting it again; any
        // exception, including one from a null key returned by OpenSubKey, leaves HKLMAcc false.
        try {
          RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GalviVel\Test");
          k.Close();
          k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GalviVel", true);
          k.DeleteSubKey(@"Test");
          k.Close();
          HKLMAcc = true;
        } catch {
          //not enougth rights
        }
      }
      if (!HKLMAcc) {
        MessageBox.Show("You have not enough rights to use the License Manager application", "Product Activation Manager");
      } else {
        if (argv != null && argv.Length > 0) {
          bool activate, install;
          string appID;
          string appDesc;
          string userID;
          string password;
          bool useProxy;
          bool proxyBypass;
          string proxyAddress;
          string serverAccess;
          int proxyPort;
          string proxyUser;
          string proxyPassword;
          Multi multi;

          activate = false;
          install = false;
          appID = "";
          appDesc = "";
          userID = "";
          password = "";
          useProxy = false;
          proxyBypass = false;
          proxyAddress = "";
          serverAccess = "1";
          proxyPort = 0;
          proxyUser = "";
          proxyPassword = "";
          multi = Multi.undef;
          // Arguments are matched case-insensitively and in any order, and a later KEY=value
          // overrides an earlier one. Each prefix test requires the argument to be longer than the
          // prefix, so an empty value such as APPID= is ignored. Surrounding double quotes are
          // trimmed: APPID="X1" yields X1.
          foreach (string s in argv) {
            if (s.ToUpper() == "/SILENT") Silent = true;
            if (s.ToUpper() == "/INSTALL") install = true;
            if (s.ToUpper() == "/ACTIVATE") activate = true;
            if (s.ToUpper() == "/USEPROXY") useProxy = true;
            if (s.Length > 13) {
              if (s.Substring(0, 13).ToUpper() == "SERVERACCESS=") {
                serverAccess = s.Substring(13);
                serverAccess = serverAccess.Trim('"');
              }
            }
            if (s.Length > 6) {
              if (s.Substring(0, 6).ToUpper() == "APPID=") {
                appID = s.Substring(6);
                appID = appID.Trim('"');
              }
            }
            if (s.Length > 8) {
              if (s.Substring(0, 8).ToUpper() == "APPDESC=") {
                appDesc = s.Substring(8);
                appDesc = appDesc.Trim('"');
              }
            }
            if (s.Length > 7) {
              if (s.Substring(0, 7).ToUpper() == "USERID=") {
                userID = s.Substring(7);
                userID = userID.Trim('"');
              }
            }
            if (s.Length > 7) {
              if (s.Substring(0, 7).ToUpper() == "USERPW=") {
                password = s.Substring(7);
                password = password.Trim('"');
              }
            }
            if (s.Length > 12) {
              if (s.Substring(0, 12).ToUpper() == "PROXYBYPASS=") {
                // Only the value yes, in any case and optionally quoted, turns bypass on.
                string sn = s.Substring(12).ToLower();
                sn = sn.Trim('"');
                if (sn == "yes") {
                  proxyBypass = true;
                }
              }
            }
            if (s.Length > 13) {
              if (s.Substring(0, 13).ToUpper() == "PROXYADDRESS=") {
                proxyAddress = s.Substring(13);
                proxyAddress = proxyAddress.Trim('"');
              }
            }
            if (s.Length > 10) {
              if (s.Substring(0, 10).ToUpper() == "PROXYPORT=") {
                string sn = s.Substring(10);
                // A non-numeric port makes TryParse set proxyPort to 0.
                Int32.TryParse(sn, out proxyPort);
              }
            }
            if (s.Length > 10) {
              if (s.Substring(0, 10).ToUpper() == "PROXYUSER=") {
                proxyUser = s.Substring(10);
                proxyUser = proxyUser.Trim('"');
              }
            }
            if (s.Length > 8) {
              if (s.Substring(0, 8).ToUpper() == "PROXYPW=") {
                proxyPassword = s.Substring(8);
                proxyPassword = proxyPassword.Trim('"');
              }
            }
            if (s.Length > 6) {
              if (s.Substring(0, 6).ToUpper() == "MULTI=") {
                string sn = s.Substring(6).ToUpper();
                if (sn == "AUTO") multi = Multi.auto;
                if (sn == "NEW") multi = Multi.nou;
                if (sn == "OLD") multi = Multi.old;
                userID = userID.Trim('"');
              }
            }
          }
          // Without /USEPROXY the shared Proxy keeps what its constructor found; with it, every
          // proxy field is overwritten, empty ones included.
          if (useProxy) {
            Program.Proxy.UseProxy = useProxy;
            Program.Proxy.Address = proxyAddress;
            Program.Proxy.Bypass = proxyBypass;
            Program.Proxy.Port = proxyPort;
            Program.Proxy.User = proxyUser;
            Program.Proxy.Password = proxyPassword;
          }
          // Giving both /INSTALL and /ACTIVATE, or neither, does nothing.
          if (install && !activate) {
            Install(appID, appDesc, serverAccess);
          }
          if (!install && activate) {
            bool ex = true;
            // For the user guest in any case, activation is skipped when guestCheck.V() yields 2
            // or more; other users always go on to DoActivation.
            if (userID.ToLower() == "guest") {
              m1.M1 guestCheck = new m1.M1(appID, 0, 4);
              int num = (int)guestCheck.V();
              if (num >= 2) ex = false;
            }
            if (ex) {
              DoActivation(appID, userID, password, multi);
            }
          }
        } else {
          Application.Run(new LicMan());
        }
      }
    }

    /// <summary>
    /// Registers appID under the Applications key with a description. Unless access is "0", the
    /// server's description, fetched with the Guest login, replaces appDesc when it is non-empty.
    /// Any server failure is ignored, so the command-line description is kept. Nothing is written
    /// for an empty appID.
    /// </summary>
    private static void Install(string appID, string appDesc, string access) {
      if (access != "0") {
        try {
          Service srv = ProductActivation.GetInstance("Guest", "");
          SetProxy(srv);
          string desc = srv.GetAppDescription(appID);
          if (!string.IsNullOrEmpty(desc)) {
            appDesc = desc;
          }
        } catch {
          //??unable get information form server  
        }
      }
      if (appID.Length > 0) {
        try {
          RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GalviVel\Applications");
          k.SetValue(appID, appDesc);
        } catch {
          if (!Silent) {
            MessageBox.Show("Failed to register application", "Product Activation Manager");
          }
        }
      }
    }

    /// <summary>
    /// Requests the licenses of appId for the string fp, picks one according to multi, activates it
    /// and merges the returned license key into the License registry key. Any exception, network
    /// failures included, is caught at the end and reported unless Silent.
    /// </summary>
    public static void DoActivation(string appId, string userId, string userPassword, Multi multi) {
      try {
        m1.M1 workstation = new m1.M1(appId, 0, 3);
        string fp = (string)workstation.V();
        Service svc = ProductActivation.GetInstance(userId, userPassword);
        SetProxy(svc);
        LicenseResult result = svc.GetLicensesOf(appId, fp);
        if (result.ErrorCode == ActivationError.Success) {
          License found = null;
          // With no MULTI= argument, a license is chosen only when exactly one is returned.
          if (multi == Multi.undef) {
            if (result.Licenses.Length == 1) {
              found = result.Licenses[0];
            }
          } else {
            // old and auto first look for a license whose HostID is set; if two or more have one,
            // the method returns without activating or reporting anything. Example: auto with
            // HostIDs "" and "A" picks "A".
            if (multi == Multi.old || multi == Multi.auto) {
              foreach (License l in result.Licenses) {
                if (l.HostID.Length > 0) {
                  if (found != null) {
                    return;
                  } else {
                    found = l;
                  }
                }
              }
            }
            // auto falls back, and nou goes straight, to the first license with an empty HostID.
            if (found == null && (multi == Multi.auto || multi == Multi.nou)) {
              foreach (License l in result.Licenses) {
                if (l.HostID.Length == 0) {
                  found = l;
                  break;
                }
              }
            }
          }
          if (found != null) {
            RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GalviVel\License");
            if (k != null) {
              ActivationResult afr = svc.ActivateLicense(found.LicenseID, fp);
              if (afr.ErrorCode == ActivationError.Success) {
                if (!string.IsNullOrEmpty(afr.LicenseKey)) {
                  bool exists = false;
                  // The value holds entries of the form key|description|+|. A missing value reads
                  // as the empty default, so the loop is skipped and only the new entry is
                  // written. A non-string value leaves the registry untouched.
                  object val = k.GetValue(appId, "");
                  if (val != null && val.GetType() == typeof(string)) {
                    string s = val as string;
                    string newS = "";
                    // Each pass cuts one entry at the next |+| and splits it at its first |; an
                    // entry with no | after its first character is dropped. Example: "K1|Old|+|"
                    // with new key K2 and description New becomes "K1|Old|+|K2|New|+|"; with new
                    // key K1 it becomes "K1|New|+|".
                    while (s.Length > 0) {
                      int ind = s.IndexOf("|+|");
                      string ss = "";
                      if (ind > 0) {
                        ss = s.Substring(0, ind);
                        s = s.Substring(ind + 3);
                      } else {
                        ss = s;
                        s = "";
                      }
                      ind = ss.IndexOf('|');
                      if (ind > 0) {
                        string key = ss.Substring(0, ind);
                        string desc = ss.Substring(ind + 1);
                        if (key == afr.LicenseKey) {
                          desc = afr.Description;
                          exists = true;
                        }
                        newS = newS + key + "|" + desc + @"|+|";
                      }
                    }
                    if (!exists) {
                      newS = newS + afr.LicenseKey + "|" + afr.Description + @"|+|";
                    }
                    k.SetValue(appId, newS);
                    k.Close();
                  }
                }
              } else {
                // Only these five error codes produce a message; any other failure code ends
                // silently.
                if (!Silent) {
                  if (afr.ErrorCode == ActivationError.UnknownCustomer) {
                    MessageBox.Show("Wrong user or password.", "Product Activation Manager");
                  }
                  if (afr.ErrorCode == ActivationError.UnknownApplication) {
                    MessageBox.Show("Wrong application ID.", "Product Activation Manager");
                  }
                  if (afr.ErrorCode == ActivationError.Unknown) {
                    MessageBox.Show("Activation unknown error", "Product Activation Manager");
                  }
                  if (afr.ErrorCode == ActivationError.NoLicense) {
                    MessageBox.Show("Activation unavailable.", "Product Activation Manager");
                  }
                  if (afr.ErrorCode == ActivationError.Expired) {
                    MessageBox.Show("Activation expired.", "Product Activation Manager");
                  }
                }
              }
            }
          }
        } else {
          if (!Silent) {
            if (result.ErrorCode == ActivationError.UnknownCustomer) {
              MessageBox.Show("Wrong user or password.", "Product Activation Manager");
            }
            if (result.ErrorCode == ActivationError.UnknownApplication) {
              MessageBox.Show("Wrong application ID.", "Product Activation Manager");
            }
            if (result.ErrorCode == ActivationError.Unknown) {
              MessageBox.Show("Activation unknown error", "Product Activation Manager");
            }
            if (result.ErrorCode == ActivationError.NoLicense) {
              MessageBox.Show("Activation unavailable.", "Product Activation Manager");
            }
            if (result.ErrorCode == ActivationError.Expired) {
              MessageBox.Show("Activation expired.", "Product Activation Manager");
            }
          }
        }
      } catch (Exception ex) {
        // The message lists the whole inner-exception chain, each message followed by " | ".
        if (!Silent) {
          string exs = "";
          do {
            exs = exs + ex.Message + " | ";
            ex = ex.InnerException;
          } while (ex != null);
          MessageBox.Show(exs, "Product Activation Manager");
        }
      }
    }

    /// <summary>
    /// Applies the shared settings to svc only when UseProxy is on; otherwise svc keeps its default
    /// proxy. A non-empty User switches to explicit credentials with the decoded Password; an empty
    /// one uses the default credentials.
    /// </summary>
    public static void SetProxy(Service svc) {
      if (Program.Proxy.UseProxy) {
        System.Net.WebProxy wp = new System.Net.WebProxy(Program.Proxy.Address, Program.Proxy.Port);
        wp.BypassProxyOnLocal = Program.Proxy.Bypass;
        if (!string.IsNullOrEmpty(Program.Proxy.User)) {
          wp.UseDefaultCredentials = false;
          wp.Credentials = new System.Net.NetworkCredential(Program.Proxy.User, Program.Proxy.Password);
        } else {
          wp.UseDefaultCredentials = true;
        }
        svc.Proxy = wp;
      }
    }

    /// <summary>
    /// Set only by /SILENT; when it is true, Install and DoActivation show no message boxes.
    /// </summary>
    static bool Silent = false;
  }
}
