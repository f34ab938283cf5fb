namespace DraleRel
{
    //
    // Summary:
    //     Possible configuration settings
    internal enum ConfigConnectionType
    {
        WIFI,
        OTHER,
    }

}
