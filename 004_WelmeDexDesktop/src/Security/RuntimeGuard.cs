using System.Diagnostics;

namespace WelmeDex.Desktop.Security;

/// <summary>Stops a Release build from starting under a debugger, before licence or data are opened.</summary>
public static class RuntimeGuard
{
    public static bool ShouldBlockStartup()
    {
#if DEBUG
        return false;
#else
        return Debugger.IsAttached;
#endif
    }
}
