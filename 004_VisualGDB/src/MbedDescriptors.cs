/*
 * Routes statement rewrites to two rewriters registered under the labels "mbed" and "app_json".
 * Each rewriter asks the factory for a configuration statement and casts it to the type it
 * expects. It then returns that configuration's first cfgs entry paired with flags or settings.
 */
using System;
using System.Linq;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;

class MbedDescriptors : StatementRouter<ExternalProject, ExternalProject.ProjectOptions>
{
    public MbedDescriptors()
        : base(null, null)
    {
        Register(new MbedDescriptor());
        Register(new AppJsonDescriptor());
    }

    class MbedDescriptor : IStatementRewriter<ExternalProject, ExternalProject.ProjectOptions>
    {
        public string Label { get { return "mbed"; } }

        public VariableModel.IVariableSource Rewrite(
            IStatementFactory<ExternalProject, ExternalProject.ProjectOptions> context,
            BuildLog2 log,
            CommandArguments arguments,
            IRewriteLogger logger,
            bool reopenExisting)
        {
            // A null name must yield an MbedConfiguration, or the cast throws
            // InvalidCastException.
            var configuration = (MbedConfiguration)context.CreateStatement(null);

            // A null Values array also fails this check, because null never equals 2.
            if (arguments.Values?.Length != 2)
                throw new Exception("Expected <Compiler>, <Flags Type> as arguments to the 'mbed' descriptor");

            // The name is matched case-insensitively. An unknown name throws ArgumentException
            // before the compiler is checked.
            MbedFlagsType flagsType = (MbedFlagsType)Enum.Parse(typeof(MbedFlagsType), arguments.Values[1], true);
            // This comparison is case-sensitive, so "gcc_arm" is rejected.
            if (arguments.Values[0] != "GCC_ARM")
                throw new Exception("Only GCC_ARM profiles are supported currently");

            var flags = configuration.getAdditionalFlagsForConfiguration(flagsType);
            // When cfgs is empty, FirstOrDefault passes null into the result.
            return new DescriptorResult(configuration.cfgs.FirstOrDefault(), flags);
        }
    }

    class AppJsonDescriptor : IStatementRewriter<ExternalProject, ExternalProject.ProjectOptions>
    {
        public string Label { get { return "app_json"; } }

        public VariableModel.IVariableSource Rewrite(
            IStatementFactory<ExternalProject, ExternalProject.ProjectOptions> context,
            BuildLog2 log,
            CommandArguments arguments,
            IRewriteLogger logger,
            bool reopenExisting)
        {
            // Unlike the "mbed" rewriter, this one takes no arguments and requests the statement
            // by its file name.
            var configuration = (MbedAppJson)context.CreateStatement("mbed_app.json");

            return new DescriptorResult(configuration.cfgs.FirstOrDefault(), configuration.configuration);
        }
    }
}
