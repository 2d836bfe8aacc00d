/*
 * Bundles a request's URL, method type, header dictionary, authorization flag and body, plus a
 * response string; nothing is checked, and headers starts null.
 */
using System.Collections.Generic;

namespace elriDor.Model
{
    public class RestAPIRequest
    {
        public string URL { get; set; }
        public string methodType { get; set; }
        public Dictionary<string, string> headers { get; set; }
        public bool requireAuthorization { get; set; }
        public string body { get; set; }
        public string response { get; set; }
    }
}
