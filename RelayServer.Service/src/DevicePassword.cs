using System.Security.Cryptography;

namespace RelayServer.Service;

/// <summary>Device password verifiers (PBKDF2-SHA256) and passwords that read out easily over the phone.</summary>
public static class DevicePassword
{
    private const int Iterations = 100_000;
    /// <summary>Lower-case letters and digits without the look-alikes 0/o, 1/l/i.</summary>
    private const string Dictatable = "abcdefghjkmnpqrstuvwxyz23456789";

    public static (string Hash, string Salt, int Iterations) Create(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return (Convert.ToBase64String(Derive(password, salt, Iterations)), Convert.ToBase64String(salt), Iterations);
    }

    /// <summary>Compares in fixed time, so the time taken tells nothing about the stored hash.</summary>
    public static bool Verify(string password, string hash, string salt, int iterations) =>
        CryptographicOperations.FixedTimeEquals(
            Derive(password, Convert.FromBase64String(salt), iterations), Convert.FromBase64String(hash));

    public static string GenerateDictatable(int length) => RandomNumberGenerator.GetString(Dictatable, length);

    private static byte[] Derive(string password, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, 32);
}
