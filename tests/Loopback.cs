/*
 * Keeps one shared map from URL prefix to target URL. Send registers the creator for a prefix only
 * the first time and afterwards just changes its target. Create rewrites a matching request by
 * appending everything after the prefix to that target.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace JalsaNex.Tests
{
    // Sends the requests for a fixed https host that the launcher names to a stand-in on this machine.
    internal sealed class Loopback : IWebRequestCreate
    {
        private static readonly Dictionary<string, string> Targets = new Dictionary<string, string>();

        public static void Send(string prefix, string url)
        {
            lock (Targets)
            {
                if (!Targets.ContainsKey(prefix)) WebRequest.RegisterPrefix(prefix, new Loopback());
                Targets[prefix] = url;
            }
        }

        public WebRequest Create(Uri uri)
        {
            lock (Targets)
                foreach (var pair in Targets)
                    if (uri.AbsoluteUri.StartsWith(pair.Key, StringComparison.OrdinalIgnoreCase))
                        return WebRequest.Create(pair.Value + uri.AbsoluteUri.Substring(pair.Key.Length));
            throw new InvalidOperationException(uri + " has no stand-in");
        }
    }
}
