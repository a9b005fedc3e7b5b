using System;
using System.Linq;

namespace Renrilio.Torravo.WebToolkit.Jobs
{
    /// <summary>
    /// Decodes a base64 string in slices of up to 5000 characters, so callers can consume large
    /// payloads piece by piece.
    /// </summary>
    public class Base64DecoderStream
    {
        /// <summary>
        /// The Base64-encoded string we are going to extract pieces from
        /// </summary>
        private string source;

        /// <summary>
        /// The position within the source string from which we will extract next
        /// piece.
        /// </summary>
        private long position;

        /// <summary>
        /// Initializes a new instance of the Base64DecoderStream class.
        /// </summary>
        /// <param name="source"></param>
        public Base64DecoderStream(string source)
        {
            this.source = source;
        }

        /// <summary>
        /// Decodes a portion of the base64 string.
        /// </summary>
        /// <returns>decoded data</returns>
        public byte[] GetNext()
        {
            // 5000 is a multiple of 4, so every full slice is valid base64 by itself. For example,
            // a 12000-character source decodes as 5000, 5000 and 2000 characters. After the end,
            // each call returns an empty array.
            int count = source.Length - (int)position;
            int portionLength = count < 5000 ? count : 5000;
            byte[] decoded = new byte[0];
            if (position < source.Length)
            {
                decoded = Convert.FromBase64String(source.Substring((int)position, portionLength));
                position += portionLength;
            }
            return decoded;
        }
    }
}
