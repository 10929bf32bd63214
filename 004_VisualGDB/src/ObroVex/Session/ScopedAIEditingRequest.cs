/*
 * Holds the data for one AI editing request: the prompt, the model, the primary file and caret,
 * the scopes and prompt-tagged references to send, and how results are merged.
 * WithPathTransformation produces a copy whose primary file and scope paths are remapped by a
 * caller's translator, leaving the original untouched. PromptBasedReference subclasses turn prompt
 * tags into PersistentScope values. The XmlInclude attributes let XmlSerializer write and read
 * those subclasses through the base-typed References field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using MeldeTia.Tools;

namespace ObroVex.Session
{
	public class ScopedAIEditingRequest : AIRequestBase
	{
		public string TemplateID;
		public string OriginalUserPrompt;

		public Engine.LanguageModelKey LanguageModel;

		public ZalmeZa.Documents.DocumentPath PrimaryFile;
		public ZalmeZa.Editor.Coordinates.SourceCoordinates CaretPosition;

		public PromptWithTechniques ParsedPrompt;

		public string RefinementHint;

		public bool IsAutoStarted;

		public RequestScopeSummary Scopes;


		public Augmentations.AIGuidelineSheet.AIGuidelineReference[] Guidelines;

		public PromptBasedReference[] References;

		public ZalmeZa.Parsing.SemanticOutline.CodeMergingStrategy MergingStrategy;

		/// <summary>
		/// MemberwiseClone copies fields only, so arrays such as Guidelines and References stay
		/// shared between the copy and the original.
		/// </summary>
		protected ScopedAIEditingRequest ShallowClone()
		{
			return (ScopedAIEditingRequest)MemberwiseClone();
		}

		public ScopedAIEditingRequest WithPathTransformation(Func<ZalmeZa.Documents.DocumentPath, ZalmeZa.Documents.DocumentPath> translator)
		{
			var copy = ShallowClone();
			copy.PrimaryFile = translator(copy.PrimaryFile);
			// Scopes is a struct, so its transformed copy replaces the field without changing the
			// original's summary.
			copy.Scopes = copy.Scopes.WithPathTransformation(translator);
			return copy;
		}

		public struct RequestScopeSummary
		{
			public ZalmeZa.Parsing.SemanticOutline.PersistentScope PrimaryScope;
			public ZalmeZa.Parsing.SemanticOutline.PersistentScope[] SecondaryScopes;

			/// <summary>
			/// Yields the primary scope first, then the secondary ones, dropping any scope whose
			/// FilePath is not valid.
			/// </summary>
			public IEnumerable<ZalmeZa.Parsing.SemanticOutline.PersistentScope> AllScopes => SecondaryScopes.EnsureNotNull().PrependSlow(PrimaryScope).Where(s => s.FilePath.IsValid);

			public RequestScopeSummary WithPathTransformation(Func<ZalmeZa.Documents.DocumentPath, ZalmeZa.Documents.DocumentPath> translator)
			{
				var rv = this;
				rv.PrimaryScope = rv.PrimaryScope.WithPathTransformation(translator);
				// A null SecondaryScopes stays null rather than becoming empty.
				rv.SecondaryScopes = SecondaryScopes?.ArraySelect(scope => scope.WithPathTransformation(translator));
				return rv;
			}
		}

		public struct PromptWithTechniques
		{
			public string Text;
			public Augmentations.AITechniqueSheet.AITechniqueReference[] ReferencedTechniques;
		}
	}

	[XmlInclude(typeof(PromptBasedReference.TechniqueReference))]
	[XmlInclude(typeof(PromptBasedReference.FileReference))]
	[XmlInclude(typeof(PromptBasedReference.SymbolReference))]
	public abstract class PromptBasedReference
	{
		public string Tag;

		/// <summary>
		/// The base, and so TechniqueReference, yields a default scope.
		/// </summary>
		public virtual ZalmeZa.Parsing.SemanticOutline.PersistentScope ToPersistentScope(int addedAtStep) => default;

		public class TechniqueReference : PromptBasedReference
		{
			public TechniqueReference()
			{
			}
		}

		public class FileReference : PromptBasedReference
		{
			public ZalmeZa.Documents.DocumentPath FullPath;

			/// <summary>
			/// Scopes the whole file: it has no node reference, uses full quoting and takes the
			/// prompt tag as its origin, stamped with the step it was added at.
			/// </summary>
			public override ZalmeZa.Parsing.SemanticOutline.PersistentScope ToPersistentScope(int addedAtStep)
			{
				return new ZalmeZa.Parsing.SemanticOutline.PersistentScope(
					FullPath, addedAtStep,
					default,
					new ZalmeZa.Parsing.SemanticOutline.ReferencedNodeQuotingMode.Full())
				{
					Origin = new ZalmeZa.Parsing.SemanticOutline.PersistentScopeOrigin.PromptTag
					{
						Tag = Tag
					}
				};
			}

			public FileReference()
			{
			}
		}

		public class SymbolReference : PromptBasedReference
		{
			public int Icon;
			public string LanguageID;
			public string Token;
			public ZalmeZa.Parsing.CanonicalSymbolID CanonicalID;
			public FileReference File;

			public ZalmeZa.Parsing.SemanticOutline.VisitableNodeReference PersistentReference;

			public override ZalmeZa.Parsing.SemanticOutline.PersistentScope ToPersistentScope(int addedAtStep)
			{
				return new ZalmeZa.Parsing.SemanticOutline.PersistentScope(
					File?.FullPath ?? default,
					addedAtStep,
					PersistentReference,
					new ZalmeZa.Parsing.SemanticOutline.ReferencedNodeQuotingMode.Full())
				{
					Origin = new ZalmeZa.Parsing.SemanticOutline.PersistentScopeOrigin.PromptTag
					{
						Tag = Tag
					}
				};
			}
		}

	}
}
