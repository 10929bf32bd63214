using System;

/// <summary>
/// Accumulates the time spent inside timed scopes and compares it with the lifetime of the tracker.
/// </summary>
class ScopeTimer
{
    double totalSeconds;
    int activeScopes;

    /// <summary>
    /// "123.5/10.5" string
    /// </summary>
    public string DisplayText { get { return string.Format("{0}/{1}", TotalSeconds, LifetimeSeconds); } }

    /// <summary>
    /// Total time spent inside scopes created by BeginScope()
    /// </summary>
    public double TotalSeconds { get { return totalSeconds; } private set { totalSeconds = value; } }

    /// <summary>
    /// Time of the tracker initialization
    /// </summary>
    public readonly DateTime createdAt = DateTime.Now;

    /// <summary>
    /// Default constructor, starts measuring the lifetime of the tracker
    /// </summary>
    public ScopeTimer()
    {
    }

    /// <summary>
    /// Time elapsed since the tracker was created
    /// </summary>
    public double LifetimeSeconds { get { return (DateTime.Now - createdAt).TotalSeconds; } }

    /// <summary>
    /// Ratio of the time spent inside scopes to the lifetime of the tracker
    /// </summary>
    public double Utilization { get { return TotalSeconds / LifetimeSeconds; } }

    /// <summary>
    /// This counts every scope ever created, and disposing a scope does not lower it.
    /// </summary>
    public int ActiveScopes { get { return activeScopes; } private set { activeScopes = value; } }

    public IDisposable BeginScope()
    {
        return new TimedScope(this);
    }

    /// <summary>
    /// Helper that allows you to time a single operation, e.g.
    /// using (timer.BeginScope()) { ... }
    /// </summary>
    class TimedScope : IDisposable
    {
        ScopeTimer owner;
        public readonly DateTime startedAt = DateTime.Now;

        public TimedScope(ScopeTimer owner)
        {
            this.owner = owner;
            this.owner.ActiveScopes++;
        }

        public void Dispose()
        {
            // The elapsed time is added on each Dispose call, so disposing twice counts the time
            // twice.
            this.owner.TotalSeconds += (DateTime.Now - this.startedAt).TotalSeconds;
        }
    }
}
