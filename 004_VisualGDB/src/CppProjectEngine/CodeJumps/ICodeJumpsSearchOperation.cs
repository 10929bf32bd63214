/*
 * A cancellable code jumps search for one plane that exposes progress, messages, found references
 * and relations, and can be moved to the background.
 */
using System.ComponentModel;
using VisualGDB.Backend.CodeSense.CodeJumps;
using VisualGDB.Backend.CodeSense;

namespace CppProjectEngine.CodeJumps
{
	public interface ICodeJumpsSearchOperation:INotifyPropertyChanged
	{
		void Cancel();
		ICodeJumpPlane Plane { get; }
		ProgressRecord Progress { get; }
		MessageRecord Message { get; }
		FoundReferences References { get; }
		FoundRelations Relations { get;}
		bool SearchCompleted { get; }
		void ConvertToBackground();
	}
}
