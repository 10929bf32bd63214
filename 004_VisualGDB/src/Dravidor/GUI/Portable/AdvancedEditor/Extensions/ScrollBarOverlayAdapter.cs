/*
 * Turns a logical model's typed spans into colored blocks for a scroll bar overlay.
 * ProvideScrollBarColors takes each enum value's brush from the theming engine, while Wrap uses an
 * attribute manager supplied by the caller. AdapterImpl keeps the last computed blocks until the
 * work area length, the logical size or the model's generation changes. To compute blocks, it
 * scales each span to scroll bar pixels and merges spans that lie close together. It keeps every
 * block at least the theme's minimum length, and it splits a merged block where the kind changes
 * and there is room for two blocks.
 */
using System;
using System.Collections.Generic;
using Dravidor.GUI.Portable.Theming;

namespace Dravidor.GUI.Portable.AdvancedEditor.Extensions
{
    public static class ScrollBarOverlayAdapter
    {
        public static IVisualScrollBarOverlayModel ProvideScrollBarColors<TEnum>(this ThemingEngine themingEngine, LogicalModel<TEnum> logicalModel) where TEnum : struct, Enum
        {
            // Returns null when either input is missing. When colors are missing for the enum, the
            // ThrowIfMissing flag passed below applies.
            if (logicalModel == null || themingEngine == null)
                return null;

            var colors = themingEngine.GetColorsForEnum<TEnum>(ThemingEngine.EnumColorsFlags.ThrowIfMissing);
            return new AdapterImpl<TEnum>(logicalModel, new EnumColorCollectionAdapter<TEnum>(colors));
        }

        public static IVisualScrollBarOverlayModel Wrap<TEnum>(LogicalModel<TEnum> logicalModel, IScrollBarBlockAttributeManager<TEnum> attributeMgr) where TEnum : struct, Enum
        {
            return new AdapterImpl<TEnum>(logicalModel, attributeMgr);
        }

        public class EnumColorCollectionAdapter<TEnum> : IScrollBarBlockAttributeManager<TEnum> where TEnum : Enum
        {
            readonly IEnumColorCollection<TEnum> _Collection;

            public EnumColorCollectionAdapter(IEnumColorCollection<TEnum> colorCollection)
            {
                _Collection = colorCollection;
            }

            public ScrollBarBlockAttributes GetAttributesForType(TEnum type)
            {
                return new ScrollBarBlockAttributes(_Collection.GetBrush(type), false);
            }

            public TEnum CombineValues(TEnum x, TEnum y)
            {
                // Keeps whichever kind has the larger integer value; when the values are equal, y
                // is returned.
                if (Convert.ToInt32(x) <= Convert.ToInt32(y))
                    return y;
                return x;
            }
        }

        class AdapterImpl<TEnum> : IVisualScrollBarOverlayModel where TEnum : struct, Enum
        {
            LogicalModel<TEnum> _LogicalModel;
            readonly IScrollBarBlockAttributeManager<TEnum> _AttributeMgr;
            ScrollBarHighlightBlock[] _LastKnownBlocks;
            int _LastWorkAreaLength;
            int _LastLogicalSize;
            int _LastGeneration;
            /// <summary>
            /// The kind of the block being built. The block itself stores only attributes, so the
            /// kind is kept here for comparison and combining.
            /// </summary>
            TEnum _ConstructedBlockType;
            EqualityComparer<TEnum> _EqualityComparer = EqualityComparer<TEnum>.Default;

            public int Generation => _LogicalModel.Generation;

            public AdapterImpl(LogicalModel<TEnum> logicalModel, IScrollBarBlockAttributeManager<TEnum> attributeMgr)
            {
                _LogicalModel = logicalModel;
                _AttributeMgr = attributeMgr;
                _LastKnownBlocks = null;
                _LastWorkAreaLength = -1;
                _LastLogicalSize = -1;
                _LastGeneration = -1;
            }

