/*
 * Minimal GetInfo request whose Resource selects the branch in DatasourceGetInfo.
 */
namespace BravaLor.Datasources.HubSpot.RUS2015.Support
{
    public class HubSpotGetInfoBase
    {
        public HubSpotGetInfoResource Resource { get; set; }
    }
}
