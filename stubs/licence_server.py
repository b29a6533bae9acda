# Stand-in for the licence web service, which can't be had here: it always refuses.
# It listens at the LicenceServiceUrl of the program's config file (first argument,
# default src/app.config), prints one line for each SOAP call it answers, decrypts
# nothing and makes no key.
import os
import sys
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlparse

SOAP = "{http://schemas.xmlsoap.org/soap/envelope/}"
NS = "http://tempuri.org/"
ANSWERS = {
  "GetAppDescription": "",
  "GetLicensesOf": "<ErrorCode>UnknownCustomer</ErrorCode>",
  "ActivateLicense": "<ErrorCode>NoLicense</ErrorCode>",
}


class Handler(BaseHTTPRequestHandler):
  def do_POST(self):
    envelope = ET.fromstring(self.rfile.read(int(self.headers["Content-Length"])))
    call = envelope.find(SOAP + "Body")[0]
    method = call.tag.split("}")[1]
    args = " ".join("%s=%s" % (a.tag.split("}")[1], a.text or "") for a in call)
    login = envelope.find(SOAP + "Header/{%s}Login" % NS)
    print("%s %s login=%s" % (method, args, "yes" if login is not None else "no"), flush=True)
    if method not in ANSWERS or urlparse(self.path).path != PATH:
      self.send_error(404)
      return
    body = ('<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="%s"><soap:Body>'
            '<%sResponse xmlns="%s"><%sResult>%s</%sResult></%sResponse></soap:Body></soap:Envelope>'
            % (SOAP[1:-1], method, NS, method, ANSWERS[method], method, method)).encode()
    self.send_response(200)
    self.send_header("Content-Type", "text/xml; charset=utf-8")
    self.send_header("Content-Length", str(len(body)))
    self.end_headers()
    self.wfile.write(body)

  def log_message(self, *args):
    pass


config = sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(__file__), "..", "src", "app.config")
url = urlparse(ET.parse(config).find("appSettings/add[@key='LicenceServiceUrl']").get("value"))
PATH = url.path
HTTPServer((url.hostname, url.port), Handler).serve_forever()
