using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Lorlara.PowerAssist.Configuration;
using Lorlara.PowerAssist.MonitoringService.SystemUtilities;

namespace Lorlara.PowerAssist.MonitoringService.Certificates;

public static class CertificateHelper
{
    private const string SERVER_CERT_FILE_NAME = "powerassist.crt";
    private const string SERVER_KEY_FILE_NAME = "powerassist.key";
    private const string OPENSSL_CONF_FILE_NAME = "openssl.cnf";
    private const string OPENSSL_EXE_FILE_NAME = "openssl.exe";
    private const string OPENSSL_FILE_NAME = "openssl";

    public static X509Certificate2 GetPowerAssistCertificateAsPfx()
    {
        // Generation runs when either file is missing, so a lone key or certificate is overwritten
        // by a new pair.
        if (!CertFilesExist())
        {
            GeneratePemCertFiles();
        }

        string pemCert = GetCertFilePath(SERVER_CERT_FILE_NAME);
        string pemKey = GetCertFilePath(SERVER_KEY_FILE_NAME);

        var pem = X509Certificate2.CreateFromPemFile(pemCert, pemKey);
        // The PEM-loaded certificate is round-tripped through a PFX export so the key is held in a
        // form the web server's TLS stack can use; the key from a PEM file alone is not always
        // usable there.
        return new X509Certificate2(pem.Export(X509ContentType.Pfx));
    }

    public static async Task SavePemCertFiles(string keyFileContents, string certFileContents)
    {
        VerifyCertFiles(keyFileContents, certFileContents);

        string certFilePath = GetCertFilePath(SERVER_CERT_FILE_NAME);
        // The key is written before the certificate; if the second write fails, the folder holds a
        // new key with the old certificate and the next load will throw.
        await File.WriteAllTextAsync(GetCertFilePath(SERVER_KEY_FILE_NAME), keyFileContents);
        await File.WriteAllTextAsync(certFilePath, certFileContents);
    }

    public static bool IsValidPemKeyFile(string fileContents) => ContainsPemPrivateKey(fileContents) && !ContainsEncryptedHeader(fileContents);

    public static bool IsValidPemCertFile(string fileContents) => ContainsPemCert(fileContents) && !ContainsEncryptedHeader(fileContents);

    private static void VerifyCertFiles(string keyFileContents, string certFileContents)
    {
        // Used only for its side effect: throws if the certificate and key fail to parse or do not
        // belong together, so nothing is written when the upload is invalid.
        var pem = X509Certificate2.CreateFromPem(certFileContents, keyFileContents);
        var cert = new X509Certificate2(pem.Export(X509ContentType.Pfx));
    }

    private static bool ContainsPemPrivateKey(string fileContents)
    {
        if (fileContents == null)
        {
            return false;
        }

        // OpenSSL might create an RSA PRIVATE KEY, or PRIVATE KEY, or ENCRYPTED PRIVATE KEY
        Regex containsPrivateKeyRegex = new Regex(@"-+BEGIN .*PRIVATE KEY-+", RegexOptions.IgnoreCase);

        return containsPrivateKeyRegex.IsMatch(fileContents);
    }

    private static bool ContainsPemCert(string fileContents)
    {
        if (fileContents == null)
        {
            return false;
        }

        Regex containsCertRegex = new Regex(@"-+BEGIN .*CERTIFICATE-+", RegexOptions.IgnoreCase);

        return containsCertRegex.IsMatch(fileContents);
    }

    private static bool ContainsEncryptedHeader(string fileContents)
    {
        if (fileContents == null)
        {
            return false;
        }

        // Rejects any dashed header or Proc-Type line that mentions ENCRYPTED, since the files are
        // loaded with no passphrase.
        Regex containsEncryptedRegex = new Regex(@"-+.*ENCRYPTED.*-+", RegexOptions.IgnoreCase);

        return containsEncryptedRegex.IsMatch(fileContents);
    }

    private static bool CertFilesExist() => File.Exists(GetCertFilePath(SERVER_CERT_FILE_NAME)) && File.Exists(GetCertFilePath(SERVER_KEY_FILE_NAME));

    private static void GeneratePemCertFiles()
    {
        // -nodes leaves the generated key unencrypted, which the ENCRYPTED checks and the PEM
        // loader require; -days 3650 gives about ten years of validity.
        GenerateCertFiles("req -x509 -nodes -days 3650 -newkey rsa:2048  -subj /CN=monitor.example");
    }

    private static void GenerateCertFiles(string args)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var exeFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var openSslPath = Path.Combine(exeFolder!, OPENSSL_EXE_FILE_NAME);
            var openSslConfPath = Path.Combine(exeFolder!, OPENSSL_CONF_FILE_NAME);
            var certFolder = ConfigurationClient.GetCertificateFolder();

            // On Windows the OpenSSL binary and its config are expected beside the running
            // assembly; other platforms use the system openssl and /etc/ssl config.
            args += $" -config \"{openSslConfPath}\"";
            // The paths are quoted, so a certificate folder containing spaces stays one argument.
            args += $" -keyout \"{Path.Combine(certFolder, SERVER_KEY_FILE_NAME)}\" -out \"{Path.Combine(certFolder, SERVER_CERT_FILE_NAME)}\"";

            SystemShellExecuteHelper.WindowsShellExec(openSslPath, exeFolder!, args);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            var opensslConfPath = Path.Combine("/etc/ssl", OPENSSL_CONF_FILE_NAME);
            args = $"{OPENSSL_FILE_NAME} {args} -config \"{opensslConfPath}\"";
            args += $" -keyout \"{GetCertFilePath(SERVER_KEY_FILE_NAME)}\" -out \"{GetCertFilePath(SERVER_CERT_FILE_NAME)}\"";

            SystemShellExecuteHelper.MacOrLinuxShellExec(args);
        }
    }

    private static string GetCertFilePath(string fileName)
    {
        return Path.Combine(ConfigurationClient.GetCertificateFolder(), fileName);
    }
}
