/*
 * Classifies one request by matching "METHOD path" against fixed regex patterns and reading the
 * Type, PushID and EMCBID named groups. If the path has no EMCBID, it is taken from the body's
 * idAgent property. A request that matches no pattern leaves Type, EMCBID and PushID null.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace EMCBDataHandler.Web.API
{
    public class EMCBMessage
    {
        /// <summary>
        /// The patterns are unanchored, and the leading "/?" accepts paths with or without a slash,
        /// as in batch keys.
        /// </summary>
        private readonly string[] RequestPatterns = {
            "PUT /?v1/meter(?<Type>Waveform)s/(?<PushID>[^/]+)",
            "PATCH /?v1/meter(?<Type>Waveform)s/(?<PushID>[^/]+)",
            "PUT /?v1/meter(?<Type>FastRMS)/(?<PushID>[^/]+)",
            "PATCH /?v1/meter(?<Type>FastRMS)/(?<PushID>[^/]+)",
            "PUT /?v1/meter/(?<EMCBID>[^/]+)/current(?<Type>IntervalData)"
        };

        public EMCBMessage(string method, string path, string data)
        {
            var request = method + " " + path;
            var match = Match(request);

            Type = GetType(match);
            EMCBID = GetEMCBID(match, data);
            PushID = GetPushID(match);

            Method = method;
            Path = path;
            Data = data;
        }

        public string Type { get; }
        public string EMCBID { get; }
        public string PushID { get; }

        public string Method { get; }
        public string Path { get; }
        public string Data { get; }

        private Match Match(string path)
        {
            // Patterns are tried in list order and the first successful match wins; null when none
            // match.
            return RequestPatterns.Select(pattern => Regex.Match(path, pattern)).FirstOrDefault(match => match.Success);
        }

        private string GetType(Match pathMatch)
        {
            return GetValue("Type", pathMatch);
        }

        private string GetEMCBID(Match pathMatch, string data)
        {
            if (pathMatch == null)
            {
                return null;
            }

            var emcbID = GetValue("EMCBID", pathMatch);
            // A group the matched pattern lacks yields "", so Waveform and FastRMS paths fall back
            // to the body; "PUT /v1/meterFastRMS/p1" gives PushID "p1" and the EMCBID from
            // idAgent.
            if (String.IsNullOrEmpty(emcbID))
            {
                // Here data must be a JSON object, or JObject.Parse throws; a missing idAgent
                // leaves EMCBID null.
                dynamic jData = JObject.Parse(data);
                emcbID = jData.idAgent;
            }

            return emcbID;
        }

        private string GetPushID(Match pathMatch)
        {
            return GetValue("PushID", pathMatch);
        }

        private string GetValue(string groupName, Match pathMatch)
        {
            if (pathMatch == null)
            {
                return null;
            }

            return pathMatch.Groups[groupName]?.Value;
        }
    }
}
