/*
 * Finds a UPnP internet gateway and uses it to open and close UDP port mappings. InitiateDiscovery
 * starts one background run that sends an SSDP root-device search from one chosen IPv4 address per
 * active interface with a gateway. Each reply is fetched and searched for an InternetGatewayDevice
 * with a WANIPConnection or WANPPPConnection service. The first service claimed under the lock
 * supplies the control URL and service type, and the local address on the gateway's subnet is then
 * looked up. DiscoveryComplete is raised by that handler, or at the end of the run when no service
 * was claimed. ForwardPort and DeleteForwardingRule then block while a SOAP request is posted, and
 * UpnpActionResult turns the reply into a success flag and error details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using FinalDays.Common.Extensions;
using FinalDays.Common.Services.Logging;
using Rssdp;
using Rssdp.Infrastructure;

namespace FinalDays.Server.Services.Network
{
    #region UpnpActionResult class

    /// <summary>
    /// Holds the outcome of one SOAP action; on failure the response body is parsed as XML for its
    /// errorCode and errorDescription elements.
    /// </summary>
    class UpnpActionResult
    {
        public bool WasSuccessful { get; }

        /// <summary>
        /// -1 marks that no numeric error code was read; GetFormattedError and the 714 check in
        /// DeleteForwardingRule depend on it.
        /// </summary>
        public int ErrorCode { get; } = -1;

        public string ErrorDescription { get; }

        public UpnpActionResult(HttpResponseMessage response)
        {
            WasSuccessful = response.IsSuccessStatusCode;

            if (!WasSuccessful)
            {
                var xmlDocument = new System.Xml.XmlDocument();
                // With no resolver, loading the body does not fetch external resources named in
                // it.
                xmlDocument.XmlResolver = null;

                // Going through Task.Run and Result makes the constructor wait synchronously for
                // the content stream.
                var documentTask = System.Threading.Tasks.Task.Run(() => response.Content.ReadAsStreamAsync());
                var stream = documentTask.Result;

                xmlDocument.Load(stream);

                int errorCode;

                // An element that is missing, empty or not an integer leaves ErrorCode at -1.
                if (int.TryParse(GetFirstTagValue(xmlDocument, "errorCode"), out errorCode))
                {
                    ErrorCode = errorCode;
                }

                ErrorDescription = GetFirstTagValue(xmlDocument, "errorDescription");
            }
        }

        static string GetFirstTagValue(System.Xml.XmlDocument xmlDocument, string name)
        {
            System.Xml.XmlNodeList nodes = xmlDocument.GetElementsByTagName(name);
            // Returns the value of the first child node of the first matching element, which is
            // the text of a plain element such as <errorCode>402</errorCode>; null when there is
            // no such element or it has no children.
            return nodes.Count > 0 ? nodes[0].FirstChild?.Value : null;
        }

        /// <summary>
        /// Picks one of four shapes: code 402 with description "Invalid Args" gives "402: Invalid
        /// Args", code 402 alone gives "Error code #402", a description without a code gives the
        /// description, and neither gives "Unknown error".
        /// </summary>
        public string GetFormattedError()
        {
            if (ErrorCode != -1)
            {
                return string.IsNullOrEmpty(ErrorDescription)
                    ? string.Format("Error code #{0}", ErrorCode)
                    : $"{ErrorCode}: {ErrorDescription}";
            }

            return string.IsNullOrEmpty(ErrorDescription)
                ? "Unknown error"
                : ErrorDescription;
        }
    }

    #endregion

    class UpnpService
    {
        private readonly object _locker = new object();

        /// <summary>
        /// Set on the first InitiateDiscovery call so that a second call throws instead of starting
        /// another run.
        /// </summary>
        private bool _hasInitiated;

        /// <summary>
        /// Control URL and full service type of the claimed gateway service; both are written
        /// together under _locker and stay null until a service is claimed.
        /// </summary>
        private string _serviceUrl;
        private string _fullServiceType;

        public bool IsAvailable { get; private set; }

        /// <summary>
        /// Local IPv4 address on the gateway's subnet, sent as the internal client in mappings;
        /// null when it could not be found, which makes ForwardPort return false.
        /// </summary>
        private string _localAddress;


        public event EventHandler DiscoveryComplete;


        #region Discover Logic

        public void InitiateDiscovery()
        {
            if (_hasInitiated)
            {
                throw new Exception("UPnP discovery already initiated!");
            }

            _hasInitiated = true;

            // Discovery runs on the thread pool, so this returns at once; callers learn the
            // outcome through DiscoveryComplete and IsAvailable.
            System.Threading.Tasks.Task.Run(() => DiscoverAllAsync());
        }

        private async void DiscoverAllAsync()
        {
            var discoverTasks = new List<System.Threading.Tasks.Task>();

            foreach (var networkInterface in GetRelevantNetworkInterfaces())
            {
                var unicastAddresses = networkInterface.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);

                UnicastIPAddressInformation firstAddress = null;

                // On Windows the loop ranks addresses: a DNS-eligible DHCP address wins and stops
                // the loop, otherwise the first DNS-eligible non-DHCP address, otherwise the first
                // address; A (not eligible), B (eligible, manual), C (eligible, DHCP) gives A,
                // then B, then C.
                foreach (var addressInformation in unicastAddresses)
                {
                    // IsDnsEligible and PrefixOrigin are Windows-only: elsewhere take the first IPv4 address
                    if (!OperatingSystem.IsWindows())
                    {
                        firstAddress = addressInformation;
                        break;
                    }

                    if (!addressInformation.IsDnsEligible)
                    {
                        if (firstAddress == null)
                        {
                            firstAddress = addressInformation;
                        }

                        continue;
                    }

                    if (addressInformation.PrefixOrigin != PrefixOrigin.Dhcp)
                    {
                        if (firstAddress == null || !firstAddress.IsDnsEligible)
                        {
                            firstAddress = addressInformation;
                        }

                        continue;
                    }

                    /* Take the first IP address which is an IPv4 address, has a prefix and is DNS eligible, and have been assigned by DHCP.
                     * This will always choose the user's LAN IP address because only that has a DHCP prefix */

                    firstAddress = addressInformation;
                    break;
                }

                if (firstAddress != null)
                {
                    LogDebug(
                        $"Sending discovery request on {networkInterface.Name} ({firstAddress.Address})...");

                    // One search task per interface; they run concurrently and are awaited
                    // together below.
                    discoverTasks.Add(DiscoverAsync(firstAddress.Address.ToString()));
                }
            }

            if (discoverTasks.Count > 0)
            {
                try
                {
                    // If one interface's search throws, a warning is logged, but a service already
                    // claimed from another interface's reply still counts.
                    await System.Threading.Tasks.Task.WhenAll(discoverTasks);
                }
                catch (Exception ex)
                {
                    LogWarn($"Discovery failed on one or more interfaces! Details:\n{Logger.FormatExceptionForLog(ex)}");
                }
            }

            // When a service was claimed, OnDeviceAvailableAsync has already raised
            // DiscoveryComplete, so here it is raised only for the failure case.
            if (!IsAvailable)
            {
                LogWarn("Failed to find an appropriate UPnP service!");
                DiscoveryComplete?.Invoke(this, EventArgs.Empty);
            }
        }

        private static IEnumerable<NetworkInterface> GetRelevantNetworkInterfaces()
        {
            // Keeps interfaces that are up, neither loopback nor unknown, support IPv4 and have at
            // least one gateway; FindLocalAddressInSameSubnetAs uses the same filter.
            return NetworkInterface.GetAllNetworkInterfaces().Where(ni => ni.NetworkInterfaceType != NetworkInterfaceType.Unknown
                && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && ni.Supports(NetworkInterfaceComponent.IPv4)
                && ni.OperationalStatus == OperationalStatus.Up
                && ni.GetIPProperties().GatewayAddresses.Count > 0);
        }

        private async System.Threading.Tasks.Task DiscoverAsync(string ipAddress)
        {
            // The socket factory is given this interface's address so the search is sent from it.
            using (var deviceLocator =
                new SsdpDeviceLocator(new SsdpCommunicationsServer(new SocketFactory(ipAddress))))
            {
                // Replies are handled only while the search runs; the handler is removed once
                // SearchAsync completes, before the locator is disposed.
                deviceLocator.DeviceAvailable += OnDeviceAvailableAsync;

                deviceLocator.StartListeningForNotifications();
                await deviceLocator.SearchAsync("upnp:rootdevice");
                deviceLocator.StopListeningForNotifications();

                deviceLocator.DeviceAvailable -= OnDeviceAvailableAsync;
            }

            LogDebug("Finished discovery for " + ipAddress);
        }

        private async void OnDeviceAvailableAsync(object sender, DeviceAvailableEventArgs e)
        {
            // Devices already reported as discovered are skipped, so the description is fetched
            // only for new ones.
            if (!e.IsNewlyDiscovered)
            {
                return;
            }

            LogDebug($"Found: {e.DiscoveredDevice.Usn} @ {e.DiscoveredDevice.DescriptionLocation}");

            SsdpDevice foundDevice;

            try
            {
                // Fetching the description can fail for a device; that device is logged and
                // skipped without affecting the others.
                foundDevice = await e.DiscoveredDevice.GetDeviceInfo();
            }
            catch (Exception ex)
            {
                LogDebug(
                    $"Error querying {e.DiscoveredDevice.DescriptionLocation}! Details:\n{Logger.FormatExceptionForLog(ex)}");
                return;
            }

            LogDebug(
                $"[{foundDevice.Uuid}] Retrieved device info: {foundDevice.FriendlyName} ({foundDevice.ModelDescription}, {foundDevice.DeviceType}:{foundDevice.DeviceVersion})");

            var rootDevice = foundDevice as SsdpRootDevice;

            if (rootDevice == null)
            {
                LogDebug($"[{foundDevice.Uuid}] Not a root device!");
                return;
            }

            var gatewayDevice = FindDevice(rootDevice, "InternetGatewayDevice");

            if (gatewayDevice == null)
            {
                LogDebug($"[{foundDevice.Uuid}] Could not find InternetGatewayDevice device!");
                return;
            }

            // WANIPConnection is preferred, and WANPPPConnection is tried only when no IP
            // connection service exists in the tree; both searches start from the root device, not
            // from gatewayDevice.
            var connectionService = FindService(rootDevice, "WANIPConnection")
                                    ?? FindService(rootDevice, "WANPPPConnection");

            if (connectionService == null)
            {
                LogDebug($"[{foundDevice.Uuid}] Could not find WANIPConnection or WANPPPConnection service!");
                return;
            }

            var controlUrl = GetAbsoluteUri(connectionService.ControlUrl, rootDevice);

            LogDebug(
                $"[{foundDevice.Uuid}] {connectionService.ServiceType}:{connectionService.ServiceVersion} service found ({controlUrl})");

            lock (_locker)
            {
                // Several devices or interfaces may reply concurrently; only the first to enter
                // the lock claims the service, and later ones return without raising
                // DiscoveryComplete.
                if (_serviceUrl != null)
                {
                    return;
                }

                _serviceUrl = controlUrl.AbsoluteUri;
                _fullServiceType = connectionService.FullServiceType;

                IsAvailable = true;
            }

            LogInfo(
                $"Using {connectionService.ServiceType}:{connectionService.ServiceVersion} service on {foundDevice.Uuid} ({_serviceUrl})");

            // Runs outside the lock after IsAvailable is already true; until it finishes
            // _localAddress is still null and ForwardPort returns false.
            SetLocalAddress();

            DiscoveryComplete?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Service discovery utilities

        /// <summary>
        /// Depth-first search that checks the device itself before its children, comparing
        /// DeviceType exactly; returns the first match or null.
        /// </summary>
        private SsdpDevice FindDevice(SsdpDevice parentDevice, string deviceType)
        {
            if (parentDevice.DeviceType == deviceType)
            {
                return parentDevice;
            }

            foreach (var device in parentDevice.Devices)
            {
                var result = FindDevice(device, deviceType);

                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// A device's own services are checked before its child devices are searched depth-first;
        /// returns the first match or null.
        /// </summary>
        private SsdpService FindService(SsdpDevice parentDevice, string serviceType)
        {
            foreach (var service in parentDevice.Services)
            {
                if (service.ServiceType == serviceType)
                {
                    return service;
                }
            }

            foreach (var device in parentDevice.Devices)
            {
                var result = FindService(device, serviceType);

                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        private Uri GetAbsoluteUri(Uri uri, SsdpRootDevice rootDevice)
        {
            if (!uri.IsAbsoluteUri)
            {
                // A relative control URL keeps the scheme, host and port of the description
                // location and takes its own path; a description served on port 5000 with control
                // path /ctl resolves to /ctl on that host and port 5000.
                return new Uri(new Uri(rootDevice.Location.GetLeftPart(UriPartial.Authority)), uri);
            }

            return uri;
        }

        #endregion

        #region Determine local address

        private void SetLocalAddress()
        {
            // The gateway host taken from the control URL may be a name or a literal address;
            // GetIPv4Address handles both.
            string serviceDestination = new Uri(_serviceUrl).Host;

            LogDebug("Finding local address in same subnet as: " + serviceDestination);

            var localAddress = FindLocalAddressInSameSubnetAs(serviceDestination);

            if (localAddress != null)
            {
                _localAddress = localAddress.ToString();
                LogInfo("Using local address: " + _localAddress);
            }
            else
            {
                LogError("Could not determine local address!");
                _localAddress = null;
            }
        }

        private IPAddress FindLocalAddressInSameSubnetAs(string hostNameOrAddress)
        {
            IPAddress remoteAddress = GetIPv4Address(hostNameOrAddress);

            if (remoteAddress == null)
            {
                return null;
            }

            foreach (NetworkInterface networkInterface in GetRelevantNetworkInterfaces())
            {
                // Takes the first IPv4 unicast address, across relevant interfaces in order, for
                // which IsInSameSubnet holds with that address's own IPv4 mask.
                var localAddressInformation =
                    networkInterface.GetIPProperties().UnicastAddresses.FirstOrDefault(a =>
                        a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                        && remoteAddress.IsInSameSubnet(a.Address, a.IPv4Mask));

                if (localAddressInformation != null)
                {
                    return localAddressInformation.Address;
                }
            }

            return null;
        }

        private IPAddress GetIPv4Address(string hostNameOrAddress)
        {
            IPAddress ip;
            // An IPv4 literal is returned without a lookup; anything else, including an IPv6
            // literal, goes to DNS.
            if (IPAddress.TryParse(hostNameOrAddress, out ip) &&
                ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                return ip;
            }

            LogDebug("Resolving " + hostNameOrAddress);

            IPHostEntry hostEntry;

            try
            {
                // Only SocketException is caught, so a failed lookup returns null while other
                // exceptions reach the caller.
                hostEntry = System.Net.Dns.GetHostEntry(hostNameOrAddress);
            }
            catch (System.Net.Sockets.SocketException e)
            {
                LogWarn(string.Format("Failed to resolve {0} ({1}: {2}", hostNameOrAddress, e.SocketErrorCode,
                    e.Message));
                return null;
            }

            // Takes the first IPv4 entry the resolver returns; IPv6 entries are skipped.
            var address = hostEntry.AddressList.FirstOrDefault(a =>
                a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);

            if (address != null)
            {
                LogDebug($"Resolved {hostNameOrAddress} to {address}");
                return address;
            }

            LogWarn("No IPv4 address associated with " + hostNameOrAddress);
            return null;
        }

        #endregion

        #region Port forwarding logic

        public bool ForwardPort(int port, string description, bool overwrite = true)
        {
            // Both discovery and the local-address lookup must have succeeded before a mapping can
            // be added.
            if (!IsAvailable || _localAddress == null)
            {
                return false;
            }

            if (overwrite)
            {
                // The delete result is ignored, so a failed delete still lets AddPortMapping be
                // attempted.
                DeleteForwardingRule(port);
            }

            LogDebug($"Forwarding port {port} UDP for {_localAddress}");

            // Maps the same external and internal UDP port to this host, with an empty remote host
            // and a lease duration of 0.
            var argumentData = "<NewRemoteHost></NewRemoteHost>"
                               + $"<NewExternalPort>{port}</NewExternalPort>"
                               + "<NewProtocol>UDP</NewProtocol>"
                               + $"<NewInternalPort>{port}</NewInternalPort>"
                               + "<NewInternalClient>"
                               + _localAddress
                               + "</NewInternalClient><NewEnabled>1</NewEnabled>"
                               + "<NewPortMappingDescription>"
                               + description
                               + "</NewPortMappingDescription>"
                               + "<NewLeaseDuration>0</NewLeaseDuration>";

            try
            {
                var actionTask = System.Threading.Tasks.Task.Run(() =>
                    PerformUpnpActionAsync(_serviceUrl, _fullServiceType, "AddPortMapping", argumentData));

                // Result blocks until the SOAP call finishes or its 30 second timeout expires;
                // failures arrive wrapped in an AggregateException, hence the InnerException
                // message below.
                var result = actionTask.Result;

                if (!result.WasSuccessful)
                {
                    LogWarn("Failed to forward port! (" + result.GetFormattedError() + ")");
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                LogWarn("An error occurred while forwarding the port! " + (e.InnerException ?? e).Message);
                return false;
            }
        }

        public bool DeleteForwardingRule(int port)
        {
            // Unlike ForwardPort, this needs only a claimed service, not a local address.
            if (!IsAvailable)
            {
                return false;
            }

            LogDebug($"Deleting forwarding rule for port {port} UDP");

            var argumentData = "<NewRemoteHost></NewRemoteHost>"
                               + $"<NewExternalPort>{port}</NewExternalPort>"
                               + "<NewProtocol>UDP</NewProtocol>";

            try
            {
                var actionTask = System.Threading.Tasks.Task.Run(() =>
                    PerformUpnpActionAsync(_serviceUrl, _fullServiceType, "DeletePortMapping", argumentData));

                var result = actionTask.Result;

                if (!result.WasSuccessful)
                {
                    // Error 714 is taken to mean the rule is absent, so the delete counts as
                    // successful.
                    if (result.ErrorCode == 714)
                    {
                        LogDebug("Port forwarding rule was not deleted because it does not exist.");
                        return true;
                    }

                    LogWarn("Failed to delete forwarding rule! (" + result.GetFormattedError() + ")");
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                LogWarn("An error occurred while deleting the port forwarding rule! " +
                        (e.InnerException ?? e).Message);
                return false;
            }
        }

        private async System.Threading.Tasks.Task<UpnpActionResult> PerformUpnpActionAsync(string url,
            string fullServiceType, string actionName, string argumentData = "")
        {
            var requestBody =
                $"<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body><u:{actionName} xmlns:u=\"{fullServiceType}\">{argumentData}</u:{actionName}></s:Body></s:Envelope>";

            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(30);

                // The SOAPACTION header names the full service type and the action joined by '#',
                // wrapped in quotes.
                client.DefaultRequestHeaders.Add("SOAPACTION", $"\"{fullServiceType}#{actionName}\"");

                var stringContent = new StringContent(requestBody, System.Text.Encoding.UTF8, "text/xml");

                var response = await client.PostAsync(url, stringContent);

                LogDebug($"UPnP action result = {(int)response.StatusCode} ({response.ReasonPhrase})");

                var content = response.Content;

                var contentType = content.Headers.ContentType;
                LogDebug($"Content type: {contentType} (Charset={contentType?.CharSet})");

                // Quotes around the charset value are stripped before reading, since
                // ReadAsStringAsync picks its decoding from this charset.
                if (!string.IsNullOrEmpty(contentType?.CharSet))
                {
                    contentType.CharSet = contentType.CharSet.Replace("\"", "");
                }

                var body = await content.ReadAsStringAsync();

                LogDebug("UPnP action response:\r\n" + body);

                // A 405 reply becomes an exception, which ForwardPort and DeleteForwardingRule
                // catch and log.
                if (response.StatusCode == HttpStatusCode.MethodNotAllowed)
                {
                    throw new Exception("The UPnP device requires M-POST (which is not supported)!");
                }

                // 200 and 500 pass through because a failed UPnP action reports its error in the
                // body of a 500 response; any other status throws.
                if (response.StatusCode != HttpStatusCode.OK
                    && response.StatusCode != HttpStatusCode.InternalServerError)
                {
                    throw new Exception(
                        $"The UPnP device returned an unexpected result: ({(int)response.StatusCode}) {response.ReasonPhrase}");
                }

                return new UpnpActionResult(response);
            }
        }

        #endregion

        #region Logging utilities

        private void LogDebug(string message)
        {
            Logger.Instance.Debug(FormatUpnpLogMessage(message));
        }

        private void LogInfo(string message)
        {
            Logger.Instance.Info(FormatUpnpLogMessage(message));
        }

        private void LogWarn(string message)
        {
            Logger.Instance.Warn(FormatUpnpLogMessage(message));
        }

        private void LogError(string message)
        {
            Logger.Instance.Error(FormatUpnpLogMessage(message));
        }

        private static string FormatUpnpLogMessage(string message)
        {
            // Every message from this class gets the "[UPnP] " prefix so it can be picked out of
            // the shared log.
            return "[UPnP] " + message;
        }

        #endregion
    }
}
