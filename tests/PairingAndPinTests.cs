/*
 * Tests how the typed pairing code is parsed and how the temporary PIN is generated. TryParse
 * trims the input, drops a scheme and trailing slashes, and splits at the last slash: the code is
 * the last segment and the server is everything before it. ToString gives back a form that parses
 * to an equal value. Generate returns digits only, never shorter than CtapMinLength, and refuses
 * lengths above CtapMaxLength.
 */
using EvvoTra.Communication;
using EvvoTra.Provisioning;
using Xunit;

namespace EvvoTra.Tests;

/// <summary>The pairing code the operator types, and the temporary PIN put on a key.</summary>
public class PairingAndPinTests
{
    [Fact]
    public void PairingCodeWithSchemeAndTrailingSlashesParsesToServerAndCode()
    {
        Assert.True(PairingConnectionInfo.TryParse(" https://company.example/ABCD2345// ", out var info));
        Assert.Equal(new PairingConnectionInfo("company.example", "ABCD2345"), info);
        Assert.Equal("company.example/ABCD2345", info!.ToString());
        Assert.True(PairingConnectionInfo.TryParse(info.ToString(), out var again));
        Assert.Equal(info, again);
    }

    [Fact]
    public void PairingCodeAfterAPathKeepsThePathInTheServer()
    {
        // Only the last segment is the code, so /orca stays with the server.
        Assert.True(PairingConnectionInfo.TryParse("host.example/orca/XY12", out var info));
        Assert.Equal("host.example/orca", info!.Server);
        Assert.Equal("XY12", info.Code);
    }

    /// <summary>
    /// These are refused: an empty or blank line, a code with no server, a slash with no server,
    /// and a server whose code is blank after trimming.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData("ABCD2345")]
    [InlineData("/ABCD2345")]
    [InlineData("https://company.example/ /")]
    public void PairingCodeWithoutBothPartsIsRefused(string value)
    {
        Assert.False(PairingConnectionInfo.TryParse(value, out var info));
        Assert.Null(info);
    }

    [Fact]
    public void TemporaryPinIsDigitsAtLeastFourAndAsLongAsTheKeyAsks()
    {
        // A requested length of 0 is raised to CtapMinLength.
        var shortest = TemporaryPin.Generate(0);
        Assert.Equal(TemporaryPin.CtapMinLength, shortest.Length);
        Assert.All(shortest, c => Assert.InRange(c, '0', '9'));
        Assert.Equal(12, TemporaryPin.Generate(12).Length);
    }

    [Fact]
    public void TemporaryPinPastTheCtapMaximumIsRefused()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => TemporaryPin.Generate(TemporaryPin.CtapMaxLength + 1));
    }
}
