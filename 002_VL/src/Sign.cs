using System;
using System.Security.Cryptography;

namespace VL {
    /// <summary>
    /// RSA with SHA-256 (PKCS#1 v1.5). The public key is the RSA XML on one line, the key= of
    /// launcher.cfg.
    /// </summary>
    public static class Sign {
        /// <summary>
        /// False, never an exception, for a bad signature or an empty or malformed key.
        /// </summary>
        public static bool Check(byte[] data, byte[] sig, string publicKey) {
            if (data == null || sig == null || sig.Length == 0 || string.IsNullOrEmpty(publicKey)) return false;
            try {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
                    rsa.FromXmlString(publicKey);
                    return rsa.VerifyData(data, "SHA256", sig);
                }
            } catch { return false; }
        }
    }
}
