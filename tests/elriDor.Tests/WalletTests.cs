/*
 * Checks the service's EOBD work process on wallet standing orders. Each test builds wallets,
 * merchants, SOs and transactions in the freshly reset database, sets eobd_time to the current
 * hour and calls the handler once. It then checks wallet balances, reconciliation status, history
 * rows, notifications, the log and the SMS outbox. On a Saturday or Sunday a test only checks the
 * log line and returns early.
 */
using Xunit;

namespace elriDor.Tests
{
    public class WalletTests : ServiceTest
    {
        // A merchant whose EOBD wallet SO credits the wallet of userID, with one transaction of
        // 100 with 10 of tips at 1.5 percent: 98.65 to credit.
        private static int walletSO(int userID, string transactionNumber, decimal maxBalance, decimal dailyLimit)
        {
            // userID 1 gives an IBAN ending in 99990001 and the phone +35679000001, which the SMS
            // assertions expect. The wallet stores the IBAN encrypted, and the SO stores it in
            // plain form.
            string iban = "MT98ASTR0000000000999900" + userID.ToString("D4");
            sql("INSERT INTO wallets VALUES (@p0, @p1, @p2, @p3, @p4, @p5, 10000, 10000)", userID, "Owner " + userID, "+3567900" + userID.ToString("D4"),
                new AESEncDecryption().AesEncryptString(iban, "YOUR_16_CHAR_KEY"), maxBalance, dailyLimit);
            int merchantID = merchant("Shop " + userID, 10);
            standingOrder(merchantID, "EOBD", iban, "Owner " + userID, "ASTRO Bank", 1.5m, 0, true);
            transaction(transactionNumber, merchantID, 100, 10);
            return merchantID;
        }

        private static decimal balance(int userID)
        {
            // COALESCE gives 0 for a user with no rows, which the decimal cast needs.
            return (decimal)sql("SELECT COALESCE(SUM(amount), 0) FROM wallet_transactions WHERE user_id = @p0", userID);
        }

        private bool runEOBD()
        {
            // hour(true) sets the configured time to the current hour.
            sql("UPDATE so_config SET eobd_time = @p0", hour(true));
            // The timer handler is called directly, with a null sender and null arguments.
            run(s => s.EOBDWorkProcess(null, null));
            if (!isBusinessDay())
            {
                Assert.Contains("TODAY IS NOT A BUSINESS DAY", log());
            }
            return isBusinessDay();
        }

        [Fact]
        public void anEOBDRunCreditsAWalletSO()
        {
            // A maximum balance of 1000 and a daily limit of 500 both leave room for the 98.65
            // credit.
            int merchantID = walletSO(1, "T1", 1000, 500);

            if (!runEOBD())
            {
                return;
            }
            Assert.Equal(98.65m, balance(1));
            Assert.Equal(98.65m, (decimal)sql("SELECT total_amount FROM so_history WHERE merchant_id = @p0 AND map_to_trans = 'T1'", merchantID));
            Assert.Equal(2, status("T1"));
            // as DateTime? gives null for a DBNull value, so this checks that the date was set.
            Assert.NotNull(sql("SELECT last_so_date FROM merchants WHERE merchant_id = @p0", merchantID) as System.DateTime?);
            Assert.Contains("+35679000001\tELRIDOR\tDear Owner 1, your wallet was credited with EUR 98.65", sms());
            Assert.Contains("+35699000001\tELRIDOR\tEOBD SO file : SOExec_", sms());
        }

        [Fact]
        public void aCreditOverTheMaximumBalanceOrALimitIsRefused()
        {
            // The 950 already in wallet 1 plus 98.65 would exceed its maximum of 1000.
            int full = walletSO(1, "T1", 1000, 5000);
            sql("INSERT INTO wallet_transactions (user_id, amount, is_credit, is_completed) VALUES (1, 950, true, true)");
            // Wallet 2's daily limit of 50 is below the 98.65 credit.
            int limited = walletSO(2, "T2", 1000, 50);

            if (!runEOBD())
            {
                return;
            }
            Assert.Equal(950m, balance(1));
            Assert.Equal(0m, balance(2));
            // A refused credit leaves the transaction at status 0, unlike the 2 set after a
            // credit.
            Assert.Equal(0, status("T1"));
            Assert.Equal(0, status("T2"));
            // Both log lines are expected to carry the merchant id that walletSO returned.
            Assert.Contains("EOBDPROCESS | ERROR | MerchantID " + full + " reached max balance", log());
            Assert.Contains("EOBDPROCESS | ERROR | UserID " + limited + " reached daily limit", log());
            // One notification is expected for each refused credit.
            Assert.Equal(2L, (long)sql("SELECT count(*) FROM bo_module_notifications WHERE subject = 'EOBD SO'"));
            Assert.Contains("+35699000001\tELRIDOR\tMerchant ID " + full + " reached his maximum allowed balance.", sms());
            Assert.Contains("+35699000001\tELRIDOR\tMerchant ID " + limited + " reached his allowed daily limit.", sms());
        }
    }
}
