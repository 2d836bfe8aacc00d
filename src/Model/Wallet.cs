/*
 * Holds a wallet user's id, name and mobile number, with a decimal maximum balance and daily,
 * weekly and monthly credit limits.
 */
namespace elriDor.Model
{
    public class Wallet
    {
        public int UserID { get; set; }
        public string FullName { get; set; }
        public string MobileNo { get; set; }
        public decimal MaxBalanceAmount { get; set; }
        public decimal DailyCreditLimit { get; set; }
        public decimal WeeklyCreditLimit { get; set; }
        public decimal MonthlyCreditLimit { get; set; }
    }
}
