/*
 * Encodes a string reversibly and decodes it back: EncodeString turns each UTF-8 byte into a
 * decimal number offset by an entry of the _encoder table, starting at a random position, and
 * DecodeString reverses that. The starting position comes from the Next method and is stored as
 * the last '!'-separated field. Both methods repeat the table so that every offset position they
 * read is in range.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Security.Cryptography;

namespace CORE.Encryption
{


    public sealed class TK5Cryptography
    {


        /// <summary>
        /// try to decode value produced by the EncodeString method
        /// return original string, if any error occur
        /// </summary>
        public static string DecodeString(string value)
        {
            if (string.IsNullOrEmpty(value)) { return string.Empty; }
            string unencoded = string.Empty;
            try
            {
                // Only strings with a leading '!' are decoded; any other input leaves unencoded
                // empty, so the method returns it unchanged.
                if (value.StartsWith("!"))
                {
                    UTF8Encoding enc = new UTF8Encoding();
                    // With the leading '!', Split yields an empty first element, then one number
                    // per byte in reverse order, then the start offset as the last element.
                    string[] invalues = value.Split('!');
                    int loadfrom = -1;
                    int max = invalues.Length - 1;
                    int ccount = -1;
                    // A non-numeric trailer parses as 0, so only a negative offset is rejected
                    // here.
                    int.TryParse(invalues[max], out loadfrom);
                    if (loadfrom < 0) { return string.Empty; }
                    List<int> encoder = new List<int>();
                    encoder.AddRange(_encoder);
                    // The table is repeated until it holds more entries than the input has
                    // characters plus 100. A parsed offset beyond that throws, and the catch
                    // returns an empty string.
                    int minimumLen = value.Length + 100;
                    while (minimumLen > encoder.Count)
                    {
                        encoder.AddRange(_encoder);
                    }
                    List<byte> decodedBytes = new List<byte>();
                    // Walks from the field before the offset back to the start, which restores the
                    // original byte order because EncodeString prepends each byte.
                    for (int i = max - 1; i >= 0; i += -1)
                    {
                        ccount++;
                        if (invalues[i] == string.Empty) { continue; }
                        // A difference outside 0..255 makes Convert.ToByte throw, so malformed
                        // input decodes to an empty string.
                        decodedBytes.Add(Convert.ToByte(Convert.ToInt32(invalues[i]) - encoder[loadfrom + ccount]));
                    }
                    unencoded = enc.GetString(decodedBytes.ToArray());
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
            // A decode that yields no text returns the input instead.
            if (string.IsNullOrEmpty(unencoded)) { return value; }
            return unencoded;
        }




        #region encoder



        /// <summary>
        /// produce secure random string in closed format, which can merge with any other string
        /// but the output must be processed by TK5Cryptography.DecodeString method to return original string
        /// if returned string start with ! character
        /// </summary>
        public static string EncodeString(string value)
        {
            if (value == string.Empty) { return string.Empty; }
            UTF8Encoding enc = new UTF8Encoding();
            Byte[] bytes = enc.GetBytes(value);
            //--- make delay for correct random seed
            Thread.Sleep(1);
            // Next treats maxValue as exclusive, so the offset is 0..98. Together with
            // bytes.Length+100 below, this keeps every encoder index in range.
            int loadfrom = Next(0, 99);
            //system where is loading code from begin
            string encoded = "!" + loadfrom.ToString();
            int ccount = -1;
            List<int> encoder = new List<int>();
            encoder.AddRange(_encoder);
            int minimumLen = bytes.Length + 100;
            while (minimumLen > encoder.Count)
            {
                encoder.AddRange(_encoder);
            }
            foreach (Byte abyte in bytes)
            {
                ccount++;
                // Prepending puts the last byte first. For bytes b0,b1 and offset L the result is
                // "!(b1+e[L+1])!(b0+e[L])!L".
                encoded = "!" + Convert.ToString(abyte + encoder[loadfrom + ccount]) + encoded;
            }
            return encoded;
        }

        #endregion

        #region encoded
        #region rng




        private static RandomNumberGenerator _rng = RandomNumberGenerator.Create();
        private static Int32 Next(int minValue, int maxValue)
        {
            if (minValue > maxValue) { throw new ArgumentOutOfRangeException("minValue"); }
            if (minValue == maxValue) { return minValue; }
            Int64 diff = maxValue - minValue;
            byte[] ArrayData = new byte[4];
            // 0 .. UInt32.MaxValue 
            while (true)
            {
                _rng.GetBytes(ArrayData);

                UInt32 rand = BitConverter.ToUInt32(ArrayData, 0);

                const Int64 max = (1 + (Int64)UInt32.MaxValue);
                // Values of rand at or above max - remainder are redrawn, so each result in
                // [minValue, maxValue) is equally likely.
                Int64 remainder = max % diff;

                // 0, 1, ..., remainder - 1, remainder, ..., max - 1
                if (rand < max - remainder)
                    return (Int32)(minValue + (rand % diff));
            }
        }

        #endregion
        private static int[] _encoder = new int[]
        {
            153, 75, 194, 183, 84, 52, 166, 98, 204, 111, 226, 10, 54, 190, 238, 137, 200, 16, 214, 106, 190, 226, 90, 9, 172, 68, 248, 93, 66, 127, 103, 143, 109, 125, 254, 248, 103, 123, 85, 166, 72, 255, 238, 66, 26, 160, 194, 240, 23, 224, 185, 205, 59, 120, 158, 199, 85, 224, 46, 245, 84, 238, 73, 141, 88, 230, 62, 95, 80, 215, 180, 179, 141, 65, 34, 66, 59, 131, 166, 133, 56, 105, 133, 45, 218, 192, 244, 124, 183, 233, 175, 167, 34, 160, 154, 131, 72, 79, 174, 110,
            153, 75, 194, 183, 84, 52, 166, 98, 204, 111, 226, 10, 54, 190, 238, 137, 200, 16, 214, 106, 190, 226, 90, 9, 172, 68, 248, 93, 66, 127, 103, 143, 109, 125, 254, 248, 103, 123, 85, 166, 72, 255, 238, 66, 26, 160, 194, 240, 23, 224, 185, 205, 59, 120, 158, 199, 85, 224, 46, 245, 84, 238, 73, 141, 88, 230, 62, 95, 80, 215, 180, 179, 141, 65, 34, 66, 59, 131, 166, 133, 56, 105, 133, 45, 218, 192, 244, 124, 183, 233, 175, 167, 34, 160, 154, 131, 72, 79, 174, 110
        };


        #endregion
    }
}
