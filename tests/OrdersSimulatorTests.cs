using Xunit;

namespace Solvelin.Ace.Tests
{
    public class OrdersSimulatorTests
    {
        [Fact]
        public void Placeholder() { Assert.True(true); }
    }
}
