namespace BSPEngine
{
    /// <summary>
    /// One independently programmed FLASH bank and its erase pages.
    /// </summary>
    public interface IFLASHBank
    {
        int ID { get; }
        FLASHPage[] Pages { get; }
    }
}
