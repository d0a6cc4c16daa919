/*
 * Encrypts a push message with the aesgcm content encoding (draft-ietf-webpush-encryption-04 over
 * draft-ietf-httpbis-encryption-encoding-03). Each message gets a new P-256 key pair and a random
 * 16-byte salt; the key is derived with ECDH against the receiver's p256dh key and HKDF-SHA256 with
 * its auth secret, and the padded message is sealed with AES-128-GCM.
 */
namespace ZendeRio.MQ.Publisher.Encryption
{
    using System;
    using System.Text;
    using Org.BouncyCastle.Asn1.Nist;
    using Org.BouncyCastle.Crypto.Agreement;
    using Org.BouncyCastle.Crypto.Digests;
    using Org.BouncyCastle.Crypto.Engines;
    using Org.BouncyCastle.Crypto.Generators;
    using Org.BouncyCastle.Crypto.Modes;
    using Org.BouncyCastle.Crypto.Parameters;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.Utilities;

    class Encryptor
    {
        /// <summary>Encrypts data for the receiver's public key and auth secret.</summary>
        /// <param name="userKey">The receiver's uncompressed P-256 public key (p256dh).</param>
        /// <param name="userSecret">The receiver's auth secret.</param>
        /// <param name="data">The message.</param>
        /// <returns>The sender's public key, the salt and the encrypted payload with its tag.</returns>
        public static EncryptionResult Encrypt(byte[] userKey, byte[] userSecret, byte[] data)
        {
            var curve = NistNamedCurves.GetByName("P-256");
            var domain = new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H);
            var random = new SecureRandom();
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(domain, random));
            var serverKeys = generator.GenerateKeyPair();
            var publicKey = ((ECPublicKeyParameters)serverKeys.Public).Q.GetEncoded(false);

            var agreement = new ECDHBasicAgreement();
            agreement.Init(serverKeys.Private);
            var shared = BigIntegers.AsUnsignedByteArray(agreement.GetFieldSize(),
                agreement.CalculateAgreement(new ECPublicKeyParameters(domain.Curve.DecodePoint(userKey), domain)));

            var salt = SecureRandom.GetNextBytes(random, 16);
            var ikm = Hkdf(userSecret, shared, Encoding.ASCII.GetBytes("Content-Encoding: auth\0"), 32);
            // "P-256\0", then each key preceded by its length as a big-endian uint16
            var context = Arrays.ConcatenateAll(Encoding.ASCII.GetBytes("P-256\0"), Length(userKey), userKey,
                Length(publicKey), publicKey);
            var cek = Hkdf(salt, ikm, Arrays.Concatenate(Encoding.ASCII.GetBytes("Content-Encoding: aesgcm\0"), context), 16);
            var nonce = Hkdf(salt, ikm, Arrays.Concatenate(Encoding.ASCII.GetBytes("Content-Encoding: nonce\0"), context), 12);

            // Two zero bytes say that no padding follows
            var plain = new byte[2 + data.Length];
            Buffer.BlockCopy(data, 0, plain, 2, data.Length);
            var cipher = new GcmBlockCipher(new AesEngine());
            cipher.Init(true, new AeadParameters(new KeyParameter(cek), 128, nonce));
            var payload = new byte[cipher.GetOutputSize(plain.Length)];
            cipher.DoFinal(payload, cipher.ProcessBytes(plain, 0, plain.Length, payload, 0));

            return new EncryptionResult { PublicKey = publicKey, Salt = salt, Payload = payload };
        }

        private static byte[] Length(byte[] key)
        {
            return new[] { (byte)(key.Length >> 8), (byte)key.Length };
        }

        internal static byte[] Hkdf(byte[] salt, byte[] ikm, byte[] info, int length)
        {
            var hkdf = new HkdfBytesGenerator(new Sha256Digest());
            hkdf.Init(new HkdfParameters(ikm, salt, info));
            var output = new byte[length];
            hkdf.GenerateBytes(output, 0, length);
            return output;
        }
    }
}
