namespace DraleRel
{
    //
    // Summary:
    //     Gender of the current user.
    [Windows.Foundation.Metadata.VersionAttribute(17235968)]
    public enum Gender
    {
        //
        // Summary:
        //     Female
        Female,
        //
        // Summary:
        //     Male
        Male,
        //
        // Summary:
        //     Unknown
        Unknown,
    }
}
