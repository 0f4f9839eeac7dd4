/*
 * Checks that the lock taken by Start refuses a second Start in the same process until Stop
 * releases it.
 */
using MutexManager;
using Xunit;

namespace iBlockGateway.Tests
{
  public class SingleInstanceTests
  {
    [Fact]
    public void SecondStartIsRefusedUntilStop()
    {
      Assert.True(SingleInstance.Start());
      Assert.False(SingleInstance.Start());
      SingleInstance.Stop();
      Assert.True(SingleInstance.Start());
      SingleInstance.Stop();
    }
  }
}
