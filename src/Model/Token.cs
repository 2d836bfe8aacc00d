/*
 * Holds an access token and its token type as strings.
 */
namespace elriDor.Model
{
    public class Token
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
    }
}
