/*
 * Base for server browsers. It owns a Lidgren client used only for discovery and the list of known
 * servers. Update must be called regularly: it drains incoming messages, passes discovery
 * responses to the matching entry, times out stale entries and lets the subclass send fresh
 * requests. Subclasses supply how servers are queried, refreshed and matched by endpoint, and
 * report results through the protected On… methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using FinalDays.Client.Models;
using Lidgren.Network;

namespace FinalDays.Client.Services.Network
{
    internal abstract class ServerFinder
    {
        /// <summary>
        /// The setter is public so a subclass can replace the whole list at once.
        /// </summary>
        public List<ServerDetail> ServerDetails { get; set; }

        public event EventHandler QuerySucceeded;
        public event EventHandler QueryFailed;
        public event EventHandler<ServerDetail> DiscoveryReceived;

        protected readonly NetClient Client;

        public abstract void QueryForServers();
        protected abstract void RefreshServers();
        protected abstract ServerDetail FindServerDetail(IPEndPoint ipEndPoint);

        protected ServerFinder()
        {
            ServerDetails = new List<ServerDetail>();

            var config = new NetPeerConfiguration("FinalDays");
            // Discovery requests are turned off, so this client only takes in responses and never
            // answers other peers' requests.
            config.DisableMessageType(NetIncomingMessageType.DiscoveryRequest);
            Client = new NetClient(config);
            // The client starts in the constructor, so the subclasses' discovery sends need no
            // separate start call.
            Client.Start();
        }

        public void Update()
        {
            NetIncomingMessage msg;
            while ((msg = Client.ReadMessage()) != null)
            {
                // Message types other than discovery responses are read and discarded.
                if (msg.MessageType == NetIncomingMessageType.DiscoveryResponse)
                {
                    ProcessDiscoveryResponse(msg);
                }
            }

            // Timeouts are checked before refreshing, within the same Update.
            CheckForTimeouts();

            RefreshServers();
        }

        private void ProcessDiscoveryResponse(NetIncomingMessage msg)
        {
            var sd = FindServerDetail(msg.SenderEndPoint);
            if (sd == null)
            {
                return;
            }

            sd.ProcessDiscoveryResponse(msg);

            // DiscoveryReceived fires only once the entry reports that discovery is complete, not
            // on every response.
            if (!sd.HasDiscovered)
            {
                return;
            }

            DiscoveryReceived?.Invoke(this, sd);
        }

        private void CheckForTimeouts()
        {
            // The timed-out entries are collected into a separate list first, so the list is not
            // enumerated while Timeout runs on each entry.
            var failed = ServerDetails.Where(sd => sd.HasTimedOut).ToList();
            foreach (var serverDetail in failed)
            {
                serverDetail.Timeout();
            }
        }

        protected void OnQuerySucceeded()
        {
            QuerySucceeded?.Invoke(this, EventArgs.Empty);
        }

        protected void OnQueryFailed()
        {
            QueryFailed?.Invoke(this, EventArgs.Empty);
        }
    }
}
