using Xunit;

namespace CompassTests
{
    /// <summary>
    /// Apart from the other collection, so its wait for the first check runs beside them.
    /// </summary>
    [Collection("updater")]
    public class UpdaterTests
    {
        [Fact]
        public void Checks_for_an_update_five_minutes_after_start_and_finds_none()
        {
            Env.StartBroker();
            Assert.True(Env.BrokerLogged("Current version:"));
            Assert.False(Env.BrokerLogged("Checking for update:", 270));
            Assert.True(Env.BrokerLogged("Check update:False", 60));
        }
    }
}
