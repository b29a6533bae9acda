/*
 * Serves SOAP replies at the host and port of Start.Url through an HttpListener, so tests can hand
 * the program a known licence list. A background thread answers requests one at a time until
 * Dispose closes the listener. Closing makes GetContext throw, which ends the thread. The licence
 * IDs sent to ActivateLicense are collected under a lock and read through Activated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace LicMan.Tests {
  // A test's own answers at the licence service's address: it gives a description, lists the
  // licences it is given ("hostId:licenceId,...") and refuses every activation, noting its licence.
  public class Responder : IDisposable {

    private HttpListener listener = new HttpListener();
    private List<string> activated = new List<string>();

    public Responder(string licences) {
      string list = "";
      // Each comma-separated entry needs a colon. "h:a,:b" yields licence a on host "h" and
      // licence b with an empty host.
      foreach (string l in licences.Split(',')) {
        string[] p = l.Split(':');
        list += "<License><HostID>" + p[0] + "</HostID><LicenseID>" + p[1] + "</LicenseID></License>";
      }
      this.listener.Prefixes.Add(Start.Url.GetLeftPart(UriPartial.Authority) + "/");
      this.listener.Start();
      new Thread(() => {
        try {
          while (true) this.Answer(this.listener.GetContext(), list);
        } catch (Exception) {
        }
      }).Start();
    }

    private void Answer(HttpListenerContext c, string list) {
      string request = new StreamReader(c.Request.InputStream).ReadToEnd();
      // The operation name is the first element name after the SOAP Body tag, such as
      // GetLicensesOf.
      string method = Regex.Match(request, @"Body>\s*<(\w+)").Groups[1].Value;
      // Any other operation, such as GetAppDescription, gets this text as its result.
      string result = "Described";
      if (method == "GetLicensesOf") result = "<ErrorCode>Success</ErrorCode><Licenses>" + list + "</Licenses>";
      if (method == "ActivateLicense") {
        // Locked because the test thread may read Activated while this listener thread adds to the
        // list.
        lock (this.activated) this.activated.Add(Regex.Match(request, "<licenseId>(.*)</licenseId>").Groups[1].Value);
        result = "<ErrorCode>NoLicense</ErrorCode>";
      }
      // Wraps the result in MethodResponse and MethodResult elements in the tempuri.org namespace,
      // the namespace the Service attributes name.
      byte[] body = System.Text.Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><"
        + method + "Response xmlns=\"http://tempuri.org/\"><" + method + "Result>" + result + "</" + method + "Result></" + method + "Response></soap:Body></soap:Envelope>");
      c.Response.ContentType = "text/xml; charset=utf-8";
      c.Response.OutputStream.Write(body, 0, body.Length);
      c.Response.Close();
    }

    public string[] Activated {
      get { lock (this.activated) return this.activated.ToArray(); }
    }

    public void Dispose() {
      this.listener.Close();
    }
  }
}
