/*
 * Holds the built-in C/C++ formatter's options in four struct groups: indentation, spacing, line
 * breaks and typing-time formatting. Each group is a public field with its own defaults set in an
 * initializer. Because the groups are value types, `var s = settings.Spacing` gives a copy. A
 * change to that copy takes effect only once it is assigned back to the field. Any member that an
 * initializer leaves out takes its zero value: false for a bool, and the first listed member for
 * an enum.
 */
namespace CppEngine.Statements
{
    /// <summary>
    /// Settings of the built-in C/C++ formatter: indentation, spacing, line breaks and the
    /// formatting done while typing. Stored with the other code-assistance settings, one group per
    /// field.
    /// </summary>
    public class StatementFormattingSettings
    {
        /// <summary>
        /// Keep is the zero value, so a NewLineMode field that an initializer leaves out means
        /// Keep.
        /// </summary>
        public enum NewLineMode
        {
            Keep,
            Add,
            Remove,
        }

        /// <summary>
        /// Keep is the zero value here too, so an unset SpacingMode leaves the existing spaces
        /// alone.
        /// </summary>
        public enum SpacingMode
        {
            Keep,
            InsertSpaces,
            RemoveSpaces,
        }

        /// <summary>
        /// Used only by BeforeEmptyLoopBodies in this class, which defaults to Newline.
        /// </summary>
        public enum SpaceOrNewLine
        {
            Keep,
            Space,
            Newline,
        }

        /// <summary>
        /// Indented labels sit at the level of the statements around them, Half one level to the
        /// left of them, Leftmost at column zero.
        /// </summary>
        public enum LabelIndentation
        {
            Indented,
            Half,
            Leftmost,
        }

        /// <summary>
        /// StartLinesWithCommas is the zero value; the NewLines defaults choose EndLinesWithCommas
        /// instead.
        /// </summary>
        public enum MemberInitializerLayout
        {
            StartLinesWithCommas,
            EndLinesWithCommas,
        }

        /// <summary>
        /// Members left out of the Indentation initializer are false: IndentBraces,
        /// IndentCaseBraces, IndentAccessSpecifiers, DoNotIndentTemplateContents,
        /// KeepExistingParameterIndentation, ResetPreprocessorDirectivesIndent and
        /// UseNewIndentationEngine.
        /// </summary>
        public struct IndentationSettings
        {
            public bool IndentBlockContents;
            public bool IndentBraces;
            public bool IndentCaseBraces;
            public bool IndentCaseLabels;
            public bool IndentCaseContents;
            public bool IndentAccessSpecifiers;
            public LabelIndentation IndentLabels;
            public bool IndentNamespaceContents;
            public bool IndentExternBlockContents;
            public bool DoNotIndentTemplateContents;
            public bool IndentComments;
            public bool EnableParenthesisBasedIndentation;
            public bool KeepExistingParameterIndentation;
            public bool ResetPreprocessorDirectivesIndent;
            public bool UnindentTypedClosingBraces;
            public bool UseNewIndentationEngine;
        }

        /// <summary>
        /// In StatementNode, AfterControlBlockKeyword and WithinControlBlock choose between " " and
        /// "" around a condition. RemoveBeforeSemicolons removes the space before a ';' only when
        /// that ';' does not begin its line. BeforeCommas, WithinControlBlock and
        /// BetweenEmptyBraces default to false.
        /// </summary>
        public struct SpacingSettings
        {
            public SpacingMode BinaryOperators;
            public SpacingMode AssignmentOperator;
            public SpacingMode ConditionalOperator;
            public bool RemoveSpacesAroundUnaryOperators;
            public bool RemoveSpacesAroundScopeOperators;
            public bool BeforeCommas;
            public bool AfterCommas;
            public bool RemoveBeforeSemicolons;
            public bool AfterSemicolons;
            public bool AfterControlBlockKeyword;
            public bool WithinControlBlock;
            public bool BetweenEmptyBraces;
            /// <summary>
            /// Puts each value of a multi-line enum body on its own line.
            /// </summary>
            public bool EnumValueAlignment;
        }

