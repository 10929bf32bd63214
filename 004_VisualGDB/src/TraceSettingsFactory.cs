/*
 * Builds a TraceSettingsInfo whose serializer reads trace settings and schemas from a byte stream,
 * resolving strings through a string table; schema reading also uses the settings source given to
 * the factory.
 */
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;

public static class TraceSettingsFactory
{
    public static TraceSettingsInfo CreateProvider(string name, ISettingsSource source)
    {
        return new TraceSettingsInfo(name, Diagnostics2.Log, new TraceSettingsSerializer(source));
    }

    private class TraceSettingsSerializer : ITraceSerializer
    {
        /// <summary>
        /// Used only when reading schemas; settings reading ignores it.
        /// </summary>
        private ISettingsSource source;

        public TraceSettingsSerializer(ISettingsSource source)
        {
            this.source = source;
        }

        public ITraceSettingsValue ReadTraceSettings(ref ByteStream stream, ResourceCodecs.StringTable strings)
        {
            return new TraceSettingsValue(TraceSettings.Deserialize(ref stream, strings));
        }

        public ITraceSchemaValue ReadSchema(ref ByteStream stream, ResourceCodecs.StringTable strings)
        {
            return new TraceSchema(SchemaReader.Read(ref stream, source, strings));
        }
    }
}
