/*
 * Hashes passwords with PBKDF2-SHA256 into one self-describing string and checks candidates
 * against it. Because the stored string carries its own iteration count and salt, Verify also
 * accepts hashes made with a different count.
 */
namespace ChatApp.Server.Services;



using System.Security.Cryptography;


using ChatApp.Shared;



/// <summary>PBKDF2-SHA256 password hashing.</summary>

public static class PasswordHasher

{

	private const int Iterations = 100_000;



	public static string Hash(string password)

	{

		var salt = RandomNumberGenerator.GetBytes(16);

		var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);

		// The format is v1.<iterations>.<salt Base64>.<hash Base64>; a 16-byte salt gives 24
		// Base64 characters and a 32-byte hash gives 44.
		return $"v1.{Iterations}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(hash)}";

	}



	public static bool Verify(string password, string stored)

	{

		var parts = stored.Split('.');

		// A string with any other shape returns false, but a non-numeric count or invalid Base64
		// in the later parts throws instead.
		if (parts.Length != 4 || parts[0] != "v1") return false;

		var iters = int.Parse(parts[1]);

		var salt = Convert.FromBase64String(parts[2]);

		var hash = Convert.FromBase64String(parts[3]);

		var computed = Rfc2898DeriveBytes.Pbkdf2(password, salt, iters, HashAlgorithmName.SHA256, hash.Length);

		// The candidate is derived at the stored hash's length, so the fixed-time comparison works
		// on equal-length buffers.
		return CryptographicOperations.FixedTimeEquals(computed, hash);

	}



	/// <summary>Validates a password against the rules. Returns null if ok, error string otherwise.</summary>

	public static string? Validate(string? password)

	{

		return InputRules.Password(password);

	}



}
