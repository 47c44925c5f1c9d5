using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Lorlara.PowerAssist.CommonLib.Security
{
  public static class UpsRsa 
  {
    // Our key size is 2048. Unless we figure out how to symetricly encrypt our message with some key and then make the clients send us the symetric key, encrypted with our public key,
    // we are bound to the key size 
    // 2048. The maximum byte array this supports is 245 bytes. So only up to 245 character password
    private static string str1 = "RSA_PRIVATE_KEY_1_BASE64_PLACEHOLDER";
    private static string str2 = "RSA_PRIVATE_KEY_2_BASE64_PLACEHOLDER";

    /// <summary>
    /// Each key is parsed once and then reused by later calls. There is no locking, so two threads
    /// making the first call together may each build an instance.
    /// </summary>
    private static RSA _cachedRsa1 = null;

    /// <summary>
    /// Decodes str1 from Base64 to ASCII XML in the RSAKeyValue format, then imports every element
    /// it finds. A root element with any other name throws.
    /// </summary>
    private static RSA Load1()
    {
      if (_cachedRsa1 != null)
      {
        return _cachedRsa1;
      }

      RSA rsa = RSA.Create();
      RSAParameters parameters = new RSAParameters();
      XmlDocument doc = new XmlDocument();
      doc.LoadXml(Encoding.ASCII.GetString(Convert.FromBase64String(str1)));


      if (doc.DocumentElement != null && doc.DocumentElement.Name.Equals("RSAKeyValue"))
      {
        foreach (XmlNode node in doc.DocumentElement.ChildNodes)
        {
          switch (node.Name)
          {
            // An element with empty text leaves its parameter null, and element names not listed
            // here are skipped.
            case "Modulus": parameters.Modulus = (string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText)); break;
            case "Exponent": parameters.Exponent = (string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText)); break;
            case "P": parameters.P = (string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText)); break;
            case "Q": parameters.Q = (string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText)); break;
            case "DP": parameters.DP = (string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText)); break;
            case "DQ": parameters.DQ = (string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText)); break;
            case "InverseQ": parameters.InverseQ = (string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText)); break;
            case "D": parameters.D = (string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText)); break;
          }
        }
      }
      else
      {
        throw new Exception("Invalid XML RSA key.");
      }

      rsa.ImportParameters(parameters);
      _cachedRsa1 = rsa;

      return _cachedRsa1;
    }

    private static RSA _cachedRsa2 = null;
    /// <summary>
    /// Same parsing as Load1, but for str2. This is the key both Encrypt and Decrypt try first.
    /// </summary>
    private static RSA Load2()
    {
      if (_cachedRsa2 != null)
      {
        return _cachedRsa2;
      }

      RSA rsa = RSA.Create();
      RSAParameters parameters = new RSAParameters();
      XmlDocument doc = new XmlDocument();
      doc.LoadXml(Encoding.ASCII.GetString(Convert.FromBase64String(str2)));


      if (doc.DocumentElement != null && doc.DocumentElement.Name.Equals("RSAKeyValue"))
      {
        foreach (XmlNode node in doc.DocumentElement.ChildNodes)
        {
          switch (node.Name)
          {
            case "Modulus": parameters.Modulus = (string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText)); break;
            case "Exponent": parameters.Exponent = (string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText)); break;
            case "P": parameters.P = (string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText)); break;
            case "Q": parameters.Q = (string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText)); break;
            case "DP": parameters.DP = (string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText)); break;
            case "DQ": parameters.DQ = (string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText)); break;
            case "InverseQ": parameters.InverseQ = (string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText)); break;
            case "D": parameters.D = (string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText)); break;
          }
        }
      }
      else
      {
        throw new Exception("Invalid XML RSA key.");
      }

      rsa.ImportParameters(parameters);
      _cachedRsa2 = rsa;

      return _cachedRsa2;
    }

    /// <summary>
    /// A null input is encrypted as an empty string. The result is Base64 ciphertext made with str2
    /// and PKCS#1 v1.5 padding.
    /// </summary>
    public static string Encrypt(string valueToEncrypt)
    {
      if (valueToEncrypt == null)
      {
        valueToEncrypt = string.Empty;
      }

      // The check counts characters, but the RSA limit applies to the UTF-8 bytes. With PKCS#1
      // v1.5 padding on a 2048-bit key, at most 256 - 11 = 245 bytes fit, so text containing
      // non-ASCII characters can pass this check and still fail in Encrypt.
      if (valueToEncrypt.Length > 245)
      {
        throw new ArgumentException("Our key size of 2048 only supports up to 245 characters of length");
      }

      string base64Encrypted = Convert.ToBase64String(Load2().Encrypt(Encoding.UTF8.GetBytes(valueToEncrypt), RSAEncryptionPadding.Pkcs1));
      return base64Encrypted;
    }

    /// <summary>
    /// Null or empty input is returned as it is.
    /// </summary>
    public static string Decrypt(string base64StringToDecrypt)
    {
      if (string.IsNullOrEmpty(base64StringToDecrypt))
        return base64StringToDecrypt;

      // Tries str2 first. Any failure, including bad Base64, falls through to str1, and an
      // exception thrown from that second attempt reaches the caller.
      try
      {
        return Encoding.UTF8.GetString(Load2().Decrypt(Convert.FromBase64String(base64StringToDecrypt), RSAEncryptionPadding.Pkcs1));
      }
      catch
      {
        return Encoding.UTF8.GetString(Load1().Decrypt(Convert.FromBase64String(base64StringToDecrypt), RSAEncryptionPadding.Pkcs1));
      }
    }
  }
}
