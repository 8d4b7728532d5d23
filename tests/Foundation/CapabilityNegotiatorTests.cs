using Rensadex.CapabilityRegistry;

namespace Rensadex.Tests.Foundation;

public class CapabilityNegotiatorTests
{
    /// <summary>
    /// Same major required and supported not older; "1.2" equals "1.2.0".
    /// </summary>
    [Theory]
    [InlineData("1.2", "1.2.0", true)]
    [InlineData("1.2", "1.4.1", true)]
    [InlineData("1.4", "1.2", false)]
    [InlineData("1.0", "2.0", false)]
    public void Supported_version_must_share_the_major_and_not_be_older(string requested, string supported, bool expected)
    {
        Assert.Equal(expected, new CapabilityNegotiator().IsCompatible(requested, supported));
    }

    [Fact]
    public void Malformed_versions_throw()
    {
        Assert.Throws<FormatException>(() => new CapabilityNegotiator().IsCompatible("one", "1.0"));
    }
}
