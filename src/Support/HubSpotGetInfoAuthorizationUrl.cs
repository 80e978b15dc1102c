/*
 * Request type for the authorization-URL GetInfo case; it carries only the inherited Resource.
 */
namespace BravaLor.Datasources.HubSpot.RUS2015.Support
{
    class HubSpotGetInfoAuthorizationUrl : HubSpotGetInfoBase
    {
    }
}
