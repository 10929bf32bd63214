/// <summary>
/// How two code entities are related: the reference kinds of the code explorer (see
/// ReferenceKind.FromKind) and the links of the code map.
/// </summary>
public enum RelationKind
{
	None = 0,
	Inheritance,
	Overrides,
	Calls,
	CodeData,
	Lifecycle,
	Instances,
	TypeReferences,
	Contains,
	Function,
	Type,
	Variable,
	References,
	Inherits,
	InheritsFrom,
	Implements,
	FieldReference,
}
