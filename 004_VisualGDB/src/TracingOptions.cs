/// <summary>
/// Tracing preferences read live from application settings on each access, plus a buffer size.
/// </summary>
public class TracingOptions
{
    public bool SkipSpecialSymbols => AppHost.ActionRunner.Settings.Tracing.SkipSpecialGlobalSymbols;

    public bool ExpandLocalsByDefault => AppHost.ActionRunner.Settings.Tracing.ExpandLocalsByDefault;

    public bool MarkFavoriteOnAdd => AppHost.ActionRunner.Settings.Tracing.MarkTracepointsFavoriteOnAdd;

    public int TraceUpdateDelay => AppHost.ActionRunner.Settings.Tracing.TraceUpdateDelayAfterPause;

    /// <summary>
    /// Mutable field, unlike the settings-backed properties; a write on Default reaches all its
    /// readers.
    /// </summary>
    public int BufferSize = 1024;

    public static readonly TracingOptions Default = new TracingOptions();
}
