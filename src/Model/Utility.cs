/*
 * A string key and value plus an isProduction flag.
 */
namespace elriDor.Model
{
    public class Utility
    {
        public string utilityKey { get; set; }
        public string utilityValue { get; set; }
        public bool isProduction { get; set; }
    }
}
