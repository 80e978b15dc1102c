namespace BravaLor.Datasources.HubSpot.RUS2015.API
{
    /// <summary>
    /// One HubSpot endpoint that the datasource reads. Name chooses the API call.
    /// </summary>
    public class HubSpotEndpoint
    {
        public string Name { get; set; }
    }
}
