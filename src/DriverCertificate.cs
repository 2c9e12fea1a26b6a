/*
 * Adds, checks and removes one certificate, identified by the Thumbprint constant, in the local
 * machine Trusted Publishers store. Load reads the .cer file, rejects any file whose thumbprint
 * differs and turns every read failure into InvalidDataException; CheckFile and EnsureTrusted rely
 * on that to report problems as message strings. IsTrusted answers true, false or null for
 * unknown, and EnsureTrusted and RemoveTrusted query the store again after changing it to confirm
 * the result.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SarSetup
{
    /// <summary>
    /// SAR 的驅動檔是自簽的。這裡把發布資料夾裡的憑證加入「本機電腦 ▸ 受信任發行者」，
    /// 或從那裡移除。這樣做不會關掉驅動簽章驗證，只是告訴 Windows 這張憑證可信。
    /// </summary>
    internal static class DriverCertificate
    {
        public const string FileName = "SarDriverPublisher.cer";

        // 憑證的指紋（大寫十六進位字串）。
        public const string Thumbprint = "63A9E5CDEEBF8107DF164599204ABCDE1BD7B5AE";

        /// <summary>回傳 null 表示是指定的那張憑證；否則回傳中文說明。</summary>
        public static string CheckFile(string path)
        {
            // Only InvalidDataException is caught because Load converts missing files, read errors
            // and thumbprint mismatches into that type; the loaded certificate is disposed at once
            // since only the check matters.
            try
            {
                using (Load(path))
                {
                    return null;
                }
            }
            catch (InvalidDataException ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// 目前有沒有受信任。讀不到（權限被鎖／機器原則）回 null，不要當成「沒裝」。
        /// </summary>
        public static bool? IsTrusted(out string error)
        {
            error = null;
            try
            {
                using (X509Store store = new X509Store(
                    StoreName.TrustedPublisher, StoreLocation.LocalMachine))
                {
                    // OpenExistingOnly keeps this read-only check from creating the store; a
                    // missing store surfaces as the CryptographicException that is mapped to false
                    // below.
                    store.Open(OpenFlags.OpenExistingOnly);
                    try
                    {
                        // validOnly is false, so the match depends only on the thumbprint and not
                        // on whether the certificate chain validates.
                        return store.Certificates
                            .Find(X509FindType.FindByThumbprint, Thumbprint, false).Count > 0;
                    }
                    finally
                    {
                        store.Close();
                    }
                }
            }
            catch (CryptographicException ex)
            {
                if (ex.HResult == -2147024894) // 找不到「受信任發行者」存放區
                {
                    return false;
                }
                // Any other cryptographic failure leaves the state unknown: the message goes to
                // error and the result is null.
                error = ex.Message;
                return null;
            }
            catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException)
            {
                error = ex.Message;
                return null;
            }
        }

        /// <summary>把指定的那張加入「本機電腦 ▸ 受信任發行者」。回傳 null 表示成功。</summary>
        public static string EnsureTrusted(string path, out bool added)
        {
            // added is set only when this call put the certificate in; a copy that was already
            // present still returns success with added false.
            added = false;
            try
            {
                // Load runs before the store is opened, so a missing or mismatched file fails
                // without touching the store.
                using (X509Certificate2 cert = Load(path))
                using (X509Store store = new X509Store(
                    StoreName.TrustedPublisher, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);
                    try
                    {
                        if (store.Certificates.Find(X509FindType.FindByThumbprint, Thumbprint, false)
                            .Count == 0)
                        {
                            store.Add(cert);
                            added = true;
                        }
                        // 再查一次，確認真的加進去了。
                        if (store.Certificates.Find(X509FindType.FindByThumbprint, Thumbprint, false)
                            .Count == 0)
                        {
                            return "加入後在受信任發行者裡找不到這張憑證。";
                        }
                        return null;
                    }
                    finally
                    {
                        store.Close();
                    }
                }
            }
            catch (InvalidDataException ex)
            {
                return ex.Message;
            }
            catch (CryptographicException ex)
            {
                return ex.Message;
            }
            catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException)
            {
                return ex.Message;
            }
        }

        /// <summary>從本機電腦 ▸ 受信任發行者移除指定的那張。回傳被移除的張數。</summary>
        public static int RemoveTrusted()
        {
            // Unlike the other methods this catches nothing: store access failures and the
            // re-check below reach the caller as exceptions. Returns 0 when no copy was present.
            using (X509Store store = new X509Store(
                StoreName.TrustedPublisher, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                try
                {
                    X509Certificate2Collection found = store.Certificates
                        .Find(X509FindType.FindByThumbprint, Thumbprint, false);
                    // found is a collection returned by Find, separate from the store's contents,
                    // so store.Remove does not change what this loop iterates.
                    foreach (X509Certificate2 cert in found)
                    {
                        store.Remove(cert);
                    }
                    // 與新增那一邊一樣，再查一次確認真的移除了。
                    if (store.Certificates.Find(X509FindType.FindByThumbprint, Thumbprint, false)
                        .Count > 0)
                    {
                        throw new CryptographicException("刪除後受信任發行者裡仍有這張憑證。");
                    }
                    return found.Count;
                }
                finally
                {
                    store.Close();
                }
            }
        }

        /// <summary>
        /// The caller owns and disposes the returned certificate; on a thumbprint mismatch it is
        /// disposed here because no caller receives it. The thumbprint comparison ignores case, and
        /// each message names the path so it can be shown to the user directly.
        /// </summary>
        private static X509Certificate2 Load(string path)
        {
            if (!File.Exists(path))
            {
                throw new InvalidDataException(
                    "找不到 SAR 驅動憑證檔 " + path + "。請把整個發布資料夾一起複製，從資料夾裡執行這個工具。");
            }
            X509Certificate2 cert;
            try
            {
                cert = new X509Certificate2(File.ReadAllBytes(path));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is CryptographicException)
            {
                throw new InvalidDataException(
                    "無法讀取 SAR 驅動憑證檔 " + path + "：" + ex.Message);
            }
            if (!string.Equals(cert.Thumbprint, Thumbprint, StringComparison.OrdinalIgnoreCase))
            {
                string got = cert.Thumbprint;
                cert.Dispose();
                throw new InvalidDataException(
                    "SAR 驅動憑證檔 " + path + " 的指紋是 " + got + "，不是 SAR 作者的 "
                    + Thumbprint + "，可能被換過。請重新取得發布資料夾。");
            }
            return cert;
        }
    }
}
