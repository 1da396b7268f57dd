using Xunit;

namespace CompassTests
{
    /// <summary>
    /// The tests that share the broker of this process, and the programs joined to it, run one
    /// after the other in this collection.
    /// </summary>
    [CollectionDefinition("compass")]
    public class CompassCollection : ICollectionFixture<CompassFixture>
    {
    }

    public class CompassFixture
    {
        public CompassFixture()
        {
            Env.StartBroker();
        }
    }
}
