using System;

using System.Text;
using System.Net;
using System.Net.Sockets;

namespace SpinnakerNET.GUI.WPFControls
{
    class IPAddressValidator
    {
        #region Member functions

        /* 
         * This provides the logic to check IP address inputs from the IP Address control
         *
         * This class need not be instantiated, and it really should only be called in the fashion
         * of IPAddressValidator.ValidateIPConfig(address, mask, gateway, ref errors) -- It will return 
         * a IPConfiguration object that can be immediately assigned to the camera.
         */
        public static IPConfiguration ValidateIPConfig(string ipAddress, string netMask, string gateway, ref string errors)
        {
            byte[] bytes = new byte[4];
            System.Net.IPAddress zeroAddress = new System.Net.IPAddress(bytes);

            IPConfiguration ipConfig = new IPConfiguration();
            System.Text.StringBuilder issueBuilder = new System.Text.StringBuilder();

            //check to see if the IP value entered by user is correct.
            System.Net.IPAddress tempIP = new System.Net.IPAddress(bytes);
            if (ipAddress == null || ipAddress.Equals(zeroAddress.ToString()))
            {
                issueBuilder.Append("Invalid IP address entered. Please enter a valid IPv4 address.\n");
            }
            else
            {
                if (!System.Net.IPAddress.TryParse(ipAddress, out tempIP) ||
                    tempIP.AddressFamily != AddressFamily.InterNetwork)
                {
                    issueBuilder.Append("Invalid IP address entered. Please enter a valid IPv4 address.\n");
                }
            }
            //check to see if the subnet mask entered by the user is valid
            System.Net.IPAddress tempSubnet = new System.Net.IPAddress(bytes);
            if (netMask == null)
            {
                issueBuilder.Append("Invalid subnet mask entered. Please enter a valid subnet mask.\n");
            }
            else
            {
                if (!System.Net.IPAddress.TryParse(netMask, out tempSubnet) ||
                    tempSubnet.AddressFamily != AddressFamily.InterNetwork)
                {
                    issueBuilder.Append("Invalid subnet mask entered. Please enter a valid IPv4 address for the subnet mask.\n");
                }
            }
            //check to see if the gateway ip address is valid
            System.Net.IPAddress tempGateway = new System.Net.IPAddress(bytes);
            if (!System.Net.IPAddress.TryParse(gateway, out tempGateway) ||
                tempGateway.AddressFamily != AddressFamily.InterNetwork)
            {
                issueBuilder.Append("Invalid default gateway IP address entered. Please enter a valid IPv4 address for the default gateway.\n");
            }
            // check to see if there were errors
            if (issueBuilder.Length > 0)
            {
                errors = issueBuilder.ToString();
                // The parse errors are gathered, so one call can report all three. Every later
                // check returns its own single message, replacing errors. All failures return the
                // all-zero default config.
                return ipConfig;
            }
            // okay, now if we get to this spot we can be sure that our input data are valid octets
            // this next bit figures out how many network bits are in our subnet mask and saves this value
            uint tempNetmask = (uint)IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(tempSubnet.GetAddressBytes(), 0));
            uint msk = 0x01;
            uint hostBits = 0;
            int bits = 32;
            // this first loop initializes the mask and calculates the bit at which it starts
            while ((tempNetmask & msk) == 0)
            {
                msk = msk << 1;
                hostBits++;
                if (--bits == 0)
                {
                    errors = "Invalid subnet mask entered. Missing network portion of mask.\n";
                    return ipConfig;
                }
            }
            uint networkBits = 0;
            // this second loop counts the number of 1 bits in subnet mask
            while ((tempNetmask & msk) != 0)
            {
                msk = msk << 1;
                networkBits++;
                if (--bits == 0)
                    break;
            }
            // error checking for proper subnet mask
            if (hostBits == 0)
            {
                errors = "Invalid subnet mask entered. Host field missing in subnet mask.\n";
                return ipConfig;
            }
            if(networkBits == 0)
            {
                errors = "Invalid subnet mask entered. Network field missing in subnet mask.\n";
                return ipConfig;
            }
            // If any bits are left over, a zero lies above the run of ones, so the mask is not
            // contiguous.
            if (bits != 0)
            {
                errors = "Invalid subnet mask entered. Network field cannot contain zeros.\n";
                return ipConfig;
            }
            // Now we can calculate the host part of the IP address
            uint netmaskFlip = (uint)~IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(tempSubnet.GetAddressBytes(), 0));
            uint ipHostPart = netmaskFlip & (uint)IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(tempIP.GetAddressBytes(), 0));
            // A host part of 0 is the network address, and a host part of all ones is the subnet
            // broadcast.
            if (ipHostPart == 0)
            {
                errors = "Invalid IP address entered. Host portion cannot be zero.\n";
                return ipConfig;
            }
            else if (ipHostPart == netmaskFlip)
            {
                errors = "Invalid IP address entered. Cannot use broadcast address for device.\n";
                return ipConfig;
            }
            // check gateway and see if it lives in the same subnet range as the IP address of device
            if (gateway != null && !gateway.Equals(zeroAddress.ToString()))
            {
                // Both are masked down to their network part. They must match for the gateway to
                // be on the device's subnet.
                uint ipNetworkPart = (uint)IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(tempIP.GetAddressBytes(), 0)) & tempNetmask;
                uint gatewayNetworkPart = (uint)IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(tempGateway.GetAddressBytes(), 0)) & tempNetmask;
                
                if (ipNetworkPart != gatewayNetworkPart)
                {
                    errors = "Invalid default gateway address entered. Specified gateway is on a different subnet.\n";
                    return ipConfig;
                }
                // now check to see if the gateway is sitting on a properly set up subnet
                uint gatewayHostPart = netmaskFlip & (uint)IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(tempGateway.GetAddressBytes(), 0));

                if (gatewayHostPart == 0)
                {
                    errors = "Invalid default gateway address entered. Host portion cannot be zero.\n";
                    return ipConfig;
                }
                else if (gatewayHostPart == netmaskFlip)
                {
                    errors = "Invalid default gateway address entered. Cannot use broadcast address for gateway.\n";
                    return ipConfig;
                }
                else if (gatewayHostPart == ipHostPart)
                {
                    errors = "Invalid default gateway address entered. The default gateway address is the same as the IP address.\n";
                    return ipConfig;
                }
            }
            // if we've made it this far we're good, therefore we'll assign the IPConfiguration object
            // the new values
            ipConfig = new IPConfiguration(tempIP, tempSubnet, tempGateway);
            return ipConfig;
        }
        #endregion
    }
}
