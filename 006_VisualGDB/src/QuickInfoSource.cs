/*
 * Produces hover tooltips for VisualGDB buffers. GetQuickInfoItemAsync returns null early when the
 * language service settings turn quick info off or when the o1 check holds. Otherwise it first
 * tries a line-level tooltip from s2 for the trigger line, which covers the whole line. If there
 * is none and the parser is a ParserHost, it builds an AdvancedQuickInfoRequest from the file and
 * the line and column. It runs that request on a thread-pool task and wraps the result's content
 * and span in a QuickInfoItem. Both success paths switch to the main thread before building the
 * item.
 */
using CppProjectEngine.Parser;
using CppProjectEngine.Settings;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using ZalmeZa;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Task = System.Threading.Tasks.Task;

internal class QuickInfoSource : IAsyncQuickInfoSource
{
    private IAsyncQuickInfoBroker m_QuickInfoBroker;
    private EngineClient m_source;
    private ITextBuffer m_subjectBuffer;

    public QuickInfoSource(EngineClient source, ITextBuffer subjectBuffer, IAsyncQuickInfoBroker quickInfoBroker)
    {
        m_source = source;
        m_QuickInfoBroker = quickInfoBroker;
        m_subjectBuffer = subjectBuffer;
    }

    #region IAsyncQuickInfoSource

    public async Task<QuickInfoItem> GetQuickInfoItemAsync(IAsyncQuickInfoSession session,
        CancellationToken cancellationToken)
    {
        // Each link of the chain may be null; any null makes the comparison false, so quick info
        // stays enabled unless the setting is explicitly true.
        if ((m_source.u?.m_2 as CppLanguageService.CppLanguageServiceObject)?.Settings
            ?.Other.DisableQuickInfo == true)
            return null;

        var snapshot = m_subjectBuffer.CurrentSnapshot;
        // Value throws when the session has no trigger point in this snapshot; nothing here
        // catches that exception.
        var triggerPoint = session.GetTriggerPoint(snapshot).Value;

        // The tracking point is kept so that it can be mapped to the same snapshot later to find
        // the line start.
        var navigation_point = session.GetTriggerPoint(m_subjectBuffer);

        if (PackageServices.o1.r_2()?.i2_2() ?? false)
            return null;

        var line = triggerPoint.GetContainingLine();
        var tooltip = m_source.s2?.d_2(line.LineNumber);
        if (tooltip != null)
        {
            // The tooltip content is created on the main thread; passing CancellationToken.None
            // means the switch is not abandoned when the session is cancelled.
            await Microsoft.VisualStudio.Shell.ThreadHelper.JoinableTaskFactory
                .SwitchToMainThreadAsync(CancellationToken.None);

            return new QuickInfoItem(
                triggerPoint.Snapshot.CreateTrackingSpan(line.Start, line.Length,
                    SpanTrackingMode.EdgeExclusive),
                tooltip.a());
        }

        var parser = m_source.u?.m_2?.Parser;
        if (parser is ParserHost realParser)
        {
            var file = m_source.q2(null);
            // The column is the offset within the line, so a trigger at offset 130 on a line
            // starting at 120 gives column 10.
            var req = new AdvancedQuickInfoRequest(m_source.w.w?.i1, (gt2)file,
                new SourceCoordinates(line.LineNumber, triggerPoint - line.Start));

            // The parser query runs on a thread-pool task so that it does not block the caller's
            // thread.
            await Task.Run(() => realParser.k(req));

            await Microsoft.VisualStudio.Shell.ThreadHelper.JoinableTaskFactory
                .SwitchToMainThreadAsync(CancellationToken.None);

            object control = req.Result?.a();
            if (control != null)
            {
                // A FrameworkElement result is wrapped in a TooltipControl, while any other object
                // is passed through unchanged.
                if (control is FrameworkElement)
                    control = new Tooltips.TooltipControl
                    {
                        Content = control,
                    };
                // The span start is the result's in-line offset l() plus the line start, so l() =
                // 4 on a line starting at 120 gives 124; e() is the length.
                return new QuickInfoItem(
                    triggerPoint.Snapshot.CreateTrackingSpan(
                        req.Result.l() + navigation_point.GetPoint(triggerPoint.Snapshot)
                            .GetContainingLine().Start.Position,
                        req.Result.e(), SpanTrackingMode.EdgeExclusive), control);
            }
        }

        return null;
    }

    #endregion

    #region IDisposable Support

    public void Dispose()
    {
    }

    #endregion
}
