namespace WelmeDex.Desktop.Services;

/// <summary>
/// The trial of this machine: 30 days from the first start, kept in the config folder (so a new
/// database does not restart it) and counted against the clock on every read. The latest day seen
/// is kept too, so a clock set back does not win days back.
/// </summary>
public sealed class TrialService
{
    public const int TrialDays = 30;
    private const string FileName = "trial.json";

    private readonly Func<DateTime> _now;

    public TrialService() : this(() => DateTime.Now)
    {
    }

    internal TrialService(Func<DateTime> now)
    {
        _now = now;
    }

    public int RemainingDays
    {
        get
        {
            var state = JsonSettingsFile.Load<TrialState>(FileName);
            var today = Max(_now().Date, state.LastRun);
            var started = state.FirstRun == default ? today : state.FirstRun;
            return Math.Max(0, TrialDays - (today - started).Days);
        }
    }

    public bool IsExpired => RemainingDays <= 0;

    /// <summary>Records the first start (once) and today as the latest day seen.</summary>
    public void CheckAndUpdate()
    {
        var state = JsonSettingsFile.Load<TrialState>(FileName);
        var today = _now().Date;
        if (state.FirstRun == default) state.FirstRun = today;
        state.LastRun = Max(state.LastRun, today);
        JsonSettingsFile.Save(FileName, state);
    }

    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

    private sealed class TrialState
    {
        public DateTime FirstRun { get; set; }
        public DateTime LastRun { get; set; }
    }
}
