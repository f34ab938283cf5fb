namespace DraleRel
{
    //
    // Summary:
    //     The display orientations of the ad display of the ZentezaAd instance.
    [Windows.Foundation.Metadata.VersionAttribute(17235968)]
    public enum DisplayOrientations
    {
        //
        // Summary:
        //     Portrait orientation. The height is set larger than the width.
        Portrait,
        //
        // Summary:
        //     Landscape orientation. The width is set larger than the height.
        Landscape,
        //
        // Summary:
        //     Automatic rotation, Zenteza ad display plays in the best orientation that fits
        //     the app.
        AutoRotate,
    }
}
