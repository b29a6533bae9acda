/*
 * Gives one of two answers for an application. In mode 4 it returns how many licence entries its
 * License registry value holds. In any other mode it returns a per-machine fingerprint: the
 * SHA-256 of the machine name, "|" and the application ID, as 64 uppercase hex digits. The
 * reserved argument is not kept.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace m1 {
  internal class M1 {

    private string appId;
    private int mode;

    public M1(string appId, int reserved, int mode) {
      this.appId = appId;
      this.mode = mode;
    }

    // mode 3: this workstation's fingerprint for the application; mode 4: the licence keys kept for it.
    public object V() {
      if (this.mode == 4) {
        RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GalviVel\License");
        string s = (k == null ? null : k.GetValue(this.appId) as string) ?? "";
        if (k != null) k.Close();
        // Counts the non-empty entries between "|+|" separators, so "k1|a|+|k2|b|+|" gives 2. A
        // missing key or value gives 0.
        return s.Split(new string[] { "|+|" }, StringSplitOptions.RemoveEmptyEntries).Length;
      }
      using (SHA256 sha = SHA256.Create()) {
        byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + this.appId));
        return BitConverter.ToString(h).Replace("-", "");
      }
    }
  }
}
