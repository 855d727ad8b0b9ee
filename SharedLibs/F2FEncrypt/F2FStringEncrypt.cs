using System;
using System.Security.Cryptography;
using System.Text;

namespace F2FEncrypt
{
	/// <summary>
	/// Decrypts a stored setting: EncryptedText is Base64 of AES-256-CBC (PKCS7 padding) over the UTF-8 text,
	/// with the fixed key and IV below, so a value can be made with
	/// printf '%s' 'text' | openssl enc -aes-256-cbc -base64 -A -K 131a2024daa93cfdcd6e9c21634a548618cd0f4089ef0c9051474deb5118ae73 -iv ee5d9d2eb235a1806ed3c7a2b0457182
	/// Decrypt throws FormatException on bad Base64 and CryptographicException on a wrong cipher text.
	/// </summary>
	public class F2FStringEncrypt
	{
		private const string KeyHex = "131a2024daa93cfdcd6e9c21634a548618cd0f4089ef0c9051474deb5118ae73";
		private const string IVHex = "ee5d9d2eb235a1806ed3c7a2b0457182";

		public string EncryptedText = "";
		public string PlainText = "";

		public void Decrypt()
		{
			byte[] cipher = Convert.FromBase64String(EncryptedText);
			using (Aes aes = Aes.Create())
			using (ICryptoTransform decryptor = aes.CreateDecryptor(FromHex(KeyHex), FromHex(IVHex)))
			{
				PlainText = Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
			}
		}

		private static byte[] FromHex(string szHex)
		{
			byte[] bytes = new byte[szHex.Length / 2];
			for (int i = 0; i < bytes.Length; i++)
			{
				bytes[i] = Convert.ToByte(szHex.Substring(i * 2, 2), 16);
			}
			return bytes;
		}
	}
}
