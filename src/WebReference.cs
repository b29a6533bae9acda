/*
 * SOAP client for the licence service at the address in the LicenceServiceUrl app setting. Each of
 * the three operations sends LoginValue as a SOAP header and returns the first element of Invoke's
 * result, cast to the declared type. Both result types carry an ActivationError code.
 */
using System.Configuration;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace LicMan.WebReference {

  [WebServiceBinding(Name = "ServiceSoap", Namespace = "http://tempuri.org/")]
  public class Service : SoapHttpClientProtocol {

    /// <summary>
    /// Because of the SoapHeader attributes, whatever this field holds when a call is made goes out
    /// as the header of that call.
    /// </summary>
    public Login LoginValue;

    public Service() {
      this.Url = ConfigurationManager.AppSettings["LicenceServiceUrl"];
    }

    [SoapHeader("LoginValue")]
    [SoapDocumentMethod("http://tempuri.org/GetAppDescription")]
    public string GetAppDescription(string appId) {
      return (string)this.Invoke("GetAppDescription", new object[] { appId })[0];
    }

    [SoapHeader("LoginValue")]
    [SoapDocumentMethod("http://tempuri.org/GetLicensesOf")]
    public LicenseResult GetLicensesOf(string appId, string hostId) {
      return (LicenseResult)this.Invoke("GetLicensesOf", new object[] { appId, hostId })[0];
    }

    [SoapHeader("LoginValue")]
    [SoapDocumentMethod("http://tempuri.org/ActivateLicense")]
    public ActivationResult ActivateLicense(string licenseId, string hostId) {
      return (ActivationResult)this.Invoke("ActivateLicense", new object[] { licenseId, hostId })[0];
    }
  }

  public class Login : SoapHeader {
    public byte[] C;
    public byte[] P;
    public byte[] I;
    public byte[] K;
  }

  /// <summary>
  /// The order fixes the numeric values, with Success as 0. The names must match the ErrorCode text
  /// in responses, such as Success or NoLicense.
  /// </summary>
  public enum ActivationError { Success, UnknownCustomer, UnknownApplication, Unknown, NoLicense, Expired }

  public class License {
    public string HostID;
    public string LicenseID;
  }

  public class LicenseResult {
    public ActivationError ErrorCode;
    public License[] Licenses;
  }

  public class ActivationResult {
    public ActivationError ErrorCode;
    public string LicenseKey;
    public string Description;
  }
}
