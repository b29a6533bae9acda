/*
 * Creates a Service client and attaches an Encryptor.Get login only when the customer ID is
 * non-empty.
 */
using System;
using System.Security;
using LicMan.WebReference;

namespace LicMan {
  internal static class ProductActivation {

    public static Service GetInstance(string customerID, string password) {
      Service svc = new Service();
      if (!String.IsNullOrEmpty(customerID)) {
        svc.LoginValue = Encryptor.Get(customerID, password);
      }
      return svc;
    }
  }
}
