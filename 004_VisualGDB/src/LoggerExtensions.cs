/*
 * Extension helpers that route logging, timing and logger or store lookups from an ILineProvider
 * through its SystematicNode to the owning ParentOS and its LogManager. Most helpers return null
 * or do nothing when any link in that chain is null. Separate helpers resolve named services for
 * document and option hosts, and forward a message from a sink to its dispatcher.
 */
using System;

public static class LoggerExtensions
{
    /// <summary>
    /// Null when node or its SystematicNode is null; otherwise begins a transaction tagged with a
    /// message carrying the node.
    /// </summary>
    public static ILogWriter ToContext(this ILineProvider node)
    {
        if (node == null)
            return null;

        return node.SystematicNode?.ParentOS.BeginTransaction(new NodeIDLogMessage(node.SystematicNode, null));
    }

    public static void LogEnum<TCategory>(this ILineProvider node, TCategory category, string text, LogLevel2 flags = LogLevel2.None) where TCategory : Enum
    {
        if (node != null)
            node.SystematicNode?.ParentOS?.LogManager?.Log<TCategory>(node.SystematicNode, category, text, flags);
    }

    public static void LogError(this ILineProvider node, System.Exception ex, string message)
    {
        if (node != null)
            node.SystematicNode?.ParentOS?.LogManager?.Log(node.SystematicNode, message, ex, ProbeOptions.None);
    }

    /// <summary>
    /// The start time is taken now, and the elapsed time is logged only when the returned object is
    /// disposed; a run of 41.6 ms with info "Parse" logs "Parse - 42ms". A null node makes disposal
    /// a no-op, because LogEnum checks it.
    /// </summary>
    public static IDisposable TimeScope<TCategory>(this ILineProvider node, TCategory category, string info) where TCategory : Enum
    {
        DateTime time = DateTime.Now;
        return new ActionDisposable(() =>
        {
            node.LogEnum(category, string.Format("{0} - {1:f0}ms", info, (DateTime.Now - time).TotalMilliseconds));
        });
    }

    public static void LogException(this ILineProvider node, System.Exception ex)
    {
        if (node != null)
            node.SystematicNode?.ParentOS?.LogManager?.LogException(ex);
    }

    /// <summary>
    /// The default category is default(TCategory), the enum's zero value.
    /// </summary>
    public static ISettingWriter<TCategory> GetStore<TCategory>(this ILineProvider node, TCategory category = default(TCategory)) where TCategory : Enum
    {
        if (node == null)
            return null;

        return node.SystematicNode?.ParentOS?.LogManager?.GetLogCategory<TCategory>(node.SystematicNode, category);
    }

    public static ILogger GetMetric<TCategory>(this ILineProvider node, TCategory category = default(TCategory)) where TCategory : Enum
    {
        if (node == null)
            return null;

        return node.SystematicNode?.ParentOS?.LogManager?.GetLogger<TCategory>(node.SystematicNode, category);
    }

    /// <summary>
    /// Looks the name up in the owner's services and hands the result to CreateService with the
    /// name; with no owner, null is passed.
    /// </summary>
    public static ServiceContainer ResolveVariable(this DocumentHost host, string name)
    {
        return host.CreateService(name, host.Owner?.Services.Find(name));
    }

    public static ServiceContainer ResolveOption(this OptionHost host, string name)
    {
        return host.CreateService(name, host.Owner?.Services.Find(name));
    }

    /// <summary>
    /// Returns null when the sink has no Dispatcher; the sink passes itself along with the message.
    /// </summary>
    public static LogTicket Dispatch(this ILogSink sink, LogMessage message, LogDispatchMode mode = LogDispatchMode.Default)
    {
        return sink.Dispatcher?.Dispatch(sink, message, mode);
    }
}
