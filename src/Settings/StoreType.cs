namespace CydeRex.Settings
{
    /// <summary>
    /// The install type. Store is a single store; SS and HQ are named by their InstallType codes.
    /// </summary>
    public enum StoreType
    {
        Store,
        SS,
        HQ
    }
}
