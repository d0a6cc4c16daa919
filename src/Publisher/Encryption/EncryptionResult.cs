/*
 * Holds the public key, salt and payload bytes from an encryption step, and turns the key and salt
 * into strings with WebEncoder.Base64UrlEncode.
 */
namespace ZendeRio.MQ.Publisher.Encryption {
    class EncryptionResult
    {
        public byte[] PublicKey { get; set; }
        public byte[] Payload { get; set; }
        public byte[] Salt { get; set; }

        public string Base64EncodePublicKey()
        {
            return WebEncoder.Base64UrlEncode(PublicKey);
        }

        public string Base64EncodeSalt()
        {
            return WebEncoder.Base64UrlEncode(Salt);
        }
    }
}
