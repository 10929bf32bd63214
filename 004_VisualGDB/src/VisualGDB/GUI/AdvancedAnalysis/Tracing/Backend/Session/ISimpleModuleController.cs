/*
 * Observable controller for a module: it reports the module's state and name and runs module
 * commands.
 */
using System.ComponentModel;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
    public interface ISimpleModuleController : INotifyPropertyChanged
    {
        SimpleModuleState State { get; }
        void RunCommand(ModuleCommand command);
        string ModuleName { get; }
    }
}
