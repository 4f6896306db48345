/*
 * Keeps the organisation's name and its user accounts in one JSON file, read on first access and
 * rewritten in full after every change. Each password is stored as a random 16-byte salt and a
 * 32-byte PBKDF2-SHA256 key. Each user also records its own iteration count, so an old hash still
 * verifies if the default count changes. Demoting, locally disabling or deleting an Admin first
 * requires another enabled Admin to exist. A disable set by an owner command can only be lifted by
 * another owner command.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DirectPay.Services;

/// <summary>
/// Organisation users and roles. An organisation has one Admin (created on
/// first run) who manages users, and any number of Users who sign in and take
/// payments. Stored as PBKDF2-SHA256 hashes (210,000 iterations). All
/// users share one Fire account so the payment history is organisation-wide.
/// </summary>
sealed class AppUser
{
    /// <summary>
    /// A random GUID written as 32 hex digits with no hyphens; console commands find the user by
    /// this value, not by username.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Username { get; set; } = "";
    public UserRole Role { get; set; } = UserRole.User;
    /// <summary>
    /// Local time; sync converts it to UTC before sending.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string Salt { get; set; } = "";
    public string Hash { get; set; } = "";

    /// <summary>
    /// SignIn checks this only after the password matches, so the Disabled result is returned only
    /// to someone who entered the right password.
    /// </summary>
    public bool Disabled { get; set; }

    /// <summary>Set when the owner disables this user remotely; the organisation cannot re-enable them from here.</summary>
    public bool DisabledByOwner { get; set; }
    public bool MustChangePassword { get; set; }
    public DateTime? LastSignIn { get; set; }

    /// <summary>PBKDF2 work factor for this user's <see cref="Hash"/>.</summary>
    public int Iterations { get; set; }

    [JsonIgnore] public bool IsAdmin => Role == UserRole.Admin;
    [JsonIgnore] public string RoleName => Role == UserRole.Admin ? "Admin" : "User";
}

static class UserStore
{
    /// <summary>
    /// Every new or changed password is hashed with this count. Existing users keep their stored
    /// count until their password is next set.
    /// </summary>
    private const int Iterations = 210_000;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private sealed class Data
    {
        public string OrganisationName { get; set; } = "";
        public List<AppUser> Users { get; set; } = [];
    }

    private static Data? _data;
    /// <summary>
    /// Loads once and then serves the cached instance, so later changes to the file on disk are not
    /// reread.
    /// </summary>
    private static Data D => _data ??= Load();

    /// <summary>
    /// Becomes true as soon as any user exists, which makes CreateOrganisation throw from then on.
    /// </summary>
    public static bool IsSetUp => D.Users.Count > 0;
    public static string OrganisationName => D.OrganisationName;
    public static IReadOnlyList<AppUser> Users => D.Users;

    // ---- First-run setup -------------------------------------------------

    public static AppUser CreateOrganisation(string organisationName, string adminUsername, string password)
    {
        if (IsSetUp) throw new InvalidOperationException("The organisation is already set up.");
        D.OrganisationName = organisationName.Trim();
        var admin = NewUser(adminUsername, UserRole.Admin, password);
        D.Users.Add(admin);
        Save();
        return admin;
    }

    public static void RenameOrganisation(string name)
    {
        D.OrganisationName = name.Trim();
        Save();
    }

    // ---- Sign in ---------------------------------------------------------

    public static SignInResult SignIn(string username, string password, out AppUser? user)
    {
        user = null;
        var found = Find(username);
        // Unknown username burns the same PBKDF2 time as a wrong password, so
        // timing can't be used to enumerate usernames.
        var salt = found == null ? new byte[16] : Convert.FromBase64String(found.Salt);
        // With an unknown username this hashes against an all-zero salt at the default count. The
        // `found == null` test then short-circuits to InvalidCredentials without comparing.
        var attempt = Derive(password, salt, found?.Iterations ?? Iterations);
        if (found == null || !CryptographicOperations.FixedTimeEquals(attempt, Convert.FromBase64String(found.Hash)))
            return SignInResult.InvalidCredentials;
        if (found.Disabled) return SignInResult.Disabled;

        // Recorded and saved only after a successful, enabled sign-in.
        found.LastSignIn = DateTime.Now;
        Save();
        user = found;
        return SignInResult.Success;
    }

    /// <summary>Checks the given password against an already-signed-in user (used by the click-to-confirm dialog).</summary>
    public static bool CheckPassword(AppUser user, string password) =>
        CryptographicOperations.FixedTimeEquals(
            Derive(password, Convert.FromBase64String(user.Salt), user.Iterations),
            Convert.FromBase64String(user.Hash));

    // ---- Manage users (admin) -------------------------------------------

    /// <summary>Changes the signed-in user's own password on this device.</summary>
    public static void SetPassword(AppUser user, string password, bool mustChangePassword)
    {
        // Draws a fresh salt and moves the hash to the current iteration count.
        ApplyPassword(user, password);
        user.MustChangePassword = mustChangePassword;
        Save();
    }

    public static AppUser AddUser(string username, UserRole role, string temporaryPassword)
    {
        // Find trims the name and ignores case, so "Anna " and "anna" count as duplicates.
        if (Find(username) != null) throw new InvalidOperationException($"A user called \"{username.Trim()}\" already exists.");
        var user = NewUser(username, role, temporaryPassword, mustChangePassword: true);
        D.Users.Add(user);
        Save();
        return user;
    }

    public static void SetRole(AppUser user, UserRole role)
    {
        // The check runs before the change, so a failed demotion leaves the role as it was.
        if (user.IsAdmin && role != UserRole.Admin) EnsureAnotherActiveAdmin(user);
        user.Role = role;
        Save();
    }

    /// <summary>byOwner: only set from a console command, so the owner can undo their own disable even after signing in themselves.</summary>
    public static void SetDisabled(AppUser user, bool disabled, bool byOwner = false)
    {
        if (!byOwner)
        {
            if (!disabled && user.DisabledByOwner)
                throw new InvalidOperationException($"{user.Username} was disabled by {Vendor.Name}. Contact them to re-enable this user.");
            if (disabled && user.IsAdmin) EnsureAnotherActiveAdmin(user);
        }
        user.Disabled = disabled;
        // If the owner disables a user, both flags become true. If the user is then disabled again
        // locally, the owner flag stays true. A local disable of a normal user leaves it false,
        // and any enable clears it.
        user.DisabledByOwner = disabled && (byOwner || user.DisabledByOwner);
        Save();
    }

    public static void RequirePasswordChange(AppUser user)
    {
        user.MustChangePassword = true;
        Save();
    }

    public static void Delete(AppUser user)
    {
        if (user.IsAdmin) EnsureAnotherActiveAdmin(user);
        D.Users.Remove(user);
        Save();
    }

    public static AppUser? Find(string username) =>
        D.Users.FirstOrDefault(u => string.Equals(u.Username, username.Trim(), StringComparison.OrdinalIgnoreCase));

    private static void EnsureAnotherActiveAdmin(AppUser user)
    {
        // ReferenceEquals keeps the user being changed out of the count. With two Admins where one
        // is already disabled, demoting, disabling or deleting the other throws.
        if (!D.Users.Any(u => !ReferenceEquals(u, user) && u.IsAdmin && !u.Disabled))
            throw new InvalidOperationException("There must always be at least one active Admin.");
    }

    private static AppUser NewUser(string username, UserRole role, string password, bool mustChangePassword = false)
    {
        var user = new AppUser { Username = username.Trim(), Role = role, MustChangePassword = mustChangePassword };
        ApplyPassword(user, password);
        return user;
    }

    private static void ApplyPassword(AppUser user, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        user.Salt = Convert.ToBase64String(salt);
        user.Hash = Convert.ToBase64String(Derive(password, salt, Iterations));
        user.Iterations = Iterations;
    }

    private static byte[] Derive(string password, byte[] salt, int iterations)
    {
        using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256);
        // The 32 bytes requested must match the length of the stored hash, or FixedTimeEquals
        // returns false.
        return pbkdf2.GetBytes(32);
    }

    // ---- Persistence ----------------------------------------------------

    private static Data Load()
    {
        if (File.Exists(AppPaths.UsersFile))
            return JsonSerializer.Deserialize<Data>(File.ReadAllText(AppPaths.UsersFile), JsonOptions) ?? new Data();

        // First run after upgrading from v1, which had a single user.json.
        if (File.Exists(AppPaths.LegacyUserFile))
        {
            try
            {
                var legacy = JsonSerializer.Deserialize<AppUser>(File.ReadAllText(AppPaths.LegacyUserFile), JsonOptions);
                // A legacy record is migrated only if it has a username. It is made Admin and
                // given a placeholder organisation name. The new file is written before the old
                // one is deleted.
                if (legacy != null && legacy.Username.Length > 0)
                {
                    legacy.Role = UserRole.Admin;
                    var migrated = new Data { OrganisationName = "My Organisation", Users = { legacy } };
                    Save(migrated);
                    File.Delete(AppPaths.LegacyUserFile);
                    return migrated;
                }
            }
            catch (JsonException) { }
        }

        return new Data();
    }

    private static void Save() => Save(D);

    /// <summary>
    /// Writes the whole data set each time, indented, with roles stored as names rather than
    /// numbers.
    /// </summary>
    private static void Save(Data data) =>
        File.WriteAllText(AppPaths.UsersFile, JsonSerializer.Serialize(data, JsonOptions));
}
