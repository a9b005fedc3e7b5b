using System;
using System.Security.Cryptography;

namespace Renrilio.Torravo.WebToolkit
{
	/// <summary>
	/// The class is used to generate a true random number.
	/// </summary>
	internal class SecureRandom
    {
        private readonly RNGCryptoServiceProvider _rng;

        #region Constructors

        /// <summary>
        /// Initialize SecureRandom.
        /// </summary>
        public SecureRandom()
        {
            _rng = new RNGCryptoServiceProvider();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Generates a positive random number.
        /// </summary>
        /// <returns></returns>
        public int Next()
        {
            // The upper bound is exclusive, so Int32.MaxValue itself is never returned.
            return Next(0, Int32.MaxValue);
        }

        /// <summary>
        /// Generates a positive random number within a specified range.
        /// </summary>
        /// <param name="low">Inclusive lower bound.</param>
        /// <param name="high">Exclusive upper bound.</param>
        /// <returns></returns>
        public int Next(int low, int high)
        {
            int result = 0;
            byte[] buffer = new byte[sizeof(uint)];
            // The difference is taken in long so wide ranges cannot overflow, such as low =
            // int.MinValue. Equal bounds make diff zero, and the division below then throws.
            long diff = (long)high - low;
            // This is the largest multiple of diff that does not exceed uint.MaxValue. Draws at or
            // above it are repeated so every remainder is equally likely. For example, diff = 10
            // gives rmax = 4294967290.
            long rmax = uint.MaxValue / diff * diff;
            uint num;
            do
            {
                _rng.GetBytes(buffer);
                num = BitConverter.ToUInt32(buffer, 0);
            } while (num >= rmax);
            result = (int)(low + num % diff);
            return result;
        }

        #endregion
    }
}
