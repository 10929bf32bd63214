/// <summary>
/// What changed in the content of an augmentation set (PromptDocumentHandle.ApplyFlags): a, the
/// lines it inserts or folds (the visible list is rebuilt); b, the styles of its elements; e, the
/// elements shown in place of folded text (every folded block builds its elements again).
/// </summary>
[System.Flags]
public enum AugmentationChangeFlags
{
	a = 1,
	b = 2,
	e = 4,
}
