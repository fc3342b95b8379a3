/*
 * Answers network requests from the IPC connection: switch the machine to DHCP, apply a static
 * IPv4 address, mask, gateway and DNS pair, report the current settings, or report whether DHCP is
 * on. Reads use System.Net.NetworkInformation and look only at the first adapter that is up, is
 * not loopback and has a gateway. Writes go through WMI Win32_NetworkAdapterConfiguration and
 * touch every instance whose IPEnabled is true, so reads and writes may not cover the same set of
 * adapters. Static settings arrive as JSON in the IPInfo shape, and tryToSetStaticIP validates all
 * five strings before it writes anything.
 */
using System.Management;
using System.Text.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Linq;


namespace core.Network
{
    /// <summary>
    /// JSON shape for set-static-ip and get-current-ip-info; with default JsonSerializer options
    /// the property names are matched as written, and any property absent from the input stays
    /// null.
    /// </summary>
    class IPInfo
    {
        public string ip { get; set; }
        public string subnet { get; set; }
        public string gateway { get; set; }
        public string primaryDNS { get; set; }
        public string secondaryDNS { get; set; }
    }
    static class Network
    {
        public static void registerMessages()
        {
            IPCConnection.getConnection().On("enable-dhcp", () =>
            {
                // With no active adapter isDHCPEnabled returns false, so enableDHCP still runs in
                // that case.
                if (isDHCPEnabled() == false)
                {
                    Logger.Log("- Requesting enable dhcp: enabling dhcp");
                    enableDHCP();
                }
                else
                {
                    Logger.Log("- Requesting enable dhcp: Already enabled");
                }
            });
            IPCConnection.getConnection().On<string>("set-static-ip", (ipInfo) =>
            {
                Logger.Log("- Setting static IP");
                // A field missing from the JSON stays null, and checkIPAddress then fails on it,
                // so no settings are written.
                IPInfo info = JsonSerializer.Deserialize<IPInfo>(ipInfo);
                Logger.Log(" - IP: " + info.ip);
                Logger.Log(" - Subnet: " + info.subnet);
                Logger.Log(" - Gateway: " + info.gateway);
                Logger.Log(" - Primary DNS: " + info.primaryDNS);
                Logger.Log(" - Secondary DNS: " + info.secondaryDNS);
                // False means at least one of the five fields did not parse, and in that case
                // nothing has been changed.
                if (!tryToSetStaticIP(info))
                {
                    Logger.Log(" - Failed to set static IP: incorrect info");
                }
            });
            // When the first active adapter uses DHCP, or no adapter qualifies, the reply is an
            // IPInfo whose fields are all null.
            IPCConnection.getConnection().On<string>("get-current-ip-info", () =>
            {
                Logger.Log("- Getting current IP info");
                IPInfo data = getCurrentIPInfo();
                Logger.Log(" - IP: " + data.ip);
                Logger.Log(" - Subnet: " + data.subnet);
                Logger.Log(" - Gateway: " + data.gateway);
                Logger.Log(" - Primary DNS: " + data.primaryDNS);
                Logger.Log(" - Secondary DNS: " + data.secondaryDNS);
                return JsonSerializer.Serialize(data);
            });
            IPCConnection.getConnection().On<string>("get-dhcp-enabled", () =>
            {
                // Reply is the JSON literal true or false.
                return JsonSerializer.Serialize(isDHCPEnabled());
            });
        }
        /**the adapter in use: up, not loopback, with a gateway */
        private static bool isActiveAdapter(NetworkInterface adapter)
        {
            // Requiring at least one gateway address limits the choice to adapters that have a
            // default route configured.
            return adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && adapter.GetIPProperties().GatewayAddresses.Count > 0;
        }
        /**check if dhcp is enabled 
         * see https://stackoverflow.com/questions/2014920/how-to-check-whether-dhcp-is-enabled-or-not-in-c-sharp/51670102#51670102
         */
        private static bool isDHCPEnabled()
        {
            // Only the first qualifying adapter is checked, so the order from
            // GetAllNetworkInterfaces decides the answer when several qualify.
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces().Where(isActiveAdapter).ToArray();
            if (interfaces.Length > 0)
            {
                if (interfaces[0].GetIPProperties().GetIPv4Properties().IsDhcpEnabled)
                {
                    return true;
                }
            }
            return false;
        }
        private static void enableDHCP()
        {
            ManagementClass objMC = new ManagementClass("Win32_NetworkAdapterConfiguration");
            foreach (ManagementObject objMO in objMC.GetInstances())
            {
                if ((bool)objMO["IPEnabled"])
                {
                    try
                    {
                        // The parameter object is taken before EnableDHCP, and its null search
                        // order is applied afterwards, which clears static DNS servers so that DNS
                        // also comes from DHCP.
                        ManagementBaseObject setDNS = objMO.GetMethodParameters("SetDNSServerSearchOrder");
                        setDNS["DNSServerSearchOrder"] = null;
                        objMO.InvokeMethod("EnableDHCP", null, null);
                        objMO.InvokeMethod("SetDNSServerSearchOrder", setDNS, null);
                    }
                    catch
                    {
                        // An exception on one adapter ends the whole method, so later adapters are
                        // left as they were.
                        return;
                    }
                }
            }

        }

