/*
 * Builds the server list from an online directory, then contacts each listed server directly.
 * QueryForServers fetches the directory text on a worker task; PopulateServers checks its header,
 * merges the addresses into a fresh list, resolves host names and swaps that list in, then raises
 * QuerySucceeded or QueryFailed. Afterwards the base Update calls RefreshServers, which sends
 * discovery requests to servers that are due, and routes replies through FindServerDetail, which
 * matches known endpoints only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using FinalDays.Client.Models;
using FinalDays.Common.Extensions;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.Network;
using Lidgren.Network;

namespace FinalDays.Client.Services.Network
{
    internal class OnlineServerFinder : ServerFinder
    {
        private const string QueryResultHeader = "Final Days Server List v1\n";

        public override void QueryForServers()
        {
            var serverDirTask = Task.Run(() => ServerDirectory.QueryAsync());

            // Exactly one of the two continuations runs: this one when the task completes without
            // faulting, the next one when it faults.
            serverDirTask.ContinueWith(
                t =>
                {
                    PopulateServers(t.Result);
                },
                TaskContinuationOptions.NotOnFaulted);

            serverDirTask.ContinueWith(
                t =>
                {
                    // t.Exception is an AggregateException, so its InnerException is the first
                    // real error from the query.
                    HandleQueryException(t.Exception.InnerException);
                },
                TaskContinuationOptions.OnlyOnFaulted);
        }

        private void HandleQueryException(Exception exception)
        {
            // Unwraps one more level, so the log shows the innermost cause when the error wraps
            // another.
            if (exception.InnerException != null)
            {
                exception = exception.InnerException;
            }
            Logger.Instance.Warn($"Error querying the server directory! {exception.GetType().Name}: {exception.Message}");
            OnQueryFailed();
        }

        private void PopulateServers(string queryResult)
        {
            if (queryResult == null)
            {
                OnQueryFailed();
                return;
            }

            // The directory's reply must begin with this exact header line; any other text is
            // logged and reported as a failure.
            if (!queryResult.StartsWith(QueryResultHeader))
            {
                Logger.Instance.Warn($"Received invalid data from server directory!");
                Logger.Instance.Debug(queryResult);
                OnQueryFailed();
                return;
            }

            var serverAddresses = GetServerAddresses(queryResult).ToList();
            // When only the header is present, the query counts as successful and the current list
            // is left as it is.
            if (serverAddresses.IsEmpty())
            {
                OnQuerySucceeded();
                return;
            }

            // Disabled entries are dropped here, so they are absent from the list that replaces
            // the old one.
            var serverDetailsCopy = ServerDetails.Where(sd => !sd.IsDisabled).ToList();

            // New entries are created only for addresses whose text differs from every kept
            // entry's FullAddress.
            var newServerDetails = serverAddresses.Where(address => serverDetailsCopy.All(sd => sd.FullAddress != address)).Select(address => new ServerDetail(address));
            serverDetailsCopy.AddRange(newServerDetails);

            // Host names are resolved in parallel, and only for entries that have a host but no
            // endpoint yet.
            Parallel.ForEach(serverDetailsCopy.Where(sd => sd.IpEndPoint == null && sd.HostAddress != null), serverDetail =>
            {
                serverDetail.Resolve();
            });

            // The old list object is never modified; this complete new list replaces it in one
            // assignment.
            ServerDetails = serverDetailsCopy;

            OnQuerySucceeded();
        }

        private static IEnumerable<string> GetServerAddresses(string result)
        {
            // Example: "Final Days Server List v1\na\nb\na\n" gives "a" and "b"; Skip(1) drops the
            // header line, and empty lines and duplicates are removed.
            return result.Split(new []{ '\n' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Distinct();
        }

        protected override void RefreshServers()
        {
            var services = ServerDetails.Where(sd => sd.IsReadyForNextDiscovery).ToList();
            foreach (var server in services)
            {
                server.SendDiscoveryRequest(Client);
            }
        }

        protected override ServerDetail FindServerDetail(IPEndPoint ipEndPoint)
        {
            // Only endpoints already listed are matched; the base class ignores replies from
            // anywhere else when this returns null.
            return ServerDetails.FirstOrDefault(sd => sd.IpEndPoint.Equals(ipEndPoint));
        }
    }
}
