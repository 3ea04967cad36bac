using System.Security.Cryptography;
using System.Text.Json;
using CalteMex.Storage;
using FreePreview;

namespace CalteMex.Security;

/// <summary>
/// The user database (users.json in the Security root). Passwords are kept only as salted
/// PBKDF2-SHA256 hashes with the iteration count stored beside them.
/// </summary>
public sealed class CalteMexUserStore
{
    private const int SaltLength = 16;
    private const int HashLength = 32;
    private const int DefaultIterations = 210000;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>Null uses the configured shared user database.</summary>
    public CalteMexUserStore(string? filePath = null)
    {
        FilePath = string.IsNullOrWhiteSpace(filePath) ? CalteMexStoragePaths.UserDatabasePath : Path.GetFullPath(filePath);
    }

    public string FilePath { get; }

    /// <summary>A missing or blank file holds no users; a damaged one throws.</summary>
    public List<CalteMexUser> LoadUsers()
    {
        if (!SharedJsonFileStore.TryReadText(FilePath, out string? json, true) || string.IsNullOrWhiteSpace(json))
            return new List<CalteMexUser>();
        UserStoreDocument document = JsonSerializer.Deserialize<UserStoreDocument>(json!, JsonOptions) ?? new UserStoreDocument();
        return document.Users ?? new List<CalteMexUser>();
    }

    public void SaveUsers(IEnumerable<CalteMexUser> users)
    {
        ArgumentNullException.ThrowIfNull(users);
        var list = users.ToList();
        if (list.GroupBy(user => user.UserId, StringComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1))
            throw new InvalidOperationException("Each CalteMex user id must be unique.");
        var document = new UserStoreDocument { Users = list };
        SharedJsonFileStore.WriteJsonText(FilePath, JsonSerializer.Serialize(document, JsonOptions), true, true);
    }

    public static CalteMexUser CreateUser(string userId, string password, bool isAdministrator)
    {
        if (string.IsNullOrWhiteSpace(userId))
            throw new ArgumentException("A user id is required.", nameof(userId));
        var user = new CalteMexUser { UserId = userId.Trim(), IsAdministrator = isAdministrator };
        SetPassword(user, password);
        return user;
    }

    public static void SetPassword(CalteMexUser user, string password)
    {
        ArgumentNullException.ThrowIfNull(user);
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException("A password is required.", nameof(password));
        byte[] salt = new byte[SaltLength];
        using (var random = RandomNumberGenerator.Create())
            random.GetBytes(salt);
        user.PasswordIterations = DefaultIterations;
        user.PasswordSaltBase64 = Convert.ToBase64String(salt);
        user.PasswordHashBase64 = Convert.ToBase64String(Hash(password, salt, user.PasswordIterations));
        user.ModifiedUtc = DateTime.UtcNow;
    }

    public static bool VerifyPassword(CalteMexUser user, string password)
    {
        ArgumentNullException.ThrowIfNull(user);
        if (password == null || user.PasswordIterations <= 0)
            return false;
        try
        {
            byte[] salt = Convert.FromBase64String(user.PasswordSaltBase64);
            byte[] expected = Convert.FromBase64String(user.PasswordHashBase64);
            if (salt.Length == 0 || expected.Length == 0)
                return false;
            byte[] actual = Hash(password, salt, user.PasswordIterations, expected.Length);
            int difference = 0;
            for (int i = 0; i < expected.Length; i++)
                difference |= expected[i] ^ actual[i];
            return difference == 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static byte[] Hash(string password, byte[] salt, int iterations, int length = HashLength)
    {
        using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256);
        return pbkdf2.GetBytes(length);
    }
}
