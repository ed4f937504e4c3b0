namespace ChatApp.Server.Services;



using System.Security.Cryptography;



/// <summary>

/// Server secrets persisted as key files in the data folder:

/// the JWT signing key and the at-rest file encryption key.

/// </summary>

public class KeyStore

{

	public byte[] JwtKey { get; }

	public byte[] FileKey { get; }



	public KeyStore(StoragePaths paths)

	{

		JwtKey = LoadOrCreate(Path.Combine(paths.Root, "jwt.key"));

		FileKey = LoadOrCreate(Path.Combine(paths.Root, "files.key"));

	}



	private static byte[] LoadOrCreate(string path)

	{

		// An existing file is reused as-is; losing it invalidates issued tokens and stored files.
		if (File.Exists(path)) return Convert.FromBase64String(File.ReadAllText(path).Trim());

		// A missing file gets a new random 32-byte key.
		var key = RandomNumberGenerator.GetBytes(32);

		File.WriteAllText(path, Convert.ToBase64String(key));

		return key;

	}

}
