/*
 * Runs LicMan.exe or registry reads and writes inside a new application domain for each call, with
 * the registry pointed at a test folder. Every static helper goes through In, which builds the
 * domain on the program's config, creates the requested Start subclass in it, and unloads it
 * afterwards, so Program's static state never carries over between runs. Main returns what was
 * noted, in order. WaitForPort and Stub start and stop the licence server process that tests talk
 * to.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using LicMan.WebReference;
using Microsoft.Win32;

namespace LicMan.Tests {
  // One start of LicMan.exe, in an application domain of its own on the registry folder given:
  // each message box is noted and closed, and the main window is handed to Window, then closed.
  public class Start : MarshalByRefObject {

    public static readonly string Config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LicMan.exe.config");
    /// <summary>
    /// The service address is the value of the first add element in the config, the same file each
    /// domain is given.
    /// </summary>
    public static readonly Uri Url = new Uri(XDocument.Load(Config).Descendants("add").First().Attribute("value").Value);

    private List<string> shown = new List<string>();

    public static string[] Run(string registry, params string[] args) {
      return Run<Start>(registry, args);
    }

    public static string[] Run<T>(string registry, params string[] args) where T : Start {
      return In<T, string[]>(registry, s => s.Main(args));
    }

    public static object Value(string registry, string key, string name) {
      return In<Start, object>(registry, s => s.Read(key, name));
    }

    public static string ProxyOfRun(string registry, params string[] args) {
      return In<Start, string>(registry, s => s.ProxyAfter(args));
    }

    public static void Set(string registry, string key, string name, string value) {
      In<Start, object>(registry, s => s.Write(key, name, value));
    }

    private static R In<T, R>(string registry, Func<Start, R> use) {
      // Set before each domain starts, so the program's Registry calls and Read and Write all land
      // under the folder given.
      Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
      AppDomainSetup setup = new AppDomainSetup();
      setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
      setup.ConfigurationFile = Config;
      AppDomain domain = AppDomain.CreateDomain("LicMan", null, setup);
      try {
        // Start is a MarshalByRefObject, so the instance lives in the new domain, and use runs the
        // program there.
        return use((Start)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName));
      } finally {
        // Unloaded even when use throws.
        AppDomain.Unload(domain);
      }
    }

    public object Read(string key, string name) {
      RegistryKey k = Registry.LocalMachine.OpenSubKey(key);
      // Returns null when the key is missing.
      return k == null ? null : k.GetValue(name);
    }

    public object Write(string key, string name, string value) {
      RegistryKey k = Registry.LocalMachine.CreateSubKey(key);
      k.SetValue(name, value);
      k.Close();
      return null;
    }

    public string[] Main(string[] args) {
      // Runs on an STA thread because the program shows Windows Forms.
      Thread program = new Thread(() => AppDomain.CurrentDomain.ExecuteAssemblyByName("LicMan", args));
      program.SetApartmentState(ApartmentState.STA);
      program.Start();
      HashSet<Form> seen = new HashSet<Form>();
      // Polls every 100 ms until the program's thread ends. The seen set makes sure each form is
      // handled only once, even though it stays in OpenForms until it closes.
      while (!program.Join(100)) {
        Form[] forms = new Form[0];
        try {
          // OpenForms can change while it is being enumerated, which throws. That poll is then
          // skipped, and the next one tries again.
          forms = Application.OpenForms.Cast<Form>().Where(f => f.Visible && seen.Add(f)).ToArray();
        } catch (InvalidOperationException) {
        }
        foreach (Form f in forms) {
          if (f.GetType().Name == "MessageBoxForm") {
            // The box's text is read from its non-public msgbox_text field.
            this.Note((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
            f.BeginInvoke(new MethodInvoker(f.Close));
          } else {
            // Each window gets its own thread so that Window may wait on message boxes, which only
            // this loop notes. The window closes when Window returns.
            new Thread(() => { this.Window(f); f.BeginInvoke(new MethodInvoker(f.Close)); }).Start();
          }
        }
      }
      lock (this.shown) return this.shown.ToArray();
    }

    // The proxy that the run left set on a new service: address, bypass, user/password.
    public string ProxyAfter(string[] args) {
      // Program's static state outlives Main within this domain, so SetProxy applies the proxy
      // that the run's arguments set.
      this.Main(args);
      Service svc = new Service();
      Program.SetProxy(svc);
      WebProxy wp = (WebProxy)svc.Proxy;
      NetworkCredential c = (NetworkCredential)wp.Credentials;
      return wp.Address + " " + wp.BypassProxyOnLocal + " " + c.UserName + "/" + c.Password;
    }

    protected void Note(string s) {
      lock (this.shown) this.shown.Add(s);
    }

    protected int Noted {
      get { lock (this.shown) return this.shown.Count; }
    }

    // Notes the window's title and each application listed: ID, description, licences.
    protected virtual void Window(Form f) {
      f.Invoke(new MethodInvoker(() => {
        this.Note(f.Text);
        foreach (ListViewItem i in Control<ListView>(f, "apps").Items) {
          this.Note(string.Join(" / ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text)));
        }
      }));
    }

    protected static T Control<T>(Form f, string name) {
      return (T)f.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
    }

    protected static void Click(Form f, string text) {
      // BeginInvoke queues the click on the form's thread and returns without waiting, so a click
      // that opens a modal box does not block the caller.
      f.BeginInvoke(new MethodInvoker(f.Controls.OfType<Button>().First(b => b.Text == text).PerformClick));
    }

    public static string NewRegistry() {
      string dir = Path.Combine(Path.GetTempPath(), "licman-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      return dir;
    }

    /// <summary>
    /// Tries to connect every 100 ms for up to 10 seconds and returns as soon as the port is open
    /// or closed, as asked. Otherwise it gives up without an error.
    /// </summary>
    public static void WaitForPort(bool open) {
      for (int i = 0; i < 100; i++) {
        try {
          new TcpClient(Url.Host, Url.Port).Close();
          if (open) return;
        } catch (SocketException) {
          if (!open) return;
        }
        Thread.Sleep(100);
      }
    }
  }

  // The licence-server stand-in of stubs/, started on the program's config; Calls are the lines it printed.
  public class Stub : IDisposable {

    private Process process;
    private List<string> calls = new List<string>();

    public Stub() {
      // The script sits in stubs/, four folders above the test's base directory. It is given the
      // program's config so it listens where the program calls.
      string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/licence_server.py");
      this.process = new Process();
      this.process.StartInfo = new ProcessStartInfo("python3", "\"" + script + "\" \"" + Start.Config + "\"");
      this.process.StartInfo.UseShellExecute = false;
      this.process.StartInfo.RedirectStandardOutput = true;
      // Each printed line becomes one call. A null Data marks the end of the output.
      this.process.OutputDataReceived += (o, e) => { if (e.Data != null) lock (this.calls) this.calls.Add(e.Data); };
      this.process.Start();
      this.process.BeginOutputReadLine();
      // Waits until the server accepts connections, so the first run can reach it.
      Start.WaitForPort(true);
    }

    public string[] Calls {
      get { lock (this.calls) return this.calls.ToArray(); }
    }

    public void Dispose() {
      this.process.Kill();
      this.process.WaitForExit();
      // Waits for the port to close, so a following Stub or Responder can take it.
      Start.WaitForPort(false);
    }
  }
}
