/*
 * Returns the "url" of the first rule in which every "match" property names a client info key
 * whose value matches that property's regex.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zennorio.Updater2
{
    internal static class JsonRegexMatch
    {
        internal static string FindFirstMatch(Dictionary<string, string> clientInfoDict, JArray rules, Action<Exception> onError)
        {
            foreach (var rule in rules)
            {
                try
                {
                    var match = (JObject)rule["match"];

                    // A key missing from the client info fails the rule; an empty "match" object
                    // matches any client.
                    if (match.Properties().All(p => clientInfoDict.TryGetValue(p.Name, out var value) && Regex.IsMatch(value, (string)p.Value)))
                        return (string)rule["url"];
                }
                catch (Exception ex)
                {
                    // A broken rule, such as one with an invalid regex or no "match" object, is
                    // reported and skipped; null is returned when no rule matches.
                    onError(ex);
                }
            }

            return null;
        }
    }
}