        /// <summary>
        /// The New* modes apply to code that is being typed or inserted, the others to existing
        /// code that is reformatted.
        /// </summary>
        public struct NewLineSettings
        {
            public NewLineMode Functions;
            public NewLineMode NewFunctions;
            public NewLineMode Types;
            public NewLineMode NewTypes;
            public NewLineMode ControlBlocks;
            public NewLineMode NewControlBlocks;
            public NewLineMode Namespaces;
            public NewLineMode NewNamespaces;
            public bool TypesExtraNewline;
            public bool ControlBlocksExtraNewline;
            public bool AfterOpeningBrace;
            public bool Else;
            public bool Catch;
            public bool BeforeEmptyStatements;
            public SpaceOrNewLine BeforeEmptyLoopBodies;
            public MemberInitializerLayout MemberInitializers;
        }

        /// <summary>
        /// Every member of this group defaults to true.
        /// </summary>
        public struct AutoFormatSettings
        {
            public bool Semicolon;
            public bool ClosingBrace;
            public bool BraceCompletion;
            public bool ElseKeyword;
            public bool AddSemicolonToTypeBodies;
        }

        /// <summary>
        /// IndentLabels overrides the zero value Indented with Leftmost. With IndentCaseLabels and
        /// IndentCaseContents both true, a switch body's contents sit two levels deep.
        /// </summary>
        public IndentationSettings Indentation = new IndentationSettings()
        {
            IndentBlockContents = true,
            IndentCaseLabels = true,
            IndentCaseContents = true,
            IndentLabels = LabelIndentation.Leftmost,
            IndentNamespaceContents = true,
            IndentExternBlockContents = true,
            IndentComments = true,
            EnableParenthesisBasedIndentation = true,
            UnindentTypedClosingBraces = true,
        };

        public SpacingSettings Spacing = new SpacingSettings()
        {
            BinaryOperators = SpacingMode.InsertSpaces,
            AssignmentOperator = SpacingMode.InsertSpaces,
            ConditionalOperator = SpacingMode.InsertSpaces,
            RemoveSpacesAroundUnaryOperators = true,
            RemoveSpacesAroundScopeOperators = true,
            AfterCommas = true,
            RemoveBeforeSemicolons = true,
            AfterSemicolons = true,
            AfterControlBlockKeyword = true,
            EnumValueAlignment = true,
        };

        /// <summary>
        /// Every block kind defaults to Add, both for reformatted code and for new code.
        /// TypesExtraNewline, ControlBlocksExtraNewline and BeforeEmptyStatements stay false.
        /// </summary>
        public NewLineSettings NewLines = new NewLineSettings()
        {
            Functions = NewLineMode.Add,
            NewFunctions = NewLineMode.Add,
            Types = NewLineMode.Add,
            NewTypes = NewLineMode.Add,
            ControlBlocks = NewLineMode.Add,
            NewControlBlocks = NewLineMode.Add,
            Namespaces = NewLineMode.Add,
            NewNamespaces = NewLineMode.Add,
            AfterOpeningBrace = true,
            Else = true,
            Catch = true,
            BeforeEmptyLoopBodies = SpaceOrNewLine.Newline,
            MemberInitializers = MemberInitializerLayout.EndLinesWithCommas,
        };

        /// <summary>
        /// AutoFormat has no member left at false.
        /// </summary>
        public AutoFormatSettings AutoFormat = new AutoFormatSettings()
        {
            Semicolon = true,
            ClosingBrace = true,
            BraceCompletion = true,
            ElseKeyword = true,
            AddSemicolonToTypeBodies = true,
        };

        /// <summary>
        /// A new object on every read, so a caller that changes its copy leaves the defaults intact.
        /// </summary>
        public static StatementFormattingSettings Default
        {
            // Built from the field initializers alone, so every read returns the same values.
            get { return new StatementFormattingSettings(); }
        }
    }
}
