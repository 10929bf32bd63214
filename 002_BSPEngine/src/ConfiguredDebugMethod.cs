using System;
using System.Collections.Generic;
using System.Xml;

namespace BSPEngine
{
    /// <summary>
    /// The debug method that a project uses, with the settings the project chose for it.
    /// </summary>
    public class ConfiguredDebugMethod
    {
        /// <summary>
        /// The method as its debug package offers it.
        /// </summary>
        public readonly LoadedBSP.LoadedDebugMethod LoadedMethod;

        /// <summary>
        /// The reference the project (or test setup) names the method by, with its settings.
        /// </summary>
        public readonly DebugMethodReference Context;

        /// <summary>
        /// The settings as plain key/value pairs, when the method keeps them that way.
        /// </summary>
        public Dictionary<string, string> Parameters;

        readonly Func<ConfiguredDebugMethod, IDebugMethodController> _ControllerFactory;
        IDebugMethodController _Controller;

        public ConfiguredDebugMethod(LoadedBSP.LoadedDebugMethod method, DebugMethodReference context, Func<ConfiguredDebugMethod, IDebugMethodController> controllerFactory)
        {
            LoadedMethod = method ?? throw new ArgumentNullException("method");
            Context = context;
            _ControllerFactory = controllerFactory;
        }

        public DebugMethod Method => LoadedMethod.Method;

        /// <summary>
        /// The code that the method's package adds to it; null when it adds none.
        /// </summary>
        public IDebugMethodExtension Extension;

        /// <summary>
        /// What reads the device's memory while it runs; null when the method cannot.
        /// </summary>
        public ILiveMemoryEngine LiveMemoryEngine;

        /// <summary>
        /// The command line of the method's GDB stub with its variables expanded from the given
        /// ones; null when the method starts no stub.
        /// </summary>
        public ZalmeZa.Commands.CommandLineAction GetCommandLineForConfiguredMethod(Dictionary<string, string> variables)
        {
            var stub = Method?.GDBStubCommand;
            if (stub == null || string.IsNullOrEmpty(stub.Command))
                return null;
            var action = new ZalmeZa.Commands.CommandLineAction
            {
                Command = VariableHelper.ExpandVariables(stub.Command, variables),
                Arguments = VariableHelper.ExpandVariables(stub.Arguments, variables),
                WorkingDirectory = VariableHelper.ExpandVariables(stub.WorkingDirectory, variables),
            };
            foreach (var line in (VariableHelper.ExpandVariables(stub.Environment, variables) ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                (action.Environment ?? (action.Environment = new ZalmeZa.Commands.ModifiedEnvirionment())).Records.Add(ZalmeZa.Commands.ModifiedEnvirionment.Record.FromString(line));
            return action;
        }

        /// <summary>
        /// The object that starts the method's GDB stub; made by the factory on first use.
        /// </summary>
        public IDebugMethodController Controller
        {
            get
            {
                if (_Controller == null && _ControllerFactory != null)
                    _Controller = _ControllerFactory(this);
                return _Controller;
            }
        }

        /// <summary>
        /// Reads the method's settings: an element without xsi:type holds key/value pairs and gives
        /// a dictionary; one with xsi:type names a settings class of the core. Null gives null.
        /// </summary>
        public object LoadConfigurationObject(XmlElement configuration)
        {
            if (configuration == null)
                return null;
            string typeName = configuration.GetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance");
            if (string.IsNullOrEmpty(typeName))
                return PropertyDictionary.ReadPropertyDictionary((PropertyDictionary)XmlTools.LoadObject(configuration, typeof(PropertyDictionary)));

            Type type = typeof(ConfiguredDebugMethod).Assembly.GetType(typeName) ?? throw new Exception("Unknown settings type of " + Method?.ID + ": " + typeName);
            return XmlTools.LoadObject(configuration, type);
        }

        public override string ToString() => Method?.ToString();
    }
}
