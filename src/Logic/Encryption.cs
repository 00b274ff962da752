/*
 * Turns text into Base64 AES ciphertext and back, using either a passed key or the shared setting.
 * Both directions shape the key the same way and use the same fixed initialisation vector, so
 * Encrypt output only comes back through Decrypt with the same key. Null characters are removed on
 * both sides.
 */
using System.Text;
using System.Security.Cryptography;
using Fast.Shared;

namespace Fast.Logic
{
    public static class Encryption
    {
        #region Constants 

        // The "EncryptionKey" setting, which the start reads.
        private static string commonKey => ProgramShared.EncryptionKey;

        #endregion

        public static string Encrypt(string vstrTextToBeEncrypted, string? key = null)
        {
            string vstrEncryptionKey = key ?? commonKey;
            byte[] bytValue;
            byte[] bytKey;
            byte[] bytEncrypted = [];
            byte[] InitVector = { 0x79, 0xF1, 0x0a, 0x01, 0x84, 0x4a, 0x0b, 0x27, 0xFF, 0x5b, 0x2d, 0x4e, 0x0e, 0xD3, 0x16, 0x3e };
            int intLength;
            int intRemaining;
            MemoryStream objMemoryStream = new MemoryStream();

            // Nulls are removed before encoding so they never enter the ciphertext, matching the
            // stripping Decrypt does on its output.
            vstrTextToBeEncrypted = StripNullCharacters(vstrTextToBeEncrypted);
            bytValue = Encoding.UTF8.GetBytes(vstrTextToBeEncrypted.ToCharArray());

            intLength = vstrEncryptionKey.Length;

            // Keys of 32 or more characters keep their first 32, and shorter ones get 'X'
            // appended, so a 20-character key gains 12 of them. ASCII encoding below turns any
            // non-ASCII character into '?', and the 32 bytes make an AES-256 key.
            if (intLength >= 32)
            {
                vstrEncryptionKey = vstrEncryptionKey.Substring(0, 32);
            }
            else
            {
                intLength = vstrEncryptionKey.Length;
                intRemaining = 32 - intLength;
                vstrEncryptionKey += new string('X', intRemaining);
            }

            bytKey = Encoding.ASCII.GetBytes(vstrEncryptionKey.ToCharArray());

            using Aes objCryptoProvider = Aes.Create();

            // Any exception here is swallowed, so bytEncrypted stays an empty array and the method
            // returns the Base64 of no bytes instead of throwing.
            try
            {
                CryptoStream objCryptoStream = new CryptoStream(objMemoryStream, objCryptoProvider.CreateEncryptor(bytKey, InitVector), CryptoStreamMode.Write);
                objCryptoStream.Write(bytValue, 0, bytValue.Length);

                // FlushFinalBlock writes the padded last block, and the memory stream only holds
                // the full ciphertext after it.
                objCryptoStream.FlushFinalBlock();

                bytEncrypted = objMemoryStream.ToArray();

                objMemoryStream.Close();
                objCryptoStream.Close();
            }
            catch { }

            return Convert.ToBase64String(bytEncrypted);
        }

        public static string Decrypt(string vstrStringToBeDecrypted, string? key = null)
        {
            string vstrDecryptionKey = key ?? commonKey;
            byte[] InitVector = { 0x79, 0xF1, 0x0a, 0x01, 0x84, 0x4a, 0x0b, 0x27, 0xFF, 0x5b, 0x2d, 0x4e, 0x0e, 0xD3, 0x16, 0x3e };
            using Aes objCryptoProvider = Aes.Create();
            // Text that is not valid Base64 throws a FormatException here, before any decryption.
            byte[] bytDataToBeDecrypted = Convert.FromBase64String(vstrStringToBeDecrypted);
            int intLength = vstrDecryptionKey.Length;
            int intRemaining;

            // Shapes the key exactly as Encrypt does; any difference would give a different key
            // and decryption would fail.
            if (intLength >= 32)
            {
                vstrDecryptionKey = vstrDecryptionKey.Substring(0, 32);
            }
            else
            {
                intLength = vstrDecryptionKey.Length;
                intRemaining = 32 - intLength;
                vstrDecryptionKey += new string('X', intRemaining);
            }

            byte[] bytKey = Encoding.ASCII.GetBytes(vstrDecryptionKey.ToCharArray());
            // One byte more than the ciphertext, which is never shorter than the decrypted text,
            // so the unused tail of the buffer stays zero.
            byte[] bytTextDecrypted = new byte[bytDataToBeDecrypted.Length + 1];

            MemoryStream objMemoryStream = new MemoryStream(bytDataToBeDecrypted);

            // The buffer is longer than the text, so the read stops at the end of the stream; a wrong
            // key or damaged data throws a CryptographicException.
            using (CryptoStream objCryptoStream = new CryptoStream(objMemoryStream, objCryptoProvider.CreateDecryptor(bytKey, InitVector), CryptoStreamMode.Read))
            {
                objCryptoStream.ReadAtLeast(bytTextDecrypted, bytTextDecrypted.Length, false);
            }

            // The zero bytes left at the end of the buffer decode to null characters, and
            // stripping them leaves only the original text.
            return StripNullCharacters(Encoding.UTF8.GetString(bytTextDecrypted));
        }

        /// <summary>
        /// <br>Name: StripNullCharacters </br>
        /// <br>Description: This function replaces any null character with empty.</br>
        /// </summary>  
        /// <param name="vstrStringWithNulls">String from which null are to be removed.(String)</param>
        /// <returns>
        ///     Success - String without nulls.(String)
        /// </returns>
        private static string StripNullCharacters(string vstrStringWithNulls)
        {
            string vstrStringWithoutNulls;
            vstrStringWithoutNulls = vstrStringWithNulls.Replace("\0", string.Empty);

            return vstrStringWithoutNulls;
        }


    }
}