            public ScrollBarHighlightBlock[] GetHighlightBlocks(int workAreaLength, int logicalSize, ScrollBarTheme theme)
            {
                // Cached blocks are reused only while all three inputs match the last call.
                if (_LastKnownBlocks != null && _LastWorkAreaLength == workAreaLength && _LastLogicalSize == logicalSize && _LastGeneration == _LogicalModel.Generation)
                    return _LastKnownBlocks;

                // The sizes are stored before computing, because TranslateLogicalPosition reads
                // these fields rather than taking parameters.
                _LastWorkAreaLength = workAreaLength;
                _LastLogicalSize = logicalSize;
                _LastGeneration = _LogicalModel.Generation;
                _LastKnownBlocks = ComputeHighlightBlocks(theme);
                return _LastKnownBlocks;
            }

            public int TranslateLogicalPosition(int logicalPosition)
            {
                // Positions outside 0 to the logical size, or a logical size of 0, map to 0.
                // Example: position 500 of 1000 in a 200-pixel area gives 100.
                if (logicalPosition < 0 || logicalPosition > _LastLogicalSize || _LastLogicalSize == 0)
                    return 0;
                return logicalPosition * _LastWorkAreaLength / _LastLogicalSize;
            }

            ScrollBarHighlightBlock[] ComputeHighlightBlocks(ScrollBarTheme theme)
            {
                var spans = _LogicalModel.GetHighlightBlocks();
                var result = new List<ScrollBarHighlightBlock>();
                ScrollBarHighlightBlock current = default(ScrollBarHighlightBlock);

                foreach (var span in spans ?? new EnumSpan<TEnum>[0])
                {
                    int start = TranslateLogicalPosition(span.Start);
                    int end = TranslateLogicalPosition(span.End);
                    int length = end - start;

                    // A new block starts when none is open, or when the span begins at least the
                    // minimum length plus the minimum spacing past the current block's end.
                    // Otherwise the span is merged into the current block.
                    if (current.Length == 0 || start >= current.End + theme.MinimumHighlightBlockLength + theme.MinimumHighlightBlockSpacing)
                    {
                        if (current.Length > 0)
                            result.Add(current);
                        _ConstructedBlockType = span.Kind;
                        current = new ScrollBarHighlightBlock(_AttributeMgr.GetAttributesForType(span.Kind), start, Math.Max(theme.MinimumHighlightBlockLength, length));
                    }
                    else
                    {
                        // Taking End as Start plus Length, example with minimum length 3 and
                        // spacing 2: a span at 10–12 opens a block at 10 of length 3. A span at
                        // 15–16 of the same kind merges, because 15 is less than 13 + 5, and
                        // extends the block to 16.
                        int newEnd = Math.Max(Math.Max(current.End, end), current.Start + theme.MinimumHighlightBlockLength);
                        // Continuing the example: a span of another kind at 20–25 gives newEnd 25.
                        // Since 25 - 10 is at least 6, the split point is max(20, 13) = 20, capped
                        // at 22. The result is a block from 10 to 20 followed by one from 20 to
                        // 25.
                        if (!_EqualityComparer.Equals(span.Kind, _ConstructedBlockType) && newEnd - current.Start >= 2 * theme.MinimumHighlightBlockLength)
                        {
                            int splitPoint = Math.Max(start, current.Start + theme.MinimumHighlightBlockLength);
                            splitPoint = Math.Min(splitPoint, newEnd - theme.MinimumHighlightBlockLength);
                            result.Add(new ScrollBarHighlightBlock(current.Attributes, current.Start, splitPoint - current.Start));
                            current = new ScrollBarHighlightBlock(_AttributeMgr.GetAttributesForType(span.Kind), splitPoint, newEnd - splitPoint);
                            _ConstructedBlockType = span.Kind;
                        }
                        else
                        {
                            // When the kinds differ but there is no room for two minimum-length
                            // blocks, the kinds are combined, and the combined kind's attributes
                            // color the merged block.
                            _ConstructedBlockType = _AttributeMgr.CombineValues(_ConstructedBlockType, span.Kind);
                            current = new ScrollBarHighlightBlock(_AttributeMgr.GetAttributesForType(_ConstructedBlockType), current.Start, newEnd - current.Start);
                        }
                    }
                }

                if (current.Length > 0)
                    result.Add(current);

                return result.ToArray();
            }
        }
    }
}
