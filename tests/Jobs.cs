/*
 * xUnit tests that start LicMan.exe through Start against a fresh registry folder, which each test
 * gets because xUnit makes a new instance per test. They check the message boxes and window text
 * noted, the registry values left behind, and the requests that Stub printed or Responder
 * answered. UseWindow and ShowProxy drive the main window through its private fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LicMan.Tests {
  public class Jobs {

    private const string Title = "Product Activation Manager";
    private const string Refusal = "Wrong user or password.";
    private const string Applications = @"SOFTWARE\GalviVel\Applications";
    private const string License = @"SOFTWARE\GalviVel\License";
    private const string Proxy = @"SOFTWARE\GalviVel\Proxy";
    private string registry = Start.NewRegistry();

    [Fact]
    public void StartRefusesWhereTheRegistryCannotBeWritten() {
      Directory.CreateDirectory(Path.Combine(this.registry, "LocalMachine", "software"));
      // A plain file where the key's folder would go keeps the key from being created.
      File.WriteAllText(Path.Combine(this.registry, "LocalMachine", "software", "galvivel"), "");
      Assert.Equal(new[] { "You have not enough rights to use the License Manager application" }, Start.Run(this.registry));
    }

    [Fact]
    public void NoArgumentsOpenTheMainWindow() {
      Assert.Equal(new[] { Title }, Start.Run(this.registry));
    }

    [Fact]
    public void InstallRegistersTheApplicationAskingTheServiceUnlessTold() {
      Stub stub;
      using (stub = new Stub()) {
        // With server access left at its default, the description is asked of the service. The
        // quoted APPDESC is stored without its quotes.
        Start.Run(this.registry, "/INSTALL", "APPID=x", "APPDESC=\"y\"");
        Start.Run(this.registry, "/INSTALL", "APPID=z", "APPDESC=w", "SERVERACCESS=0");
      }
      // Only the first install made a request, because SERVERACCESS=0 keeps the second one
      // offline.
      Assert.Equal(new[] { "GetAppDescription appId=x login=yes" }, stub.Calls);
      Assert.Equal("y", Start.Value(this.registry, Applications, "x"));
      Assert.Equal("w", Start.Value(this.registry, Applications, "z"));
      using (new Responder("h:a")) {
        Start.Run(this.registry, "/INSTALL", "APPID=x", "APPDESC=y");
      }
      // When Responder answers "Described", the service's description replaces APPDESC.
      Assert.Equal("Described", Start.Value(this.registry, Applications, "x"));
    }

    [Fact]
    public void ActivateSendsLoginAndFingerprintAndShowsTheRefusal() {
      Stub stub;
      string[] shown, silent;
      using (stub = new Stub()) {
        shown = Start.Run(this.registry, "/ACTIVATE", "USERID=u", "USERPW=p", "APPID=x");
        silent = Start.Run(this.registry, "/ACTIVATE", "USERID=u", "USERPW=p", "APPID=x", "/SILENT");
        Start.Run(this.registry, "/ACTIVATE", "USERID=u", "USERPW=p", "APPID=other", "/SILENT");
      }
      // Stub refuses the login. The first run shows the refusal, /SILENT suppresses it, and
      // nothing is stored for x.
      Assert.Equal(new[] { Refusal }, shown);
      Assert.Empty(silent);
      Assert.Null(Start.Value(this.registry, License, "x"));
      // This run comes after the server has stopped and gives no USERPW. It shows a single message
      // ending in " | ".
      Assert.EndsWith(" | ", Start.Run(this.registry, "/ACTIVATE", "USERID=u", "APPID=x").Single());
      string[] calls = stub.Calls;
      // The fourth run made no request. The host ID is 64 hex digits and is the same for both runs
      // on x, while the third field differs for another application, since the fingerprint hashes
      // the application ID.
      Assert.Equal(3, calls.Length);
      Assert.Matches("^GetLicensesOf appId=x hostId=[0-9A-F]{64} login=yes$", calls[0]);
      Assert.Equal(calls[0], calls[1]);
      Assert.NotEqual(calls[0].Split(' ')[2], calls[2].Split(' ')[2]);
    }

    [Fact]
    public void GuestActivationIsSkippedOnceTwoKeysAreKept() {
      Stub stub;
      using (stub = new Stub()) {
        Start.Set(this.registry, License, "x", "k1|first|+|");
        Start.Run(this.registry, "/ACTIVATE", "USERID=guest", "APPID=x", "/SILENT");
        Start.Set(this.registry, License, "x", "k1|first|+|k2|second|+|");
        Start.Run(this.registry, "/ACTIVATE", "USERID=Guest", "APPID=x", "/SILENT");
      }
      // With one stored key the guest still reaches the service. With two, "Guest" is skipped, so
      // only one request arrives.
      Assert.Single(stub.Calls);
    }

    [Fact]
    public void UseProxySetsTheProxyOnTheServiceForTheRunOnly() {
      Assert.Equal("http://proxy.test:3128/ True pu/pp", Start.ProxyOfRun(this.registry, "/USEPROXY", "PROXYADDRESS=proxy.test",
        "PROXYPORT=3128", "PROXYUSER=pu", "PROXYPW=pp", "PROXYBYPASS=yes"));
      // The proxy given on the command line is used but not written to the Proxy key.
      Assert.Null(Start.Value(this.registry, Proxy, "proxy-use"));
    }

    /// <summary>
    /// Each row gives the MULTI argument, the licences offered as host:licence pairs, and the
    /// licence IDs Responder must see activated, where "" means none. The hosts "h" and "g" can
    /// never equal the 64-digit fingerprint.
    /// </summary>
    [Theory]
    [InlineData("", "h:a", "a")]
    [InlineData("", "h:a,:b", "")]
    [InlineData("MULTI=OLD", "h:a,:b", "a")]
    [InlineData("MULTI=OLD", "h:a,g:b,:c", "")]
    [InlineData("MULTI=AUTO", "h:a,:b", "a")]
    [InlineData("MULTI=AUTO", ":a,:b", "a")]
    [InlineData("MULTI=NEW", "h:a,:b", "b")]
    public void MultiChoosesTheLicenceToActivate(string multi, string licences, string chosen) {
      string[] shown;
      Responder responder;
      using (responder = new Responder(licences)) {
        shown = Start.Run(this.registry, "/ACTIVATE", "USERID=u", "APPID=x", multi);
      }
      Assert.Equal(chosen, string.Concat(responder.Activated));
      // Responder refuses every activation with NoLicense, which the program shows as "Activation
      // unavailable.". When nothing is activated, no message appears.
      Assert.Equal(chosen == "" ? new string[0] : new[] { "Activation unavailable." }, shown);
    }

    /// <summary>
    /// Selects the first application and clicks Activate, first as guest and then as u. It then
    /// fills in the proxy fields and saves them.
    /// </summary>
    public class UseWindow : Start {
      protected override void Window(Form f) {
        base.Window(f);
        f.Invoke(new MethodInvoker(() => {
          Control<ListView>(f, "apps").Items[0].Selected = true;
          Control<TextBox>(f, "userId").Text = "guest";
        }));
        // With two keys kept for x, this guest click ends without a request.
        Click(f, "Activate");
        f.Invoke(new MethodInvoker(() => Control<TextBox>(f, "userId").Text = "u"));
        int noted = this.Noted;
        Click(f, "Activate");
        // Waits up to 100 polls of 100 ms until the refusal to u has been noted, so the proxy
        // fields are edited only afterwards.
        for (int i = 0; i < 100 && this.Noted == noted; i++) Thread.Sleep(100);
        f.Invoke(new MethodInvoker(() => {
          Control<CheckBox>(f, "useProxy").Checked = true;
          Control<TextBox>(f, "proxyAddress").Text = "proxy.test";
          Control<NumericUpDown>(f, "proxyPort").Value = 3128;
          Control<TextBox>(f, "proxyUser").Text = "pu";
          Control<TextBox>(f, "proxyPassword").Text = "pp";
          Control<CheckBox>(f, "proxyBypass").Checked = false;
        }));
        Click(f, "Save");
      }
    }

    /// <summary>
    /// Notes the six proxy fields as they are filled when the window opens, which shows what Save
    /// kept from the run before.
    /// </summary>
    public class ShowProxy : Start {
      protected override void Window(Form f) {
        f.Invoke(new MethodInvoker(() => this.Note(string.Join(" ", Control<CheckBox>(f, "useProxy").Checked,
          Control<TextBox>(f, "proxyAddress").Text, Control<NumericUpDown>(f, "proxyPort").Value, Control<TextBox>(f, "proxyUser").Text,
          Control<TextBox>(f, "proxyPassword").Text, Control<CheckBox>(f, "proxyBypass").Checked))));
      }
    }

    [Fact]
    public void MainWindowListsActivatesAndKeepsTheProxy() {
      Start.Run(this.registry, "/INSTALL", "APPID=x", "APPDESC=y", "SERVERACCESS=0");
      Start.Run(this.registry, "/INSTALL", "APPID=z", "APPDESC=w", "SERVERACCESS=0");
      Start.Set(this.registry, License, "x", "k1|Pro|+|k2|Std|+|");
      Stub stub;
      string[] shown;
      using (stub = new Stub()) {
        shown = Start.Run<UseWindow>(this.registry);
      }
      // Expected in order: the title, one row per application (x with both licence descriptions, z
      // with none), then the refusal to u.
      Assert.Equal(new[] { Title, "x / y / Pro, Std", "z / w / ", Refusal }, shown);
      // The guest click sent nothing, so only u's activation reached Stub.
      Assert.Single(stub.Calls);
      Assert.Equal("proxy.test", Start.Value(this.registry, Proxy, "proxy-address"));
      Assert.Equal(new[] { "True proxy.test 3128 pu pp False" }, Start.Run<ShowProxy>(this.registry));
    }
  }
}
