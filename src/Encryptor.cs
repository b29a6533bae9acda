/*
 * Encrypts a user name and password with a freshly generated Rijndael key and IV, then bundles the
 * two ciphertexts, the key and the IV into a Login object. Get builds an Encryptor, whose
 * constructor creates the key and IV before encrypting both strings with them. It then copies the
 * four arrays into the Login and disposes the Encryptor, which clears the algorithm.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using LicMan.WebReference;

namespace LicMan {
  class Encryptor : IDisposable {

    private byte[] iv = null;
    public Byte[] IV {
      get { return this.iv; }
    }

    private byte[] k = null;
    public Byte[] K {
      get { return this.k; }
    }

    private byte[] p = null;
    public Byte[] P {
      get { return this.p; }
    }

    private byte[] c = null;
    public Byte[] C {
      get { return this.c; }
    }

    private RijndaelManaged rij = null;

    public Encryptor(string userName, string password) {
      rij = new RijndaelManaged();
      rij.GenerateIV();
      rij.GenerateKey();
      iv = rij.IV;
      k = rij.Key;
      this.c = Encrypt(userName);
      this.p = Encrypt(password);
    }

    public void Dispose() {
      {
        try {
          if (this.rij != null)
            this.rij.Clear();
        }
        catch { }
        rij = null;
      }
    }

    /// <summary>
    /// The StreamWriter must be disposed before ms.ToArray is read: closing it flushes and closes
    /// the CryptoStream, which writes the final padded block, so reading any earlier would return a
    /// truncated ciphertext.
    /// </summary>
    private Byte[] Encrypt(string thing) {
      using (ICryptoTransform trans = rij.CreateEncryptor(k, iv)) {
        using (MemoryStream ms = new MemoryStream()) {
          using (CryptoStream cs = new CryptoStream(ms, trans, CryptoStreamMode.Write)) {
            using (StreamWriter sw = new StreamWriter(cs)) {
              sw.Write(thing);
            }
          }
          return (ms.ToArray());
        }
      }
    }

    public static Login Get(string customerID, string password) {
      using (Encryptor encryptor = new Encryptor(customerID, password)) {
        Login login = new Login();
        login.C = encryptor.C;
        login.P = encryptor.P;
        login.I = encryptor.IV;
        login.K = encryptor.K;
        return (login);
      }
    }
  }
}
