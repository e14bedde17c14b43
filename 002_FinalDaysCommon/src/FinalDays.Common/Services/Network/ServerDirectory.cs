/*
 * Registers this server's port with an HTTP directory service at GlobalOptions.ServerDirectoryUrl,
 * and fetches the listing from it. Register starts the request without waiting and only logs
 * failures. QueryAsync returns the response body, or null for a non-success status, and lets
 * exceptions reach its caller.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using FinalDays.Common.Helpers;
using FinalDays.Common.Services.Logging;

namespace FinalDays.Common.Services.Network
{
    public static class ServerDirectory
    {
        private static string BaseUrl => GlobalOptions.ServerDirectoryUrl;

        public static void Register(int port)
        {
            // The continuation runs only when the task faults. t.Exception is an
            // AggregateException, so its InnerException is the exception that RegisterAsync threw.
            RegisterAsync(port)
                .ContinueWith(t => LogUnhandledException(t.Exception.InnerException),
                    TaskContinuationOptions.OnlyOnFaulted);
        }

        private static async Task RegisterAsync(int port)
        {
            using (var client = new HttpClient())
            {
                var response = await client.GetAsync(BaseUrl + "register/?port=" + port);
                var message = "ServerDirectory.Register: " + response.StatusCode;

                // A non-success status is logged as a warning and does not fault the task.
                if (!response.IsSuccessStatusCode)
                {
                    Logger.Instance.Warn(message);
                    return;
                }

                Logger.Instance.Debug(message);
            }
        }

        public static async Task<string> QueryAsync()
        {
            using (var client = new HttpClient())
            using (var response = await client.GetAsync(BaseUrl + "query/"))
            {
                var message = "ServerDirectory.Query: " + response.StatusCode;

                if (!response.IsSuccessStatusCode)
                {
                    Logger.Instance.Warn(message);
                    return null;
                }

                Logger.Instance.Debug(message);

                using (var content = response.Content)
                {
                    return await content.ReadAsStringAsync();
                }
            }
        }

        private static void LogUnhandledException(Exception exception)
        {
            // Unwraps one more level when there is one, so the logged type and message come from
            // the inner exception.
            if (exception.InnerException != null)
            {
                exception = exception.InnerException;
            }

            var message = "Error communicating with the server directory! " + exception.GetType().Name + ": " + exception.Message;
            Logger.Instance.Warn(message);
        }
    }
}
