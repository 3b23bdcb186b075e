/*
 * Tests UtilityClass conversions between dotted IPv4 text, big-endian longs, binary strings and
 * MAC text, IPAddressValidator's checks on an address, mask and gateway, and IPAddressControl's
 * reading of its four text boxes. The assembly attribute below applies to every test class in this
 * assembly.
 */
using SpinnakerNET.GUI.WPFControls;
using Xunit;

// The stand-in system, the settings file and Mono's Windows Forms are shared by the whole run: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpinnakerNET.GUI.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void IPAddressConvertsToAndFromBigEndianLong()
        {
            // The first dotted byte is the most significant: 0xC0 is 192, 0x01 is 1.
            Assert.Equal("192.168.1.1", UtilityClass.LongToIP(0xC0A80101));
            Assert.Equal(0xC0A80101, UtilityClass.IP2Long("192.168.1.1"));
            Assert.Equal("255.255.255.255", UtilityClass.LongToIPV4String(0xFFFFFFFF));
            // All ones read as an unsigned 32-bit decimal, 4294967295.
            Assert.Equal("4294967295", UtilityClass.IPV4ToLongString("255.255.255.255"));
            // The round trip through a binary string gives 0xC0A80101 in decimal, 3232235777.
            Assert.Equal("3232235777", UtilityClass.BinaryToIntegerString(UtilityClass.IntegerToBinaryString(0xC0A80101)));
        }

        [Fact]
        public void MacAddressBecomesColonTextAndBack()
        {
            string text = UtilityClass.LongToMacAddressString(0x001A2B3C4D5E);

            Assert.Equal("00::1A::2B::3C::4D::5E", text);
            // Removing the double colons gives twelve hex digits, not a decimal number.
            Assert.Equal("001A2B3C4D5E", UtilityClass.MacAddressToLongString(text));
        }

        [Fact]
        public void ValidatorAcceptsValidConfiguration()
        {
            // Passed by ref; validation messages are written into it, and it stays empty for a
            // valid configuration.
            string errors = string.Empty;

            IPConfiguration config = IPAddressValidator.ValidateIPConfig("192.168.1.10", "255.255.255.0", "192.168.1.1", ref errors);

            Assert.Equal(string.Empty, errors);
            Assert.Equal("192.168.1.10", config.Address.ToString());
            Assert.Equal("255.255.255.0", config.NetMask.ToString());
            Assert.Equal("192.168.1.1", config.Gateway.ToString());
        }

        /// <summary>
        /// Each row breaks one rule, checking unparseable or zero or IPv6 addresses, bad masks,
        /// host parts of all zeros or all ones, and a gateway off the subnet or equal to the
        /// address.
        /// </summary>
        [Theory]
        [InlineData("0.0.0.0", "255.255.255.0", "0.0.0.0", "Invalid IP address entered. Please enter")]
        [InlineData("::1", "255.255.255.0", "0.0.0.0", "Invalid IP address entered. Please enter")]
        [InlineData("192.168.1.10", "abc", "0.0.0.0", "Invalid subnet mask entered. Please enter")]
        [InlineData("192.168.1.10", "255.255.255.0", "x", "Invalid default gateway IP address entered")]
        [InlineData("192.168.1.10", "0.0.0.0", "0.0.0.0", "Missing network portion")]
        [InlineData("192.168.1.10", "255.255.255.255", "0.0.0.0", "Host field missing")]
        [InlineData("192.168.1.10", "255.0.255.0", "0.0.0.0", "Network field cannot contain zeros")]
        [InlineData("192.168.1.0", "255.255.255.0", "0.0.0.0", "IP address entered. Host portion cannot be zero")]
        [InlineData("192.168.1.255", "255.255.255.0", "0.0.0.0", "Cannot use broadcast address for device")]
        [InlineData("192.168.1.10", "255.255.255.0", "192.168.2.1", "gateway is on a different subnet")]
        [InlineData("192.168.1.10", "255.255.255.0", "192.168.1.0", "gateway address entered. Host portion cannot be zero")]
        [InlineData("192.168.1.10", "255.255.255.0", "192.168.1.255", "Cannot use broadcast address for gateway")]
        [InlineData("192.168.1.10", "255.255.255.0", "192.168.1.10", "same as the IP address")]
        public void ValidatorRejectsInvalidConfiguration(string ip, string mask, string gateway, string message)
        {
            string errors = string.Empty;

            IPConfiguration config = IPAddressValidator.ValidateIPConfig(ip, mask, gateway, ref errors);

            Assert.Contains(message, errors);
            Assert.Equal("0.0.0.0", config.Address.ToString());
            Assert.Equal("0.0.0.0", config.NetMask.ToString());
            Assert.Equal("0.0.0.0", config.Gateway.ToString());
        }

        /// <summary>
        /// A box value over 255 is read as 255.
        /// </summary>
        [Theory]
        [InlineData("192", "168", "1", "5", "192.168.1.5")]
        [InlineData("300", "168", "1", "5", "255.168.1.5")]
        public void AddressControlReadsItsFourBoxes(string b1, string b2, string b3, string b4, string expected)
        {
            using (IPAddressControl control = new IPAddressControl())
            {
                // Boxes are looked up by child control name, txtIP1 to txtIP4.
                control.Controls["txtIP1"].Text = b1;
                control.Controls["txtIP2"].Text = b2;
                control.Controls["txtIP3"].Text = b3;
                control.Controls["txtIP4"].Text = b4;

                Assert.Equal(expected, control.IPAddressInString);
            }
        }
    }
}
