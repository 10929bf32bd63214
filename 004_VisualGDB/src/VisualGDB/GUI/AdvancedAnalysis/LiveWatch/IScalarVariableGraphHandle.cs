/*
 * Declares a disposable handle to a scalar variable's graph that exposes its System.Drawing color,
 * plus three status icon kinds.
 */
using System;
using System.Windows.Media;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch {
    public interface IScalarVariableGraphHandle : IDisposable {
        System.Drawing.Color Color { get; }
    }

    public enum StatusIconType {
        Live,
        Paused,
        Updating
    }
}
