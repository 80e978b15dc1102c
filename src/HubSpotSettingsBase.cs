/*
 * Authorization input: a HubSpot authorization code, or a refresh token used when no code is
 * given.
 */
namespace BravaLor.Datasources.HubSpot.RUS2015
{
    public class HubSpotSettingsBase
    {
        public HubSpotSettingsBase()
        {
        }

        public string AuthorizationCode { get; set; }

        public string RefreshToken { get; set; }
    }
}
