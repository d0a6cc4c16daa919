/*
 * Tests PushPublisher, Encryptor and WebEncoder against PushService, a local listener that answers
 * one request as told and hands back what it received. Each send test starts the answer first,
 * then calls the publisher. The Web Push test decrypts the captured body through Decrypt, which
 * redoes the aesgcm derivation from the receiver's side. The TTL of 60 and the "key=test" header
 * are the values the test config supplies.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Xunit;
using ZendeRio.MQ.Config;
using ZendeRio.MQ.Publisher;
using ZendeRio.MQ.Publisher.Encryption;

namespace ZendeRio.MQ.Tests
{
    public class PublisherTests
    {
        /// <summary>
        /// Fixed 16-byte auth secret used by both the sends and Decrypt, which needs the same bytes
        /// to derive the key.
        /// </summary>
        static readonly byte[] Auth = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };

        [Fact]
        public async Task SendWebMessage_PostsTheTextEncryptedForTheReceiverWithTtlAndTheHostsHeaders()
        {
            var receiver = NewKeyPair();
            using (var service = new PushService())
            {
                // Started before the send so a thread is already waiting on the listener when the
                // publisher posts.
                var received = service.Answer(201);
                new PushPublisher().SendWebMessage(service.Endpoint, PublicKey(receiver), Auth, "Hello, wörld");

                var request = await received;
                Assert.Equal("POST", request.Method);
                Assert.Equal("60", request.Headers["TTL"]);
                Assert.Equal("key=test", request.Headers["Authorization"]);
                Assert.Equal("aesgcm", request.Headers["Content-Encoding"]);
                // The ö makes the text non-ASCII, so the round trip also checks the UTF-8
                // encoding.
                Assert.Equal("Hello, wörld", Decrypt(receiver, request));
            }
        }

        /// <summary>
        /// A 410, or a 400 described as InvalidTokenFormat, means the endpoint is gone and must be
        /// removed once; a plain 400 must leave the store alone.
        /// </summary>
        [Theory]
        [InlineData(410, "Gone", PushException.ErrorCodeType.EndpointNotValid, true)]
        [InlineData(400, "InvalidTokenFormat", PushException.ErrorCodeType.EndpointNotValid, true)]
        [InlineData(400, "Bad Request", PushException.ErrorCodeType.BadParameters, false)]
        public void SendWebMessage_RemovesOnlyAnEndpointThatIsNoLongerValid(int statusCode, string statusDescription, PushException.ErrorCodeType expected, bool removed)
        {
            var store = (TestStore)ConfigReader.Data;
            // TestStore is one shared instance, so earlier calls are cleared first.
            store.Calls.Clear();
            var p256dh = PublicKey(NewKeyPair());
            using (var service = new PushService())
            {
                service.Answer(statusCode, statusDescription);
                var error = Assert.Throws<PushException>(() => new PushPublisher().SendWebMessage(service.Endpoint, p256dh, Auth, "Hello"));

                Assert.Equal(expected, error.StatusCode);
                // The TestStore format: the endpoint, then both keys in standard Base64.
                var removal = "remove " + service.Endpoint + " " + Convert.ToBase64String(p256dh) + " " + Convert.ToBase64String(Auth);
                Assert.Equal(removed ? new[] { removal } : new string[0], store.Calls);
            }
        }

        [Fact]
        public async Task SendFcmMessage_PostsTheJsonWithTheHostsHeaders()
        {
            const string json = "{\"to\":\"token\",\"data\":{\"message\":\"Hello\"}}";
            using (var service = new PushService())
            {
                // Shaped like an FCM success with one result, so the send completes without an
                // exception.
                var received = service.Answer(200, null, "{\"multicast_id\":1,\"success\":1,\"failure\":0,\"canonical_ids\":0,\"results\":[{\"message_id\":\"m1\"}]}");
                new PushPublisher().SendFcmMessage(service.Endpoint, json);

                var request = await received;
                Assert.Equal("application/json", request.ContentType);
                Assert.Equal("key=test", request.Headers["Authorization"]);
                Assert.Equal(json, Encoding.UTF8.GetString(request.Body));
            }
        }

        /// <summary>
        /// NotRegistered must become a PushException with EndpointNotValid; a result carrying a
        /// registration_id must surface as an ArgumentException.
        /// </summary>
        [Theory]
        [InlineData("{\"error\":\"NotRegistered\"}", typeof(PushException))]
        [InlineData("{\"message_id\":\"m1\",\"registration_id\":\"other\"}", typeof(ArgumentException))]
        public void SendFcmMessage_TurnsFailedResultsIntoExceptions(string result, Type expected)
        {
            using (var service = new PushService())
            {
                // The given result becomes the only element of results.
                service.Answer(200, null, "{\"multicast_id\":1,\"success\":0,\"failure\":1,\"canonical_ids\":0,\"results\":[" + result + "]}");
                var error = Record.Exception(() => new PushPublisher().SendFcmMessage(service.Endpoint, "{\"to\":\"token\"}"));

                Assert.IsType(expected, error);
                if (error is PushException)
                    Assert.Equal(PushException.ErrorCodeType.EndpointNotValid, ((PushException)error).StatusCode);
            }
        }

        [Fact]
        public void Headers_AreKeptPerHostAndSeededFromTheConfig()
        {
            var publisher = new PushPublisher();
            var other = new Uri("http://push.test/send");

            Assert.Equal(new[] { "Authorization: key=test" }, publisher.GetHeaders(new Uri("http://127.0.0.1:8090/push/1")));
            Assert.Empty(publisher.GetHeaders(other));
            publisher.AddHeader(other, "X-One: 1");
            publisher.AddHeader(new Uri("http://push.test/other"), "X-Two: 2");
            // Headers added under two paths of push.test come back as one list, so they are kept
            // per host.
            Assert.Equal(new[] { "X-One: 1", "X-Two: 2" }, publisher.GetHeaders(other));
            publisher.RemoveHeader(other, "X-One: 1");
            Assert.Equal(new[] { "X-Two: 2" }, publisher.GetHeaders(other));
            // Without a header argument, every header of the host is dropped.
            Assert.True(publisher.RemoveHeader(other));
            Assert.Empty(publisher.GetHeaders(other));
            // A relative Uri has no host to key on.
            Assert.Throws<ArgumentException>(() => publisher.AddHeader(new Uri("/send", UriKind.Relative), "X-One: 1"));
        }

        [Fact]
        public void WebEncoder_UsesTheUrlAlphabetWithoutPadding()
        {
            var bytes = new byte[] { 0xFB, 0xFF, 0xBF };
            // Standard Base64 of FB FF BF is "+/+/"; the URL alphabet swaps + for - and / for _.
            Assert.Equal("-_-_", WebEncoder.Base64UrlEncode(bytes));
            Assert.Equal(bytes, WebEncoder.Base64UrlDecode("-_-_"));
            // One byte encodes to two characters once its "==" padding is dropped.
            Assert.Equal(new byte[] { 0xFB }, WebEncoder.Base64UrlDecode("-w"));
            // Five characters leave one spare character, a length no byte count produces.
            Assert.Throws<ArgumentException>(() => WebEncoder.Base64UrlDecode("-_-_-"));
        }

        static AsymmetricCipherKeyPair NewKeyPair()
        {
            var curve = NistNamedCurves.GetByName("P-256");
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H), new SecureRandom()));
            return generator.GenerateKeyPair();
        }

        /// <summary>
        /// Uncompressed point: 65 bytes for P-256 (0x04, X, Y), the form p256dh takes.
        /// </summary>
        static byte[] PublicKey(AsymmetricCipherKeyPair keys)
        {
            return ((ECPublicKeyParameters)keys.Public).Q.GetEncoded(false);
        }

        // The receiver's side of the aesgcm content encoding, as a browser decrypts a push message
        static string Decrypt(AsymmetricCipherKeyPair receiver, PushService.Received request)
        {
            var crypto = request.Headers["Crypto-Key"];
            var encryption = request.Headers["Encryption"];
            // The rest of each header after "dh=" and "salt=" is read as Base64url.
            var senderKey = WebEncoder.Base64UrlDecode(crypto.Substring(crypto.IndexOf("dh=") + 3));
            var salt = WebEncoder.Base64UrlDecode(encryption.Substring(encryption.IndexOf("salt=") + 5));

            var domain = ((ECPublicKeyParameters)receiver.Public).Parameters;
            var agreement = new ECDHBasicAgreement();
            agreement.Init(receiver.Private);
            // Left-padded to 32 bytes, the P-256 field size Encryptor gets from GetFieldSize, so
            // both sides derive the same key.
            var shared = BigIntegers.AsUnsignedByteArray(32, agreement.CalculateAgreement(new ECPublicKeyParameters(domain.Curve.DecodePoint(senderKey), domain)));
            var ikm = Encryptor.Hkdf(Auth, shared, Encoding.ASCII.GetBytes("Content-Encoding: auth\0"), 32);
            // {0, 65} is each key's big-endian length; the receiver's key comes first, as in
            // Encryptor.
            var context = Arrays.ConcatenateAll(Encoding.ASCII.GetBytes("P-256\0"), new byte[] { 0, 65 }, PublicKey(receiver), new byte[] { 0, 65 }, senderKey);
            var key = Encryptor.Hkdf(salt, ikm, Arrays.Concatenate(Encoding.ASCII.GetBytes("Content-Encoding: aesgcm\0"), context), 16);
            var nonce = Encryptor.Hkdf(salt, ikm, Arrays.Concatenate(Encoding.ASCII.GetBytes("Content-Encoding: nonce\0"), context), 12);

            var cipher = new GcmBlockCipher(new AesEngine());
            cipher.Init(false, new AeadParameters(new KeyParameter(key), 128, nonce));
            // Decrypting, the output is the body less its 16-byte tag; DoFinal throws if the tag
            // does not match.
            var plain = new byte[cipher.GetOutputSize(request.Body.Length)];
            cipher.DoFinal(plain, cipher.ProcessBytes(request.Body, 0, request.Body.Length, plain, 0));
            // Encryptor writes two zero bytes, so for "Hello, wörld" (13 UTF-8 bytes) the 15-byte
            // plaintext has padding 0 and the text spans bytes 2 to 14.
            var padding = plain[0] << 8 | plain[1];
            return Encoding.UTF8.GetString(plain, 2 + padding, plain.Length - 2 - padding);
        }
    }
}
