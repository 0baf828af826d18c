/*
 * Probes whether a URL answers with a success status within a time limit.
 */
using System;
using System.Net.Http;
using System.Threading;

namespace LormeLio
{
    internal static class Net
    {
        /// <summary>
        /// An infinite client timeout leaves the per-call token as the only limit.
        /// </summary>
        private static readonly HttpClient Client = new() { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>GET of url within timeoutMs; true only for a success status. Never throws.</summary>
        public static bool Healthy(string url, int timeoutMs)
        {
            try
            {
                using var cts = new CancellationTokenSource(timeoutMs);
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                using HttpResponseMessage response = Client.Send(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }
    }
}
