/*
 * Editor contract that adds a settable text selection and an IDisposable scope for multi-edit
 * work, with an optional operation name.
 */
using System;

namespace CppProjectEngine.Interfaces
{
	public interface IAdvancedSourceFileEditor : IParsedAndClassifiableSourceFileEditor, IAdvancedSourceFileCoreActions, IFilePositionPageContent
	{
		IDisposable CreateMultiEditScope(string operationName = null);
		TextSelection Selection { get; set; }
	}
}
