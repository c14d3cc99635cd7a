/*
 * Checks QvmLanEndpoint.IsLan on loopback, the private IPv4 blocks, an IPv4 address mapped into
 * IPv6, an IPv6 unique-local address and public addresses.
 */
using System.Net;
using Syrilio.Qvm;
using Xunit;

namespace Syrilio.Tests.Qvm;

public class QvmLanEndpointTests
{
    [Theory]
    [InlineData("127.0.0.1", true)]
    [InlineData("10.1.2.3", true)]
    [InlineData("172.20.0.1", true)]
    [InlineData("172.32.0.1", false)]
    [InlineData("192.168.1.5", true)]
    [InlineData("::ffff:192.168.1.5", true)]
    [InlineData("fd00::1", true)]
    [InlineData("8.8.8.8", false)]
    [InlineData("2001:db8::1", false)]
    public void Lan_addresses(string address, bool lan) => Assert.Equal(lan, QvmLanEndpoint.IsLan(IPAddress.Parse(address)));
}
