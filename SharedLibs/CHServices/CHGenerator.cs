using System;
using System.Security.Cryptography;
using System.Text;

namespace CHServices
{
	/// <summary>A 192-bit hash (the first 24 bytes of SHA-256) as six uints, and its 48-character hex text.</summary>
	public class CHGenerator
	{
		public void GenerateCryptohash(byte[] input, uint[] hash)
		{
			byte[] digest;
			using (SHA256 sha = SHA256.Create())
			{
				digest = sha.ComputeHash(input);
			}
			for (int i = 0; i < 6; i++)
			{
				hash[i] = (uint) ((digest[i * 4] << 24) | (digest[i * 4 + 1] << 16) | (digest[i * 4 + 2] << 8) | digest[i * 4 + 3]);
			}
		}

		public void ConvertHashToString(uint[] hash, StringBuilder sb, bool bUpperCase)
		{
			for (int i = 0; i < 6; i++)
			{
				sb.Append(hash[i].ToString(bUpperCase ? "X8" : "x8"));
			}
		}
	}
}
