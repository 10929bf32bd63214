/*
 * Defines a family of symbol-lookup result types: the base class SymbolData has nested subclasses,
 * and each one carries a different payload. The payload is either nothing, a set of document
 * paths, per-file declaration locations, scopes, or a JSON list. SymbolLocation is a mutable value
 * type that ties one file path to arrays of offsets and coordinates, plus contents that start null
 * and can be filled in later.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Base class for the results of a symbol lookup
/// </summary>
public class SymbolData
{
    public SymbolData()
    { }

    /// <summary>
    /// Result that carries no data
    /// </summary>
    public class EmptySymbolData : SymbolData
    {
    }

    /// <summary>
    /// Lookup state containing a list of paths
    /// </summary>
    public class PathSet : SymbolData
    {
        /// <summary>
        /// Paths to the lookup results
        /// </summary>
        public readonly DocumentPath[] Paths;

        /// <summary>
        /// Creates the state object from lookup results
        /// </summary>
        public PathSet(params DocumentPath[] res)
        {
            // The array is stored as given, not copied. Calling PathSet() with no arguments yields
            // an empty array, while passing an existing array shares it with the caller.
            Paths = res;
        }
    }

    public class LocationData : SymbolData
    {
        /// <summary>
        /// Each structure lists locations of matching declarations from a single file
        /// </summary>
        public SymbolLocation[] Locations;

        /// <summary>
        /// Equality and hashing use the default comparers, which treat arrays by reference. Two
        /// locations whose offset arrays hold the same numbers in different array instances are
        /// therefore unequal.
        /// </summary>
        public struct SymbolLocation : IEquatable<SymbolLocation>
        {
            DocumentPath path;
            int[] offsets;
            SourceCoordinates[] coords;
            public SourceText ResolvedContents;

            /// <param name="path">Path to the file with a match</param>
            public SymbolLocation(DocumentPath path, int[] offsets, SourceCoordinates[] coords)
            {
                this.path = path;
                this.offsets = offsets;
                this.coords = coords;
                // A struct constructor must assign every field, so ResolvedContents is explicitly
                // cleared until contents are resolved and assigned through the public field.
                ResolvedContents = null;
            }

            public DocumentPath Path
            {
                [CompilerGenerated]
                get { return path; }
                set { path = value; }
            }


            public int[] Offsets
            {
                [CompilerGenerated]
                get { return offsets; }
                set { offsets = value; }
            }


            public SourceCoordinates[] Coordinates
            {
                [CompilerGenerated]
                get { return coords; }
                set { coords = value; }
            }


            [CompilerGenerated]
            public override string ToString()
            {
                var sb = new System.Text.StringBuilder();
                sb.Append("SymbolLocationList");
                sb.Append(" { ");
                // PrintMembers always returns true, so a space is always written before the
                // closing brace. For example, the output looks like "SymbolLocationList { Path =
                // ..., ResolvedFileContents =  }".
                if (PrintMembers(sb))
                    sb.Append(" ");
                sb.Append("}");
                return sb.ToString();
            }

            [CompilerGenerated]
            private bool PrintMembers(System.Text.StringBuilder builder)
            {
                builder.Append("Path = ");
                builder.Append(this.Path.ToString());
                builder.Append(", Offsets = ");
                builder.Append(Offsets);
                builder.Append(", Coordinates = ");
                builder.Append(Coordinates);
                builder.Append(", ResolvedFileContents = ");
                builder.Append(ResolvedContents);
                return true;
            }

            public static bool operator !=(SymbolLocation left, SymbolLocation right)

            {
                // Inequality is defined through ==, so both operators share the one field-by-field
                // comparison in Equals(SymbolLocation).
                return !(left == right);
            }

            public static bool operator ==(SymbolLocation left, SymbolLocation right)
            {
                return left.Equals(right);
            }

            [CompilerGenerated]
            public override int GetHashCode()
            {
                // Hashes the same four fields that Equals compares, using the same comparers, so
                // equal locations always produce equal hash codes.
                return ((((EqualityComparer<DocumentPath>.Default.GetHashCode(path) * -1521134295 + EqualityComparer<int[]>.Default.GetHashCode(offsets)) * -1521134295 + EqualityComparer<SourceCoordinates[]>.Default.GetHashCode(coords)) * -1521134295 + EqualityComparer<SourceText>.Default.GetHashCode(ResolvedContents)));
            }

            [CompilerGenerated]
            public override bool Equals(object obj)
            {
                return obj is SymbolLocation && Equals((SymbolLocation)obj);
            }

            [CompilerGenerated]
            public bool Equals(SymbolLocation other)
            {
                // ResolvedContents takes part in equality, so a location compares unequal to a
                // copy of itself made before its contents were resolved.
                return EqualityComparer<DocumentPath>.Default.Equals(path, other.path) && EqualityComparer<int[]>.Default.Equals(offsets, other.offsets) && EqualityComparer<SourceCoordinates[]>.Default.Equals(coords, other.coords) && EqualityComparer<SourceText>.Default.Equals(ResolvedContents, other.ResolvedContents);
            }

            /// <summary>
            /// Deconstructs matches so they can be assigned to new variables
            /// </summary>
            [CompilerGenerated]
            public void Deconstruct(out DocumentPath path, out int[] offsets, out SourceCoordinates[] coords)
            {
                // Deconstruction returns only path, offsets and coordinates; ResolvedContents is
                // left out. This lets callers write var (p, o, c) = location.
                path = Path;
                offsets = Offsets;
                coords = Coordinates;
            }
        }
    }

    /// <summary>
    /// Holds symbol scopes
    /// </summary>
    public class ScopeData : SymbolData
    {
        /// <summary>
        /// Scopes are exposed as a public, settable array with no initializer, so the field is null
        /// until assigned.
        /// </summary>
        public ZalmeZa.Parsing.SemanticOutline.PersistentScope[] Scopes;
    }

    /// <summary>
    /// Holds a JSON list of entries
    /// </summary>
    public class SymbolListing : SymbolData
    {
        /// <summary>
        /// Entries has no initializer and stays null until the producer of the listing assigns it.
        /// </summary>
        public ZalmeZa.FileFormats.JSONObject.List Entries;
    }
}
