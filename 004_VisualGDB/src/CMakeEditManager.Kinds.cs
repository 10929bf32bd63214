internal partial class CMakeEditManager
{
    public partial class TargetState
    {
        /// <summary>
        /// A target whose removal is written to the scripts but not yet seen in a reloaded model;
        /// the project tree leaves it out (ESP-IDF components, nRF Connect target groups).
        /// </summary>
        public bool IsHidden => this is TargetRecord record && record.IsPendingDeletion;
    }
}
