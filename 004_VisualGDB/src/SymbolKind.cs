/// <summary>
/// The kind of a C/C++ symbol in the code model. SymbolKindExtensions.GetKindDescription gives the
/// text shown for each kind.
/// </summary>
public enum SymbolKind
{
	//Static method
	a,
	b,
	//Struct
	c,
	//Label
	d,
	//Method
	e,
	//Static field
	f,
	//Pure virtual method
	g,
	//Preprocessor macro
	h,
	//Enum constant
	i,
	//Function pointer
	j,
	k,
	//Function argument
	l,
	//Field
	m,
	//Function pointer field
	n,
	//Enum
	o,
	//Function pointer
	p,
	//Constructor/destructor
	q,
	//Function pointer static field
	r,
	//Class template
	s,
	//Template type
	t,
	//Local variable
	u,
	//Template value
	v,
	//Function
	w,
	//Function template
	x,
	//Static function
	y,
	//Virtual destructor
	z,
	//Typedef
	a1,
	//Virtual method
	b1,
	//Class
	c1,
	//Implicit method
	d1,
	//Namespace
	e1,
	//Variable
	f1,
	//Translation unit
	g1,

	// The names that other callers give the same kinds.
	Class = c1,
	Struct = c,
	ClassTemplate = s,
	Function = w,
	Method = e,
	Constructor = q,
	StaticFunction = y,
	StaticMethod = a,
	VirtualMethod = b1,
	PureVirtualMethod = g,
	Variable = f1,
	Field = m,
	EnumConstant = i,
	Namespace = e1,
	FunctionTemplate = x,

	// Kinds that only those callers name.
	Union = 33,
	StructTemplate,
	Destructor,
	OverrideMethod,
	MethodTemplate,
	Operator,
	ConversionOperator,

	// The names that 016's image list and reference views give the kinds (first commit:
	// ReferenceGroupKind, which ILanguageServiceImageList.ToWinformsBitmap takes as SymbolKind).
	StaticField = f,
	LocalVariable = u,
	Parameter = l,
	EnumValue = i,
	Typedef = a1,
	MethodDeclaration = ConversionOperator + 1,
	FunctionDeclaration,
	GlobalVariable,
	MemberVariable,
	StaticVariable,
	Constant,
	Property,
	PropertyGetter,
	PropertySetter,
	IndexedProperty,
	StaticProperty,
	AutoProperty,
	ReadOnlyProperty,
	WriteOnlyProperty,
	Event,
	BaseClass,
	Keyword,
	Declaration,
	Reference,
}
