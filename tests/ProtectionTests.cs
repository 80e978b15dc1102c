using BravaLor.Datasources.HubSpot.RUS2015.Support;
using System.Text;
using Xunit;

namespace BravaLor.Datasources.HubSpot.RUS2015.Tests
{
    public class ProtectionTests
    {
        [Fact]
        public void EachPairRoundTripsItsOwnDataAndRefusesTheOthers()
        {
            byte[] secret = Encoding.UTF8.GetBytes("refresh token");
            byte[] pass = Protection.ProtectPass(secret);
            byte[] save = Protection.ProtectSave(secret);

            Assert.Equal(secret, Protection.UnprotectPass(pass));
            Assert.Equal(secret, Protection.UnprotectSave(save));
            // Each pair refuses the other's output by returning null, not by throwing.
            Assert.Null(Protection.UnprotectSave(pass));
            Assert.Null(Protection.UnprotectPass(save));
        }
    }
}
