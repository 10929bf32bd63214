namespace BSPEngine
{
    /// <summary>
    /// A device as a BSP describes it.
    /// </summary>
    public class MCU
    {
        public string ID;
        public string UserFriendlyName;
        public string FamilyID;

        public override string ToString() => UserFriendlyName ?? ID;
    }
}
