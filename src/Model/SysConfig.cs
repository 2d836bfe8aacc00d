/*
 * Holds one string of mobile numbers to alert, unparsed here.
 */
namespace elriDor.Model
{
    public class SysConfig
    {
        public string mobileNbrsToAlert { get; set; }
    }
}
