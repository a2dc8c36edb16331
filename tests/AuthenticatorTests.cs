using EvvoTra.Authenticators;
using Xunit;

namespace EvvoTra.Tests;

/// <summary>Listing, opening and reading a key, and its PIN, through the libfido2 stand-in.</summary>
public class AuthenticatorTests
{
    public AuthenticatorTests() => KeyPort.Clear();

    [Fact]
    public void ListAndOpenReadTheKeyInThePort()
    {
        // The extra fields follow the fresh lines, so this key has PIN 2468, five retries and a
        // minimum PIN length of six.
        var path = KeyPort.Insert("a", "pin=2468\nretries=5\nmin_pin_length=6");

        var descriptor = Assert.Single(Authenticator.List());
        Assert.Equal(new AuthenticatorDescriptor(path, "Valvavan", "Valvavan Key 4 FIDO2", 0x1ea8, 0xfc25), descriptor);

        using var device = Authenticator.Open(descriptor.Path);
        var info = device.GetInfo();
        Assert.Equal(["U2F_V2", "FIDO_2_0", "FIDO_2_1"], info.Versions);
        Assert.True(info.IsFido2);
        Assert.True(info.SupportsResidentKeys);
        Assert.True(info.SupportsAuthenticatorConfig);
        Assert.True(info.Options["clientPin"]);
        Assert.Equal("7a1c9f3e2b4d4e6f8a0b1c2d3e4f5a6b", info.AaguidHex);
        Assert.Equal("5.4.2", info.FirmwareVersionText);
        Assert.Equal(["usb"], info.Transports);
        Assert.Equal(6, info.MinPinLength);
        Assert.Equal(25, info.RemainingResidentKeys);
        Assert.True(info.HasPin);
        Assert.Equal(5, info.PinRetries);
    }

    [Fact]
    public void WrongCurrentPinIsRefusedAndCostsARetry()
    {
        var path = KeyPort.Insert("a", "pin=2468");
        using var device = Authenticator.Open(path);

        // The current PIN given, 13579, does not match the key's 2468, so the change is refused.
        var error = Assert.Throws<AuthenticatorException>(() => device.SetPin("13579", "1111"));

        Assert.Equal(0x31, error.Code);
        Assert.Equal(7, device.GetPinRetryCount());
        Assert.Equal("2468", KeyPort.Read(path)["pin"]);
    }
}
