/*
 * Keeps a table of statement rewriters keyed by label and sends a multi-value option to the
 * rewriter whose label matches. Register must run for a label before Execute or GetStatement can
 * find it, and registering the same label again replaces the earlier rewriter. The exceptions and
 * plugins given to the constructor are stored as they are, with null turned into an empty array.
 */
using System.Collections.Generic;
using MeldeTia.Tools;

public class StatementRouter<_Statement, _NewStatementArgs> : StatementRouterBase where _Statement : ComponentReference
{
    public readonly IEnumerable<ParserSetting> Exceptions;
    private readonly InputSource[] _Plugins;

    public InputSource[] Plugins
    {
        get { return _Plugins; }
    }

    private Dictionary<string, IStatementRewriter<_Statement, _NewStatementArgs>> _Rewriters = new Dictionary<string, IStatementRewriter<_Statement, _NewStatementArgs>>();

    public StatementRouter(IEnumerable<ParserSetting> exceptions, params InputSource[] plugins)
    {
        Exceptions = exceptions ?? new ParserSetting[0];
        _Plugins = plugins ?? new InputSource[0];
    }

    public void Register(IStatementRewriter<_Statement, _NewStatementArgs> rewriter)
    {
        // The indexer assigns rather than adds, so a duplicate label overwrites and does not
        // throw.
        _Rewriters[rewriter.Label] = rewriter;
    }

    public VariableModel.IVariableSource Execute(CommandOption.MultiValueOption option, IStatementFactory<_Statement, _NewStatementArgs> factory, IRewriteLogger logger, BuildLog2 log, string argument = null)
    {
        // An unmatched label throws a ParserSetting built with the option's Origin, so the error
        // can point back to where the option came from.
        var rewriter = DataExtensions.GetOrDefault(_Rewriters, option.Label ?? "")
            ?? throw new ParserSetting("Unknown statement type: " + option.Label, option.Origin);

        // The option's items and the optional argument are bundled together so the rewriter
        // receives them as one object.
        var args = new CommandArguments { Values = option.Items, Argument = argument };
        return rewriter.Rewrite(factory, log, args, logger, false);
    }

    public IStatementRewriter<_Statement, _NewStatementArgs> GetStatement(string label)
    {
        return DataExtensions.GetOrDefault(_Rewriters, label);
    }
}
