using WelmeDex.Core.Models;

namespace WelmeDex.Desktop.Services;

/// <summary>The database this window chain works on and the user logged in to it.</summary>
public sealed class UserSession
{
    public static UserSession Instance { get; } = new();

    private UserSession()
    {
    }

    public AppUser? CurrentUser { get; private set; }

    public string DatabasePath { get; private set; } = string.Empty;

    public void SetDatabase(string databasePath) => DatabasePath = databasePath;

    public void Login(AppUser user) => CurrentUser = user;

    public void Logout() => CurrentUser = null;
}
