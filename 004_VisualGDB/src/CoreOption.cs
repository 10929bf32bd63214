/// <summary>
/// The on/off switches of the code-sense engine; each is one bit of CompilerOptions.Options.
/// </summary>
public enum CoreOption
{
	RecordUnverifiedCalls = 0,
	HideSystemErrors = 1,
	ShowVariableSizes = 2,
	SuppressClangMacros = 3,
	ShowEvaluatedConstantValues = 4,
	UseOptimizedPreprocessor = 5,
	UseSensitivePreprocessor = 6,
}
