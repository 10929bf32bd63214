using System.Xml.Serialization;

namespace ObroVex.Augmentations
{
    /// <summary>
    /// What a quick-edit template asks the AI model to do.
    /// </summary>
    [XmlInclude(typeof(Simple))]
    public abstract class AIQuickEditInstructions
    {
        /// <summary>
        /// Plain prompt text.
        /// </summary>
        public class Simple : AIQuickEditInstructions
        {
            public string Instructions;
        }
    }
}
