using ZalmeZa.Debugging.Tracing;

public interface IFieldBinding
{
	string Label { get; }
	bool IsEnabled { get; set; }
	void Refresh();
	bool IsReady { get; }
	TraceFieldReference FieldReference { get; }
}

public interface IStateApplier
{
	void Apply(SearchResultNode node, bool firstFlag, bool secondFlag);
}

