/*
 * Encrypts strings of at most 245 characters and decrypts them with RSA and PKCS#1 v1.5 padding,
 * turning text into UTF-8 bytes and ciphertext into Base64. Two keys are held as Base64 text that
 * decodes to RSAKeyValue XML. LoadCurrentKey and LoadPreviousKey each parse theirs on first use
 * and keep the resulting RSA object in a static field for later calls. Encrypt uses only the
 * current key, while Decrypt tries the current key and falls back to the previous one, so
 * ciphertext made under either key can be read. Both loaders build their key on demand, so no call
 * order is required.
 */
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
    private static string previousKey = "PFJTQUtleVZhbHVlPjxNb2R1bHVzPmpURTNySGpEMXcyeVRKeG40MUtacTFHQWhWWG1CQmlWVjl5OGh4eXBzbEtVNWlWTG9jTkdVQ2xJQ1JENUlwY2FLeGhSMmxwaitoTm5ZYnhpU1ZzRVptZFlFbmg5ZCs4Q1ZGWmJNM3lnSWVlVDMwZUNyNE5WbDdFbFNHc3lSZjI1clhKQUFxRkdMTnd4YklEZUNoNXlILzhETmtuclltRCtqS3l3bnFvMzFkYjkrZXVka1hiSXk0K3ZvQ3QwSFN5U3BZREpRa2RGdWVsSWl4a2NMV1VYNUh1bG83a1dvanVLejRZeGx6WjJVVFBTUnhTdEVDcFBoamhVcWtnVVJhZWEzYlVrM29kaFJKbVJPSGR0bzdId1ZRVDRwVXVINndPNkluYXdEMGdIQ2tMQzdiU09RTGlsTWdJakZZRWxCOUNsem1BelBtSmVzNXEzdTNXeldObFdVdz09PC9Nb2R1bHVzPjxFeHBvbmVudD5BUUFCPC9FeHBvbmVudD48UD53aHNHNkszdkxQSDhyRTNTTy9TY0x3WTN0eXM2SDJFUHJySk9MSlZLaDlVbGJHYy84TW9OOHhkNXVQK0RWbFp6TkVxeEhEOEcxTTd2UktGZ0ZXN2VLQUhqdzRwOG5mV2FPVHpqRWxkRHBlVHJWbGtZUXNYSnovbStRc0ExcXQzUk03MmdvcXd3N3ZSdWtVdUpMdjJoMHNHZ0pYejRkTWRJeFJXVkY5ZGVnWDA9PC9QPjxRPnVqYlc2ZXYrUFhzQnAyZW1XeUdKZ1hPOHpzQllPRVJFTUgwZXFwVlp2ZmZYNldnT1IxZWU2WXNuTWxrM0pZM3BRZFB0bHRqNWdjSTQzeTQxeU95Q0p1N2JZdGViZm1GOFk1THM5QTlYaWhVVnptSVFnVlk4OTFKMUhoZmVGOG9KMlZBN25WZXZKTHA1MFQ3OWN4dlJTNDFGbXI4RVo2NXRUMkIvTXdTYXdBOD08L1E+PERQPmVjekQxUlh2MDJBMWtWbHo1ck5qbmc1a3Y4ZWNQVHlHdnJTY1lWVjg0eWRZeUdFeHVrTFA1ZzZCRHhrbXJQS3FiOUcrdVY3RFJwNWpmY2xWcFoxZ1FmS05uWkkxQ0ZtcFlPbFlBNVpHbUw3QS9mb0NRMFFoa3lPL3c5c2cwZ3RHenhUYXk3a0pLNml1Q1BaQkt2OTBuKzlvTXAzc3VqcWk2eWpUMlpZSGMzRT08L0RQPjxEUT5CeWtFcW9vQWhLeXVLNW00czloZVNUUUNGcEVlMDBzTXREQ2JkVU80NTYwWUNFbVFBdjVEaGdkcndtdmJ5djNoOGo0TDdMajdIeG93eGFRcFBVaWEySlJtcXk1UE5GVGJTNWppczUvRFpmUFptczM2aEg2a2FYNHFNcllJUERId253S095RVlPM2dLdG5IWW5tTDJCRnI2ZjVvdGh4L3JWQ1RCVXM4bUJpZEU9PC9EUT48SW52ZXJzZVE+Qmh2ZGMvODZpNmc3RVBvQ3c5ZE9Bb1MwV3liSXFLbkxIUmdnOFUwYkU3YmpZL2N4T1QvY2ViTUVZMGNDQnRWLzdhUlJaMzlTZzdwWC9STlYxSlF5dkdPTWJQaDlKY01iNFRzWWZNbVRvZkdOM0l5Wm84OElWU0dVRDlzVVZ3Mnk0Mk1tUUUzQmxVQys5U0lzKy9MTHRVRnFrQTNndXUzcVlLQkhrdEdvaTJRPTwvSW52ZXJzZVE+PEQ+SHNiTE1YT3prTFdDRjVRQ1N6bHVtTHJ2em1DdWZsY1RlcTc1ZzJRYWsyM1AyaWpvQnc5SFRPTHF1bHN5U3psdnNWUWdSMzNyakEvZHVaNjBOL1E0amMvYUVWQ2xYTmJEQmJvN01BcHE1MmtRd1J0WDM4VTdpNURJSlRTRXBXQU1zTU9XTTF5UExPa2tkdGZTVHBkYlhpRWF4S014UldVS0o0VGZEUDdpbytCaDNrMS9ZQnpYN3JvMXRIK2ZrVkFOVGR2SnMrVkZma1FoVHFQSytUSXB1WWhGZzNKMkpNUzFMOEVjWWpOcEgzK0VMYWVsd05QNVdnWFkrRnJmU0wyWXpjTERZY0ZwWDNKcnIwSktUVFVmNGRjQVF1bW9ELzd3T2djN0JiZ0ZiZ1BZVDc1Wk00Y3JsTTJ3dkRxbC9xcHhoamFkU2pqeFBtZVB0V2hwdThxbWpRPT08L0Q+PC9SU0FLZXlWYWx1ZT4=";
    /// <summary>
    /// Base64 text that LoadCurrentKey decodes as ASCII and parses as RSAKeyValue XML; it
    /// determines what Encrypt produces and which ciphertext Decrypt can read on its first attempt.
    /// </summary>
    private static string currentKey = "PFJTQUtleVZhbHVlPjxNb2R1bHVzPjB3QkZQQzFQbjJPYkQxbjNEV1BrOSthUEx0T1BqejVXY3F0MWowRytDbGg2dDN0QlpQQlN0NGRTY1VPOHhsY1FWY2JYSlpWRllDMUQxYkU5dW5CN0c4dFJPT29MY3FaRXozZCtPUTJnMDFkcUNxOFdoR0pqdUNwS1R4TmVkWnpabFl1RzgzWGc1TitTZHhFVVMwenN2NEtjTGpidzdEQSs3M3M2d1BpUTR0SHlPNS9PUlB4UTlwVHBPemxEUFRuNFkwSHN5N0M4Wkg3VkRJL1MxVEMrMHcxdjA1emFQdk12T3dEUTl4cmxFTDhPdldhV28xTGIyN3dFK2tiRi9KUGxSSEZ0TmNyd2JEbHgveFY2RVVTUUhTYU5uNk9xYS96MkRkc0dHdS9CMHh5MENpTnpDcmJpWjZhK3k1SGN6ZlJWeGkxWFk2Y1BlZFVhZnc2OWlBYVhkUT09PC9Nb2R1bHVzPjxFeHBvbmVudD5BUUFCPC9FeHBvbmVudD48UD44cnJ2NkhxaTBjUGJNZ2JlRU1ybU5QK1l2NmpneG1QU3BhM2dzWUM2MGRhcVg2bDQwSWdydks1RnF5Wit5U2dqRjRaNkRtc09KVTBMQlBjbzhkckJrODRLWllMNk04OUMxVkRvN0FUbHREWjBJczFOL2dMaXZjSy9UYjgxcGhFRVliNGFOTTNxMEJ6MExxbEpzNUI0UVBRcUhQbzNpdkE2M2d0YWlQeWsxUXM9PC9QPjxRPjNvbEcwZlA2N2hRbjNLQTM4QkpFYkZyZXBFcnovdDJJNDA1N3YrRnRoTUY4LzZ0eHVEdG1lR3VEdGd6VEExVlU5WTFCMDJUUjJJRmEyRTZRQndoSUpzbDhudE96aUZWa2xKa2JYQmZyWlY4VXhhUDR5Qm0wSmI5ZitJcDUzOUtzcmRxUDc5bGRZNFhNUGhtck41OGQ3SXNjbkg5NVR3UWtXMll3dTZTMUZYOD08L1E+PERQPnU5MEpQNUpqSUIwSk1wLzBFV1VvWlU2Sng1VUtXeUg1Yi9leWwwODl5Smp2aGxpaFJDeVFSVmxRWEpYUHZSck9oaSt6bWlNcmNKMC9jUmxtWEVIbVh1SXlVN3phcjJ5em1td2p5a0JFRklXc3Z4N05SVkt3Y1JRZ2dpa0NlY1JqOHM1eWMvb0h5Z2tPeUdxSHUyMk9WUjlrMU1hb1pHVm4rbUVwTWlydjNGOD08L0RQPjxEUT5EdDJveDNtKzk0eU5KU1htMXJqQnJXTmNvQ2tKcDZydzdBNWdJZTlUTzUwWlZwTURZOFZFRVNOTmh5blFKdGJhZUJUWm90K0hUU2xIQWxBdE91c0l0dDZhM3BsUjB2ZXhZbVBmK2dUM0NxeVJYS3FaZ2ZTRm5rZnNoMVBvMUZUa2lEQ2prT2c2WHQyZlNUNjV1MXQ3eWtONHc5T1lMUGtmM0tNMCtqUUVqTTA9PC9EUT48SW52ZXJzZVE+eW9PbmR1QzhqZytJUGVBYmwwelB6ays2Y3lVdkJuZTkxZlpDMjg1dUcxWTNxMFhrWUJIU1RhenFOSmZaSnVyZWNJTHlzaWlsN0orNk84bWY4aENOdWU4ei9FWUxucjZBcjc3a2wxbVVVN2dMdmZHRHFFVFNyYno5RjVRN0ZVN3BQdmNxK0R5Y2JBWm1vRkFPK21LeU4xU3NKRnJsa0dUMG91ZGU2MGovSzRRPTwvSW52ZXJzZVE+PEQ+RmYzRXVZbGxiNURUaysyRi9MekpHL2RKUEJHcnVEdkFpZElKL2lUVmVFR1JoTGNSY1VKRTlNRGpYRSs1aUppQmFOZEJERGM3RkZPVGF0Mit0OFJLYUhLdjQvVXN2VVhNRFMyQWw5U3VTdWlrOGprZWFTelNCTnRQaEY5WjdIc3RDRk9TL0tQd0RScXFLc082Y0VDenVpQVVSQkxRMkdVTTRpdmZTMFo4MzA3ZTZMcG9hV0xRMERWV2FUTWxrMXAxOFVJZXNoVElkTDZVaW1tNGdlTkI3Y1dWdVlhL1RGTW1ycmlXNnZwMkY3K0NVbHNxM3BEdHlNa09lVmlBSkdYTW5kb09sUlozb08vODdLa3Vvakk0aTlqbjR1V21uQW5nNi9SbEFSdW5RNFJlRHIrY1ptdWVSb0pVMFhYK0RzbjBlN05FaVNKeW9KYlJIblh4NzJUVzN3PT08L0Q+PC9SU0FLZXlWYWx1ZT4=";

    /// <summary>
    /// Holds the RSA built from previousKey by the first successful LoadPreviousKey. It stays null
    /// until then, so a load that throws leaves it null and the next call parses again.
    /// </summary>
    private static RSA _cachedRsa1 = null;

    /// <summary>
    /// Decodes previousKey from Base64 to ASCII XML in the RSAKeyValue format, then imports every element
    /// it finds. A root element with any other name throws.
    /// </summary>
    private static RSA LoadPreviousKey()
    {
      if (_cachedRsa1 != null)
      {
        return _cachedRsa1;
      }

      // The RSA object from RSA.Create has no key of ours until ImportParameters below, and it is
      // cached only after that import succeeds.
      RSA rsa = RSA.Create();
      RSAParameters parameters = new RSAParameters();
      XmlDocument doc = new XmlDocument();
      // Base64 decodes to bytes, the bytes are read as ASCII text, and the text is parsed as XML.
      // A FormatException or XmlException here escapes to the caller and leaves the cache empty.
      doc.LoadXml(Encoding.ASCII.GetString(Convert.FromBase64String(previousKey)));


      if (doc.DocumentElement != null && doc.DocumentElement.Name.Equals("RSAKeyValue"))
      {
        // ChildNodes also yields whitespace, comment and other non-element nodes. Their names
        // (such as #text) match no case below, so they are skipped, as are unknown element names.
        foreach (XmlNode node in doc.DocumentElement.ChildNodes)
        {
          switch (node.Name)
          {
            // An empty element sets the field to null instead of an empty array, the same as if
            // the element were absent.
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

      // If the collected parameters do not form a key RSA accepts, ImportParameters throws and
      // _cachedRsa1 stays null.
      rsa.ImportParameters(parameters);
      _cachedRsa1 = rsa;

      return _cachedRsa1;
    }

    /// <summary>
    /// Same role as _cachedRsa1, but for the RSA built from currentKey, shared by Encrypt and the
    /// first attempt in Decrypt.
    /// </summary>
    private static RSA _cachedRsa2 = null;
    /// <summary>
    /// Same parsing as LoadPreviousKey, but for currentKey. This is the key both Encrypt and Decrypt try first.
    /// </summary>
    private static RSA LoadCurrentKey()
    {
      if (_cachedRsa2 != null)
      {
        return _cachedRsa2;
      }

      RSA rsa = RSA.Create();
      RSAParameters parameters = new RSAParameters();
      XmlDocument doc = new XmlDocument();
      doc.LoadXml(Encoding.ASCII.GetString(Convert.FromBase64String(currentKey)));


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
    /// A null input is encrypted as an empty string. The result is Base64 ciphertext made with currentKey
    /// and PKCS#1 v1.5 padding.
    /// </summary>
    public static string Encrypt(string valueToEncrypt)
    {
      // Decrypting the ciphertext of an empty string gives an empty string back, not null, so a
      // null does not survive a round trip.
      if (valueToEncrypt == null)
      {
        valueToEncrypt = string.Empty;
      }

      // 245 matches PKCS#1 v1.5 with a 2048-bit key: 256 bytes of modulus minus 11 bytes of
      // padding. For example, a 245-character ASCII string encodes to 245 UTF-8 bytes and passes,
      // while 246 characters throw ArgumentException before any key is loaded.
      if (valueToEncrypt.Length > 245)
      {
        throw new ArgumentException("Our key size of 2048 only supports up to 245 characters of length");
      }

      // PKCS#1 v1.5 encryption padding is random, so encrypting the same value twice gives
      // different Base64 strings. To compare values, decrypt them rather than comparing
      // ciphertext.
      return Convert.ToBase64String(LoadCurrentKey().Encrypt(Encoding.UTF8.GetBytes(valueToEncrypt), RSAEncryptionPadding.Pkcs1));
    }

    public static string Decrypt(string base64StringToDecrypt)
    {
      // Null comes back as null and an empty string as empty, without loading either key.
      if (string.IsNullOrEmpty(base64StringToDecrypt))
        return base64StringToDecrypt;

      // Tries currentKey first. Any failure, including bad Base64, falls through to previousKey, and an
      // exception thrown from that second attempt reaches the caller.
      try
      {
        // The try also covers key loading, so a currentKey that fails to parse sends every call to
        // previousKey.
        return Encoding.UTF8.GetString(LoadCurrentKey().Decrypt(Convert.FromBase64String(base64StringToDecrypt), RSAEncryptionPadding.Pkcs1));
      }
      catch
      {
        // The Base64 is decoded a second time here, so input that is not Base64 throws
        // FormatException from this line.
        return Encoding.UTF8.GetString(LoadPreviousKey().Decrypt(Convert.FromBase64String(base64StringToDecrypt), RSAEncryptionPadding.Pkcs1));
      }
    }
  }
}
