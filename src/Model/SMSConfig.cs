/*
 * Holds the SMS sender name, sender id, username and password as plain strings.
 */
namespace elriDor.Model
{
    public class SMSConfig
    {
        public string SMSSender { get; set; }
        public string SMSSenderID { get; set; }
        public string SMSUsername { get; set; }
        public string SMSPassword { get; set; }
    }
}
