/*
 * List items for techniques, files and symbols that a prompt can refer to. Each item supplies the
 * text, detail text and icon shown for it. CreateReference turns the item into the matching
 * PromptBasedReference, using the shown name as the tag.
 */
using ObroVex.GUI.Models.Augmentations;
using ObroVex.Session;
using ZalmeZa.Documents;
using ZalmeZa.SymbolIndexes;
using ZalmeZa.Tools;
using MeldeTia.Tools;
using System;

public partial class ReferenceItem : mj1, System.IDisposable
{
    public partial class TechniqueReferenceItem : n
    {
        public TechniqueReferenceItem(AugmentationEditorNode.x technique, ReferenceItem owner) : base(owner, null)
        {
            grv = technique;
        }

        public override string ToString() => "technique: " + Name;

        public override string Name => grv.a.a.TagName?.TrimStart('@')?.NullIfEmpty() ?? grv.a.e;

        /// <summary>
        /// The detail text repeats grv.a.e only when a tag exists, because otherwise grv.a.e
        /// already serves as the name.
        /// </summary>
        public override string DetailText => string.IsNullOrEmpty(grv.a.a.TagName) ? null : (" " + grv.a.e);

        public override object Icon => AISnippetIcons.Technique;

        public override PromptBasedReference CreateReference() => new PromptBasedReference.TechniqueReference
        {
            Tag = Name,
        };
    }

    public partial class FileReferenceItem : n
    {
        public FileReferenceItem(to5.b file, ReferenceItem owner) : base(owner, file)
        {
            this.b = file;

            // The detail text shows the file's folder relative to owner.k. It stays unset when no
            // relative path results, or when the file sits directly in that folder (".").
            var baseDirectory = owner.k;
            var path = file.a;
            string directory = path.Parent().FullPath;
            var relativePath = ch.d1(baseDirectory, directory, ch.a1.a, PathSemanticsFlags.Default);
            if (relativePath != null && relativePath != ".")
                e = ("in " + relativePath);
        }

        public override string FileName => b.a.FileName;

        public override string DetailText => e;

        public override bool IsBold => b.d;

        public override object Icon => GeneralizedSymbolType.TextFile;

        public override PromptBasedReference CreateReference() => new PromptBasedReference.FileReference
        {
            Tag = Name,
            FullPath = (b.a),
        };

        public override string ToString() => "file: " + b.a.FileName;
    }

    public partial class SymbolReferenceItem : n
    {
        public SymbolReferenceItem(to5.a symbol, ReferenceItem owner) : base(owner, symbol)
        {
            b = symbol;

            var symbolName = b.c;
            // Functions are shown with "()" appended to their name.
            a = symbolName.l == IndexableNameSubtype.Function;
            var scope = symbolName.k();
            // The scope detail text is computed only when scope.u is set; otherwise d stays unset.
            if (scope.u)
                d = b.gsw.e(scope, mh5.a);
        }

        public override string Name => b.c.n;

        public override string DisplayText => a ? Name + "()" : Name;

        public override string DetailText => d;

        public override string ToString() => "symbol: " + b.c.n;

        public override object Icon => hf5.a(b.c.l);

        public override PromptBasedReference CreateReference()
        {
            // The symbol's subtype is stored as the icon byte, next to its canonical ID and b.d as
            // the language.
            return new PromptBasedReference.SymbolReference
            {
                Tag = Name,
                Icon = (byte)b.c.l,
                CanonicalID = b.c.r(),
                LanguageID = b.d,
            };
        }
    }
}
