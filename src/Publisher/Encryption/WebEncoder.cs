/*
 * Converts between byte arrays and URL-safe Base64, in which '-' and '_' replace '+' and '/' and
 * the trailing '=' padding is dropped. Each method swaps the alphabet and fixes the padding around
 * the framework's standard Base64 conversion.
 */
namespace ZendeRio.MQ.Publisher.Encryption
{
    using System;

    /// <summary>
    /// Provides helper methods that encode the Base64url data..
    /// </summary>
    class WebEncoder
    {
        /// <summary>
        /// Decodes a base64 URL string.
        /// </summary>
        /// <param name="val">The value.</param>
        /// <returns>The decoded byte[] value.</returns>
        /// <exception cref="T:System.ArgumentException">Illegal base64url string</exception>
        public static byte[] Base64UrlDecode(string val)
        {
            // Converting back to default Base64 encoding
            var output = val.Replace('-', '+'); //62nd char of encoding
            output = output.Replace('_', '/'); //63rd char of encoding

            // The missing padding is worked out from the length: "-w" becomes "+w", which has
            // length 2, so it gets "==", and "+w==" decodes to the single byte 0xFB.
            switch (output.Length % 4) //Pad with trailing '='s
            {
                case 0: break; // No pad chars in this case
                case 2: output += "=="; break; // Two pad chars
                case 3: output += "="; break; // One pad char
                // A remainder of 1 can never come from Base64 output, because a single leftover
                // character carries only six bits.
                default: throw new ArgumentException("Illegal base64url string!");
            }

            return Convert.FromBase64String(output); //Standard base64 decoder
        }

        /// <summary>Encodes the base64 URL string</summary>
        /// <param name="val">The value.</param>
        /// <returns>The base64 URL encoded string.</returns>
        public static string Base64UrlEncode(byte[] val)
        {
            // Standard Base64 puts '=' only at the end, so the first split segment holds all the
            // data. For example, byte 0xFB gives "+w==", then "+w", then "-w".
            return Convert.ToBase64String(val).Split('=')[0].Replace('+', '-').Replace('/', '_');
        }
    }
}
