using System;

namespace VisualGDB
{
    /// <summary>
    /// The port supplier that the package's debug launches name beside GDBDebugEngine (the same id
    /// AddIn.GetLaunchOptionsXml hands the debug launcher); the two must change together.
    /// </summary>
    public static class GDBPortSupplier
    {
        public const string IdText = "E50058A8-F1CD-4d42-8AC5-C4A605D0DB1E";
        public static readonly Guid Id = new Guid(IdText);
    }
}
