/*
 * Reads certificates from the current user's personal store and signs SHA-256 digests with an RSA
 * private key. Each public method opens the store and finds its certificate on its own, so the
 * methods share nothing except the log file and its lock. Certificates are matched by serial
 * number ignoring case, and the first match wins. Results come back in a Response whose Data holds
 * the output and whose Errors holds messages for the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using USB_TOKEN_SIGNER_NET_CORE.Models;
using USB_TOKEN_SIGNER_NET_CORE.Extensions;
using System.Security.Cryptography;

namespace USB_TOKEN_SIGNER_NET_CORE.Services
{
    public static class SignService
    {
        /// <summary>
        /// Resolves to VSigner\vsigner.log under the user's local application data folder.
        /// </summary>
        private static readonly string LogFile = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VSigner", "vsigner.log");
        /// <summary>
        /// Requests run on thread-pool threads, so appends are serialized to keep lines from
        /// interleaving.
        /// </summary>
        private static readonly object LogLock = new object();

        /// <summary>
        /// Creates the folder if needed and appends one timestamped line. I/O errors are swallowed
        /// so logging never fails a request.
        /// </summary>
        private static void Log(string level, string message)
        {
            try
            {
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}";
                lock (LogLock)
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LogFile));
                    System.IO.File.AppendAllText(LogFile, line);
                }
            }
            catch { }
        }

        /// <summary>
        /// This is an iterator, so the store opens and the log lines are written only when the
        /// caller enumerates the result, not when the method is called.
        /// </summary>
        public static IEnumerable<object> GetCertificates()
        {
            Log("INFO", "GetCertificates: bắt đầu lấy danh sách chứng thư");
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.MaxAllowed);
            var certificates = store.Certificates
                                .Cast<X509Certificate2>()
                                .Where(x => x.HasPrivateKey && x.Extensions.Count > 0)
                                .ToList();
            Log("INFO", $"GetCertificates: tìm thấy {certificates.Count} chứng thư");

            foreach (var cert in certificates)
            {
                Log("INFO", $"GetCertificates: serial={cert.SerialNumber}, subject={cert.SubjectName.Name}");
                // ValidFrom and ValidUntil come from NotBefore and NotAfter in local time.
                // CertificateBase64 is the DER encoding.
                yield return new
                {
                    IssuerName = cert.IssuerName.Name,
                    SerialNumber = cert.SerialNumber,
                    SubjectName = cert.SubjectName.Name,
                    ValidFrom = cert.NotBefore,
                    ValidUntil = cert.NotAfter,
                    CertificateBase64 = Convert.ToBase64String(cert.RawData)
                };
            }
        }
        /// <summary>
        /// Searches the whole store and, unlike GetCertificates, does not require a private key.
        /// For example, "0a1b" matches the serial "0A1B".
        /// </summary>
        public static Response<Dictionary<string, object>> GetCertificate(string serialNumber)
        {
            Log("INFO", $"GetCertificate: serial={serialNumber}");
            // Data is always a non-null dictionary that stays empty when nothing matches, in which
            // case one error message is added.
            var result = new Response<Dictionary<string, object>>() { Data = new Dictionary<string, object>() };

            X509Certificate2 cert = null;
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.MaxAllowed);
            foreach (var item in store.Certificates)
            {
                if (item.SerialNumber.Equals(serialNumber, StringComparison.OrdinalIgnoreCase))
                {
                    cert = item;
                    break;
                }
            }

            if (cert != null)
            {
                Log("INFO", $"GetCertificate: tìm thấy, subject={cert.Subject}");
                result.Data.Add("Subject", cert.Subject);
                result.Data.Add("Issuer", cert.Issuer);
                result.Data.Add("SerialNumber", cert.SerialNumber);
                result.Data.Add("Thumbprint", cert.Thumbprint);
                result.Data.Add("ValidFrom", cert.NotBefore);
                result.Data.Add("ValidUntil", cert.NotAfter);
                // This is the public key algorithm name taken from its OID, such as RSA, not the
                // certificate's friendly name.
                result.Data.Add("FriendlyName", cert.PublicKey.Oid.FriendlyName);
                result.Data.Add("HasPrivateKey", cert.HasPrivateKey);
                result.Data.Add("KeyAlgorithm", cert.PublicKey.Key.KeyExchangeAlgorithm);
                result.Data.Add("SignatureAlgorithm", cert.SignatureAlgorithm.FriendlyName);
                result.Data.Add("CertificateBase64", Convert.ToBase64String(cert.RawData));
            }
            else
            {
                Log("WARN", $"GetCertificate: không tìm thấy serial={serialNumber}");
                result.Errors.Add("Không tìm thấy chứng thư số trên thiết bị. Vui lòng kiểm tra lại thiết bị ký!");
            }
            return result;
        }

        public static Response<List<string>> Sign(Request request)
        {
            Log("INFO", $"Sign: serial={request.SerialNumber}, số hash={request.HashData?.Count}");
            var result = new Response<List<string>> { Data = new List<string>() };
            X509Certificate2 cert = null;
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.MaxAllowed);
            foreach (var item in store.Certificates)
            {
                if (item.SerialNumber.Equals(request.SerialNumber, StringComparison.OrdinalIgnoreCase))
                {
                    cert = item;
                    break;
                }
            }
            if (cert == null)
            {
                Log("ERROR", $"Sign: không tìm thấy chứng thư serial={request.SerialNumber}");
                result.Errors.Add("Không tìm thấy chứng thư số đã đăng ký! Vui lòng kiểm tra lại tài khoản!!");
                return result;
            }
            // Only RSA keys are signed. Any other key type, such as an elliptic-curve key, goes to
            // the else branch and produces no signatures.
            bool isRsa = cert.PublicKey.Oid.FriendlyName == "RSA";
            Log("INFO", $"Sign: cert subject={cert.Subject}, isRSA={isRsa}");

            if (isRsa)
            {
                System.Security.Cryptography.RSA rsa;
                try
                {
                    // A failure to get the key is reported as a missing signing device and ends
                    // the call with an empty Data.
                    rsa = cert.GetRSAPrivateKey();
                }
                catch (Exception ex)
                {
                    Log("ERROR", $"Sign: không lấy được private key: {ex.Message}");
                    result.Errors.Add("Không tìm thấy thiết bị ký. Vui lòng kiểm tra lại thiết bị ký!");
                    return result;
                }
                // Signatures are appended in request order, and the loop stops at the first
                // failure. For example, with three hashes and the second failing, Data holds one
                // signature and Errors one message.
                for (int i = 0; i < request.HashData.Count; i++)
                {
                    try
                    {
                        var data = Convert.FromBase64String(request.HashData[i]);
                        // Each entry is expected to be a precomputed 32-byte SHA-256 digest, not
                        // raw data, and it is signed with PKCS#1 v1.5 padding.
                        var sig = Convert.ToBase64String(rsa.SignHash(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                        result.Data.Add(sig);
                        Log("INFO", $"Sign: ký thành công hash[{i}]");
                    }
                    catch (CryptographicException cex)
                    {
                        // Crypto errors are classified by their message text. Messages about the
                        // provider DLL or initialization mean the token is not ready, and every
                        // other CryptographicException is reported as the user refusing to sign.
                        if (cex.Message.Contains("Provider DLL") || cex.Message.Contains("initialize"))
                        {
                            Log("ERROR", $"Sign: lỗi khởi động CSP token hash[{i}]: {cex.Message}");
                            result.Errors.Add("Thiết bị ký không sẵn sàng. Vui lòng kiểm tra USB token đã cắm và phần mềm token đang chạy!");
                        }
                        else
                        {
                            Log("WARN", $"Sign: người dùng từ chối ký hash[{i}]: {cex.Message}");
                            result.Errors.Add("Người dùng từ chối ký");
                        }
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Other failures, such as a FormatException from invalid Base64, return
                        // the full chain of messages instead of a fixed text.
                        Log("ERROR", $"Sign: lỗi khi ký hash[{i}]: {ex.Message}");
                        result.Errors.AddRange(ex.GetAllExceptionMessages());
                        break;
                    }
                }
            }
            else
            {
                Log("WARN", $"Sign: không hỗ trợ chuẩn ký {cert.PublicKey.Oid.FriendlyName}");
                result.Errors.Add("Chưa hỗ trợ chuẩn ký này");
            }
            return result;
        }
    }
}
