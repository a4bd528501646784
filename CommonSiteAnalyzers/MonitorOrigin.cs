namespace CommonSiteAnalyzers
{
    /// <summary>
    /// How we came to know about a monitored node (see BACnetMonitor.ShowDiscovery)
    /// </summary>
    public enum MonitorOrigin
    {
        import,
        /// <summary>
        /// Values follow declaration order from 0, so inserting a member renumbers later ones.
        /// </summary>
        bdtProbe,
        fdtProbe,
        opportunisticIAm,
        opportunisticIAmRouter,
        opportunisticOther,
        RouterDiscovery,
        WhatIsNetworkNumber,
        WhoIsDiscovery
    }
}
