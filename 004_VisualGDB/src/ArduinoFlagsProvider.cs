/*
 * Routes the arduino_cflags and arduino_ldflags statements to two instances of one rewriter that
 * differ only in the linkerFlags field. Each instance builds a statement list through the factory
 * and returns its first statement together with either the linker or the compiler flags.
 */
using System.Linq;

class ArduinoFlagsProvider : StatementRouter<ArduinoRules, ArduinoRules.Entry>
{
 public ArduinoFlagsProvider() : base(null)
 {
 Register(new ArduinoFlagsProvider.ArduinoFlagsCategory(false));
 Register(new ArduinoFlagsProvider.ArduinoFlagsCategory(true));
 }
 private class ArduinoFlagsCategory : IStatementRewriter<ArduinoRules, ArduinoRules.Entry>
 {
 private bool linkerFlags;
 public ArduinoFlagsCategory(bool linkerFlags)
 {
 this.linkerFlags= linkerFlags;
 }
 public string Label
 {
 get
 {
 if (!this.linkerFlags)
 return "arduino_cflags";
 return "arduino_ldflags";
 }
 }
 public VariableModel.IVariableSource Rewrite(IStatementFactory<ArduinoRules, ArduinoRules.Entry> factory, BuildLog2 log, CommandArguments args, IRewriteLogger logger, bool flag)
 {
 var statement = (ArduinoRules.StatementList)factory.CreateStatement(null);
 // FirstOrDefault yields null when the list has no statements, and the flags are still returned.
 return new DescriptorResult(statement.Statements.FirstOrDefault(), linkerFlags ? statement.LinkerFlags : statement.CompilerFlags);
 }
 }
}
