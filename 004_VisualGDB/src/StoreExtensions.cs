/*
 * Adapts a category-based setting writer into an ILogSink2 whose Write sends each text to one
 * fixed category.
 */
using System;

public static class StoreExtensions
{
    /// <summary>
    /// Returns null for a null writer, so the wrapper never holds a null m_Writer.
    /// </summary>
    public static ILogSink2 AsWriter<TCategory>(this ISettingWriter<TCategory> writer, TCategory category) where TCategory : Enum
    {
        if (writer == null)
            return null;

        return new BoundStoreWriter<TCategory>(writer, category);
    }

    private class BoundStoreWriter<TCategory> : ILogSink2 where TCategory : Enum
    {
        private ISettingWriter<TCategory> m_Writer;
        private TCategory m_Category;

        public BoundStoreWriter(ISettingWriter<TCategory> writer, TCategory category)
        {
            m_Writer = writer;
            m_Category = category;
        }

        public void Write(string text)
        {
            m_Writer.Write(m_Category, text);
        }
    }
}
