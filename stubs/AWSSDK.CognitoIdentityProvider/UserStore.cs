// Part of the stand-in for the Cognito user pool (AWSSDK.CognitoIdentityProvider): the pool's users, kept
// in one JSON file under LocalApplicationData so they survive restarts. Confirmation and password reset
// codes are written into the user's entry there (and printed) in place of an e-mail.
using System.Security.Cryptography;
using System.Text.Json;

namespace Amazon.CognitoIdentityProvider;

internal sealed class StoredUser
{
    public string Username { get; set; }

    public string Sub { get; set; }

    public string PasswordSalt { get; set; }

    public string PasswordHash { get; set; }

    public bool Confirmed { get; set; }

    public Dictionary<string, string> Attributes { get; set; } = new Dictionary<string, string>();

    public string ConfirmationCode { get; set; }

    public DateTime ConfirmationCodeIssuedUtc { get; set; }

    public string PasswordResetCode { get; set; }

    public DateTime PasswordResetCodeIssuedUtc { get; set; }

    /// <summary>Refresh tokens issued at sign-in, with the time (UTC) each stops being valid.</summary>
    public Dictionary<string, DateTime> RefreshTokens { get; set; } = new Dictionary<string, DateTime>();

    public void SetPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        PasswordSalt = Convert.ToBase64String(salt);
        PasswordHash = Convert.ToBase64String(Hash(password, salt));
    }

    public bool HasPassword(string password) =>
        password != null && CryptographicOperations.FixedTimeEquals(Hash(password, Convert.FromBase64String(PasswordSalt)), Convert.FromBase64String(PasswordHash));

    static byte[] Hash(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
}

internal static class UserStore
{
    static readonly object gate = new object();

    public static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "cognito-users.json");

    public static T Read<T>(Func<List<StoredUser>, T> read)
    {
        lock (gate)
            return read(Load());
    }

    /// <summary>
    /// Runs the change on the stored users and saves them; a change that throws saves nothing.
    /// </summary>
    public static T Change<T>(Func<List<StoredUser>, T> change)
    {
        lock (gate)
        {
            var users = Load();
            var result = change(users);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(users, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, FilePath, true);
            return result;
        }
    }

    public static StoredUser Find(List<StoredUser> users, string username) =>
        users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A six-digit code, as an e-mail from the pool would carry; it goes to the console and stays in the store.
    /// </summary>
    public static string NewCode(StoredUser user, string purpose)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        user.Attributes.TryGetValue("email", out var email);
        Console.WriteLine($"Cognito stand-in: {purpose} code for {user.Username} <{email}>: {code} (kept in {FilePath})");
        return code;
    }

    static List<StoredUser> Load() =>
        File.Exists(FilePath) ? JsonSerializer.Deserialize<List<StoredUser>>(File.ReadAllText(FilePath)) ?? new List<StoredUser>() : new List<StoredUser>();
}
