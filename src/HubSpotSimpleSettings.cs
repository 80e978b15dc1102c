/*
 * Settings for the simple phone datasource; it adds nothing to the inherited authorization fields.
 */
namespace BravaLor.Datasources.HubSpot.RUS2015
{
    public class HubSpotSimpleSettings : HubSpotSettingsBase
    {
    }
}
