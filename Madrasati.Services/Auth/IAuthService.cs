/*
 * Authentication contract: login yields a nullable User, user creation and password changes return
 * a bool outcome, and hashing and verification are exposed synchronously for callers that store or
 * compare hashes.
 */
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;

namespace Madrasati.Services.Auth;

public interface IAuthService
{
    Task<User?> LoginAsync(string username, string password);
    Task<bool> CreateUserAsync(string username, string password, string displayName, UserRole role);
    Task<bool> ChangePasswordAsync(int userId, string currentPassword, string newPassword);
    Task<bool> ResetPasswordByUsernameAsync(string username, string newPassword);
    string HashPassword(string password);
    bool VerifyPassword(string password, string hash);
}
