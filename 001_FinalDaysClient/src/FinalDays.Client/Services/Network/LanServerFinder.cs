/*
 * Finds game servers on the local network by broadcasting Lidgren discovery requests and recording
 * every endpoint that answers. The base class's Update drives it: it calls RefreshServers each
 * tick, which re-broadcasts at most once per DiscoveryInterval, and routes each response through
 * FindServerDetail.
 */
using System.Linq;
using System.Net;
using Lidgren.Network;

namespace FinalDays.Client.Services.Network
{
    internal class LanServerFinder : ServerFinder
    {
        private double _lastDiscoverSentAt;

        /// <summary>
        /// Seconds between broadcasts, compared against NetTime.Now, which Lidgren reports in
        /// seconds.
        /// </summary>
        private const double DiscoveryInterval = 5d;

        public override void QueryForServers()
        {
            Client.DiscoverLocalPeers(30205);

            // The send time is kept both to throttle RefreshServers and to stamp each responder's
            // discovery start time.
            _lastDiscoverSentAt = NetTime.Now;
        }

        protected override void RefreshServers()
        {
            if (NetTime.Now - _lastDiscoverSentAt < DiscoveryInterval)
            {
                return;
            }

            QueryForServers();
        }

        protected override Models.ServerDetail FindServerDetail(IPEndPoint ipEndPoint)
        {
            // Any responder is accepted, so a server that was never listed gets a new entry here
            // instead of being ignored.
            var serverDetail = ServerDetails.FirstOrDefault(sd => sd.IpEndPoint.Equals(ipEndPoint));
            if (serverDetail == null)
            {
                serverDetail = new Models.ServerDetail(ipEndPoint);
                ServerDetails.Add(serverDetail);
            }
            // Every reply is stamped with the latest broadcast time, including replies from
            // servers found earlier.
            serverDetail.SetDiscoverStartTime(_lastDiscoverSentAt);
            return serverDetail;
        }
    }
}
