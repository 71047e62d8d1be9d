using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScrollShot.Tests {
  public class SelfTests {
    // What --self-test runs: matching, stitching, composition, settings, launcher, button states,
    // layout, block choice and the scroll percent rule.
    [Fact] public void BuiltInSuitePasses() { Assert.Equal(0, TestHost.OnUi(Matcher.SelfTest)); }
  }
}
