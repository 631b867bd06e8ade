/*
 * A user whose permission keys sit in a case-insensitive set, the same comparer as
 * UserPermissionCatalog.AllKeys, so "welmedex_sales_access" matches SalesAccess; HasPermission
 * lets IsAdmin override the set.
 */
namespace WelmeDex.Core.Models;

public class AppUser
{
    public int Id { get; set; }
    public string ExternalId { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public bool IsAdmin { get; set; }
    public string GroupExternalId { get; set; } = string.Empty;
    public HashSet<string> Permissions { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>An admin holds every permission.</summary>
    public bool HasPermission(string key) => IsAdmin || Permissions.Contains(key);
}
