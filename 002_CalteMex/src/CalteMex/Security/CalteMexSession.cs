namespace CalteMex.Security;

/// <summary>
/// The CalteMex user signed in for this run. Signed out (no user) when the user database is
/// empty; administrator rights come only from the signed-in account.
/// </summary>
public static class CalteMexSession
{
    public static event EventHandler? Changed;

    public static CalteMexUser? CurrentUser { get; private set; }

    public static bool IsAdministrator => CurrentUser?.IsAdministrator == true;

    public static void SignIn(CalteMexUser user)
    {
        ArgumentNullException.ThrowIfNull(user);
        CurrentUser = user;
        Changed?.Invoke(null, EventArgs.Empty);
    }

    public static void SignOut()
    {
        CurrentUser = null;
        Changed?.Invoke(null, EventArgs.Empty);
    }
}
