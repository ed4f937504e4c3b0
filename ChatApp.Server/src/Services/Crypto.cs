namespace ChatApp.Server.Services;



using System.Security.Cryptography;



/// <summary>AES-256-CTR, composable per block (IV = 8-byte random nonce ++ 8-byte block counter).</summary>

public static class AesCtr

{

	/// <summary>XORs data in place with the keystream starting at a global byte offset in the file.</summary>

	public static void Transform(byte[] key, byte[] iv, long offset, Span<byte> data)

	{

		if (data.Length == 0) return;

		// Example: offset 20 gives startBlock 1 and innerOffset 4; 30 bytes then span (4+30+15)/16
		// = 3 blocks.
		var startBlock = offset / 16;

		var innerOffset = (int)(offset % 16);

		var blockCount = (innerOffset + data.Length + 15) / 16;

		var buffer = new byte[blockCount * 16];

		// The counter starts from the IV's last 8 bytes, and each block adds its absolute index,
		// so any offset decrypts independently.
		var counterBase = BitConverter.ToUInt64(iv, 8);

		for (var i = 0; i < blockCount; i++)

		{

			var block = buffer.AsSpan(i * 16, 16);

			iv.AsSpan(0, 8).CopyTo(block);

			BitConverter.TryWriteBytes(block[8..], counterBase + (ulong)startBlock + (ulong)i);

		}

		using var aes = Aes.Create();

		aes.Key = key;

		// ECB over counter blocks with no padding produces the CTR keystream; the buffer is always
		// a multiple of 16.
		var keystream = aes.EncryptEcb(buffer, PaddingMode.None);

		// Skip innerOffset keystream bytes so data aligns with its position inside the first
		// block.
		for (var i = 0; i < data.Length; i++) data[i] ^= keystream[innerOffset + i];

	}

}



public static class Hashing

{

	public static string Sha256Hex(string s) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s)));

}
