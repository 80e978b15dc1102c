namespace BravaLor.Datasources.HubSpot.RUS2015.Support
{
    /// <summary>
    /// What a GetInfo request asks for.
    /// </summary>
    public enum HubSpotGetInfoResource
    {
        Info,
        AuthorizationUrl
    }
}
