/*
 * Pairs an account number with its description.
 */
namespace elriDor.Model
{
    public class SysAccount
    {
        public string AccountNo { get; set; }
        public string Description { get; set; }
    }
}
