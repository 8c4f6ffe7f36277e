using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Security;
using Renci.SshNet.Security.Cryptography;
using Renci.SshNet.Security.Cryptography.Ciphers;

namespace Tallenia.Wrappers.Utils
{
    /// <summary>
    /// SSH.NET 2020.0.2 signs with RSA keys only as "ssh-rsa" (SHA-1), which OpenSSH 8.8 and later
    /// refuse. These helpers make an RSA key sign as "rsa-sha2-256" (RFC 8332) and let a
    /// connection accept "rsa-sha2-256" host keys.
    /// </summary>
    static class RsaSha256Util
    {
        private const string RSA_SHA2_256 = "rsa-sha2-256";

        /// <summary>
        /// Replaces the key file's "ssh-rsa" host key with one that signs with SHA-256. The key
        /// file offers no setter, so its private one is used.
        /// </summary>
        public static void ConvertToKeyWithSha256Signature(PrivateKeyFile keyFile)
        {
            KeyHostAlgorithm oldKey = keyFile.HostKey as KeyHostAlgorithm;
            RsaKey rsa = oldKey?.Key as RsaKey;
            if (rsa == null)
            {
                return;
            }
            RsaSha256Key newKey = new RsaSha256Key(rsa.Modulus, rsa.Exponent, rsa.D, rsa.P, rsa.Q, rsa.InverseQ);
            typeof(PrivateKeyFile).GetProperty("HostKey").GetSetMethod(true)
                .Invoke(keyFile, new object[] { new RsaSha256HostAlgorithm(newKey) });
        }

        /// <summary>
        /// Lets the connection verify a server's RSA host key signed as "rsa-sha2-256", which is
        /// all that OpenSSH 8.8 and later offer for an RSA host key.
        /// </summary>
        public static void SetupConnection(ConnectionInfo connection)
        {
            IDictionary<string, System.Func<byte[], KeyHostAlgorithm>> algorithms = connection.HostKeyAlgorithms;
            algorithms[RSA_SHA2_256] = data => new KeyHostAlgorithm(RSA_SHA2_256, new RsaSha256Key(), data);
        }

        /// <summary>
        /// An RSA key whose signatures are PKCS#1 v1.5 over SHA-256.
        /// </summary>
        private class RsaSha256Key : RsaKey
        {
            private DigitalSignature signature;

            public RsaSha256Key()
            {
            }

            public RsaSha256Key(BigInteger modulus, BigInteger exponent, BigInteger d, BigInteger p, BigInteger q, BigInteger inverseQ)
                : base(modulus, exponent, d, p, q, inverseQ)
            {
            }

            protected override DigitalSignature DigitalSignature
            {
                get
                {
                    if (signature == null)
                    {
                        signature = new RsaSha256DigitalSignature(this);
                    }
                    return signature;
                }
            }
        }

        private class RsaSha256DigitalSignature : CipherDigitalSignature
        {
            // id-sha256, 2.16.840.1.101.3.4.2.1
            public RsaSha256DigitalSignature(RsaKey key)
                : base(new ObjectIdentifier(2, 16, 840, 1, 101, 3, 4, 2, 1), new RsaCipher(key))
            {
            }

            protected override byte[] Hash(byte[] input)
            {
                return SHA256.HashData(input);
            }
        }

        /// <summary>
        /// Signs as "rsa-sha2-256"; the public key blob keeps its type "ssh-rsa", as RFC 8332 says.
        /// </summary>
        private class RsaSha256HostAlgorithm : KeyHostAlgorithm
        {
            public RsaSha256HostAlgorithm(RsaSha256Key key)
                : base(RSA_SHA2_256, key)
            {
            }

            public override byte[] Data
            {
                get
                {
                    return new KeyHostAlgorithm("ssh-rsa", Key).Data;
                }
            }
        }
    }
}
