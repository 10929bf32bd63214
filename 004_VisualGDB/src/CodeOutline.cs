/*
 * Supplies the outline entries for a source file: symbol declarations, runs of consecutive
 * methods, #include lines and #define macros. Each entry turns its underlying record into a
 * display label and a source range, and a symbol entry can also navigate to its declaration. A
 * method group adopts a slice of already built entries as its children and spans from the first
 * one's start to the last one's end. Labels always come back with a null second part of the
 * DisplayText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;

public partial class CodeOutline
{
    public partial class SymbolOutlineItem : OutlineItem
    {
        private readonly NavigationInfo.ScopeDeclaration _declaration;

        /// <summary>
        /// Exposes the wrapped declaration so callers can read its file, location and qualified
        /// name directly.
        /// </summary>
        public NavigationInfo.ScopeDeclaration Declaration => _declaration;

        public SymbolOutlineItem(NavigationInfo.ScopeDeclaration declaration)
        {
            _declaration = declaration;
        }

        /// <summary>
        /// The range is rebuilt from the declaration's location on every read rather than cached.
        /// </summary>
        public override SourceRange Range => new SourceRange(_declaration.Location.Start, _declaration.Location.End);

        public override PreprocessorSyntaxNode.DisplayText GetLabel(LabelOptions options, string suffix = null)
        {
            // Each LabelOptions flag is passed straight through to the declaration's formatter,
            // and the optional suffix is appended by that formatter.
            return new PreprocessorSyntaxNode.DisplayText(_declaration.FormatLabel(options.IncludeType, options.IncludeArguments, options.IncludeScope, suffix), null);
        }

        public override string LeafName
        {
            get
            {
                // Returns null both when there is no qualified name and when it has no segments;
                // otherwise the leaf is the last segment's name, e.g. A::B::f gives "f".
                Localizer scope = _declaration.QualifiedName;
                if (scope == null)
                    return null;
                Localizer.Segment[] segments = scope.Segments;
                if (segments == null || segments.Length == 0)
                    return null;
                return segments.LastOrDefault().Name;
            }
        }

        public bool IsDefinition => _declaration.Location.Anchor.Has(AnchorKind.Definition);

        /// <summary>
        /// Returns the enclosing scopes of the declaration, joined with "::", with any leading
        /// segments shared with relativeTo removed.
        /// </summary>
        public string GetRelativeName(Localizer relativeTo)
        {
            Localizer scope = _declaration.QualifiedName;
            // A name with fewer than two segments has no enclosing scope, so there is nothing to
            // return.
            if (scope?.Segments == null || scope.Segments.Length < 2)
                return null;

            if (relativeTo?.Segments == null)
                return string.Join("::", scope.Segments.Take(scope.Segments.Length - 1).ArraySelect(s => s.Name));

            int common = 0;
            // Counts the leading segments whose names match, stopping at the first difference or
            // at the end of the shorter name.
            for (int i = 0; i < Math.Min(scope.Segments.Length, relativeTo.Segments.Length); i++)
            {
                if (scope.Segments[i].Name != relativeTo.Segments[i].Name)
                    break;
                common++;
            }

            // The leaf itself is always excluded. Example: scope A::B::C::f relative to A::B gives
            // common 2 and count 4 - 2 - 1 = 1, so "C"; relative to A::B::C, count is 0 and null
            // is returned.
            int count = scope.Segments.Length - common - 1;
            if (count <= 0)
                return null;

            return string.Join("::", scope.Segments.Skip(common).Take(count).ArraySelect(s => s.Name));
        }

        public override NavigationStep Navigate(NavigationStep step, Action done)
        {
            // Implicit declarations yield no navigation step, so the caller gets null instead of a
            // target.
            if (_declaration.IsImplicit)
                return null;
            return new NavigationTarget(_declaration.File, _declaration.QualifiedName).Navigate(step, done, MemberFlags.Any);
        }
    }

    public partial class MethodGroupOutlineItem : OutlineItem
    {
        private readonly string _groupName;
        private readonly SourceRange _range;

        /// <summary>
        /// Takes items[first] through items[last] inclusive as children, so it needs 0 &lt;= first
        /// &lt;= last &lt; items.Count with the items in source order for the range to cover them
        /// all.
        /// </summary>
        public MethodGroupOutlineItem(string groupName, List<OutlineItem> items, int first, int last)
        {
            _groupName = groupName;
            for (int i = first; i <= last; i++)
                Children.Add(items[i]);
            _range = new SourceRange(items[first].Range.InclusiveStart, items[last].Range.ExclusiveEnd);
        }

        public override PreprocessorSyntaxNode.DisplayText GetLabel(LabelOptions options, string suffix = null)
        {
            // Only the group name is shown, e.g. group "Foo" is labelled "Foo methods"; options
            // and suffix are ignored.
            return new PreprocessorSyntaxNode.DisplayText(_groupName + " methods", null);
        }

        public override SourceRange Range => _range;

        public override string GroupName => _groupName;
    }

    public partial class IncludeOutlineItem : OutlineItem
    {
        private readonly ConditionalTracker.IncludeDirective _include;

        public IncludeOutlineItem(ConditionalTracker.IncludeDirective include)
        {
            _include = include;
        }

        public override PreprocessorSyntaxNode.DisplayText GetLabel(LabelOptions options, string suffix = null)
        {
            return new PreprocessorSyntaxNode.DisplayText(_include.ToString(), null);
        }

        /// <summary>
        /// Covers the directive's single line, from column 0 to the directive's text length.
        /// </summary>
        public override SourceRange Range => new SourceRange(new SourceCoordinates(_include.StartLine, 0), new SourceCoordinates(_include.StartLine, _include.TextLength));

        public override string DisplayText => "#include " + _include.IncludePath;
    }

    public partial class DefineOutlineItem : OutlineItem
    {
        private readonly ConditionalTracker.DefineDirective _define;

        /// <summary>
        /// Exposes the wrapped directive so callers can inspect the macro itself.
        /// </summary>
        public ConditionalTracker.DefineDirective Macro => _define;

        public DefineOutlineItem(ConditionalTracker.DefineDirective define)
        {
            _define = define;
        }

        public override PreprocessorSyntaxNode.DisplayText GetLabel(LabelOptions options, string suffix = null)
        {
            return new PreprocessorSyntaxNode.DisplayText(_define.ToString(), null);
        }

        public override SourceRange Range => _define.Range;

        public override string DisplayText => "#define " + _define.Name;
    }
}
