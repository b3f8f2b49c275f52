/*
 * Looks up accounts in the database by trimmed username and checks or sets passwords through
 * PasswordHasher. LoginAsync stamps the sign-in time and puts the account into the shared
 * current-user context. CreateUserAsync refuses a taken username and writes an audit line naming
 * whoever is signed in.
 */
using Madrasati.Data;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Madrasati.Services.Security;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Madrasati.Services.Auth;

/// <summary>
/// Sign-in and the accounts' passwords, in the one hash format of <see cref="PasswordHasher"/>.
/// A successful sign-in becomes the current user.
/// </summary>
public class AuthService : IAuthService
{
    private readonly AppDbContext _db;
    private readonly ICurrentUserContext _user;

    public AuthService(AppDbContext db, ICurrentUserContext user)
    {
        _db = db;
        _user = user;
    }

    public async Task<User?> LoginAsync(string username, string password)
    {
        // A null username is treated as empty instead of throwing.
        var name = (username ?? string.Empty).Trim();
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Username == name);
        // An unknown name, an inactive account and a wrong password all give the same null, and
        // nothing is saved or made current.
        if (user is null || !user.IsActive || !VerifyPassword(password, user.PasswordHash))
            return null;

        // LastLoginAt is the only change, the one write a read-only licence still allows.
        user.LastLoginAt = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        _user.User = user;
        return user;
    }

    public async Task<bool> CreateUserAsync(string username, string password, string displayName, UserRole role)
    {
        var name = username.Trim();
        // The duplicate check uses the trimmed name; a taken name returns false with nothing
        // added.
        if (await _db.Users.AnyAsync(u => u.Username == name))
            return false;

        _db.Users.Add(new User
        {
            Username = name,
            PasswordHash = HashPassword(password),
            DisplayName = displayName.Trim(),
            Role = role
        });
        await _db.SaveChangesAsync();
        // With nobody signed in, the audit line names system and role Unknown.
        Log.Information("AUDIT UserCreated User={User} Role={Role} TargetUser={TargetUser} TargetRole={TargetRole}",
            _user.User?.Username ?? "system", _user.User?.Role.ToString() ?? "Unknown", name, role);
        return true;
    }

    public async Task<bool> ChangePasswordAsync(int userId, string currentPassword, string newPassword)
    {
        var user = await _db.Users.FindAsync(userId);
        // The current password must verify before the new hash is stored.
        if (user is null || !VerifyPassword(currentPassword, user.PasswordHash))
            return false;

        user.PasswordHash = HashPassword(newPassword);
        await _db.SaveChangesAsync();
        return true;
    }

    public async Task<bool> ResetPasswordByUsernameAsync(string username, string newPassword)
    {
        // Unlike ChangePasswordAsync, no current password is asked for; only the trimmed username
        // must exist.
        var name = (username ?? string.Empty).Trim();
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Username == name);
        if (user is null)
            return false;

        user.PasswordHash = HashPassword(newPassword);
        await _db.SaveChangesAsync();
        return true;
    }

    public string HashPassword(string password) => PasswordHasher.Hash(password);

    public bool VerifyPassword(string password, string hash) => PasswordHasher.Verify(password, hash);
}