        /**check the ip address
         * https://stackoverflow.com/questions/7516656/how-do-you-check-if-an-ip-address-is-in-a-valid-format/43528307
         */
        private static bool checkIPAddress(string ipAddress, out string formattedIPAddress)
        {
            formattedIPAddress = "0.0.0.0";
            bool validAddress = System.Net.IPAddress.TryParse(ipAddress, out System.Net.IPAddress address);
            if (validAddress)
            {
                // TryParse accepts any IPv4 or IPv6 text and does not check that a value is a
                // usable mask, so the output is the normalized text of whatever address parsed.
                formattedIPAddress = address.ToString();
            }
            return validAddress;
        }
        /**set the static ip addresses */
        private static void setIPAndMask(string ipAddress, string subnetMask)
        {
            ManagementClass objMC = new ManagementClass("Win32_NetworkAdapterConfiguration");
            foreach (ManagementObject objMO in objMC.GetInstances())
            {
                if ((bool)objMO["IPEnabled"])
                {
                    // WMI expects arrays here, so the single address and mask are each wrapped in
                    // a one-element array at matching positions.
                    ManagementBaseObject setIP = objMO.GetMethodParameters("EnableStatic");
                    setIP["IPAddress"] = new string[] { ipAddress };
                    setIP["SubnetMask"] = new string[] { subnetMask };
                    objMO.InvokeMethod("EnableStatic", setIP, null);
                }
            }
        }
        private static void setGateway(string gateway) { 
            ManagementClass objMC = new ManagementClass("Win32_NetworkAdapterConfiguration");
            foreach (ManagementObject objMO in objMC.GetInstances())
            {
                if ((bool)objMO["IPEnabled"])
                {
                    ManagementBaseObject setGateway = objMO.GetMethodParameters("SetGateways");
                    setGateway["DefaultIPGateway"] = new string[] { gateway };
                    // The metric array pairs index by index with the gateway array, so this single
                    // gateway gets metric 1.
                    setGateway["GatewayCostMetric"] = new int[] { 1 };
                    objMO.InvokeMethod("SetGateways", setGateway, null);
                }
            }
        }
        private static void setDNS(string primaryDNS, string secondaryDNS)
        {
            // Array order sets lookup priority: primary first, then secondary.
            string[] dnsServers = { primaryDNS, secondaryDNS };

            ManagementClass objMC = new ManagementClass("Win32_NetworkAdapterConfiguration");
            foreach (ManagementObject objMO in objMC.GetInstances())
            {
                if ((bool)objMO["IPEnabled"])
                {
                    ManagementBaseObject setDNS = objMO.GetMethodParameters("SetDNSServerSearchOrder");
                    if (setDNS != null)
                    {
                        setDNS["DNSServerSearchOrder"] = dnsServers;
                        objMO.InvokeMethod("SetDNSServerSearchOrder", setDNS, null);
                    }
                }
            }
        }
        private static bool tryToSetStaticIP(IPInfo ipInfo)
        {
            // Fields are checked in this order, and the first one that fails returns false before
            // any WMI call is made.
            if (!checkIPAddress(ipInfo.ip, out string ip))
            {
                return false;
            }
            if (!checkIPAddress(ipInfo.subnet, out string subnet))
            {
                return false;
            }
            if (!checkIPAddress(ipInfo.gateway, out string gateway))
            {
                return false;
            }
            if (!checkIPAddress(ipInfo.primaryDNS, out string primaryDNS))
            {
                return false;
            }
            if (!checkIPAddress(ipInfo.secondaryDNS, out string secondaryDNS))
            {
                return false;
            }
            // Address and mask are applied first, then the gateway, then DNS, each in a separate
            // pass over the adapters.
            setIPAndMask(ip, subnet);
            setGateway(gateway);
            setDNS(primaryDNS, secondaryDNS);
            return true;
        }
        /** getting the dns https://stackoverflow.com/questions/2053842/how-do-i-get-the-control-the-computers-dns-from-c-sharp */
        private static IPInfo getCurrentIPInfo()
        {
            IPInfo retVal = new IPInfo();
            // Selects the adapter the same way as isDHCPEnabled, so both report on the same
            // adapter.
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces().Where(isActiveAdapter).ToArray();
            if (interfaces.Length > 0)
            {
                NetworkInterface adapter = interfaces[0];
                IPInterfaceProperties properties = adapter.GetIPProperties();
                // Only static configurations are reported; an adapter using DHCP gets an empty
                // result.
                if (properties.GetIPv4Properties().IsDhcpEnabled)
                {
                    return retVal;
                }
                // Takes the first IPv4 unicast address and its mask; IPv6 entries are skipped, and
                // ip and subnet stay null when the adapter has no IPv4 address.
                foreach (UnicastIPAddressInformation ip in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        retVal.ip = ip.Address.ToString();
                        retVal.subnet = ip.IPv4Mask.ToString();
                        break;
                    }
                }
                if (properties.GatewayAddresses.Count > 0)
                {
                    // Only the first gateway is reported.
                    retVal.gateway = properties.GatewayAddresses[0].Address.ToString();
                }
                if (properties.DnsAddresses.Count > 0)
                {
                    // DNS servers are read by position, so for example three servers fill
                    // primaryDNS and secondaryDNS from entries 0 and 1 and drop the third.
                    retVal.primaryDNS = properties.DnsAddresses[0].ToString();
                }
                if (properties.DnsAddresses.Count > 1)
                {
                    retVal.secondaryDNS = properties.DnsAddresses[1].ToString();
                }
            }
            return retVal;
        }

    }
}
