/*
 * Holds the signed-in user's id, login, role and optional customer id, all set once at creation.
 */
namespace ComputerSalesApp.Models;

internal sealed class UserSession
{
    public int UserId { get; init; }
    public string Login { get; init; } = string.Empty;
    public string Role { get; init; } = string.Empty;
    public int? CustomerId { get; init; }

    /// <summary>
    /// The comparison ignores case, so "Admin" and "ADMIN" also count.
    /// </summary>
    public bool IsAdmin =>
        string.Equals(Role, "admin", StringComparison.OrdinalIgnoreCase);
}
