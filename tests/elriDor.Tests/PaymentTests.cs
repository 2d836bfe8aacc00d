/*
 * Drives the service's RT, EOBD and EOW tick handlers against the database. Each test seeds
 * merchants, standing orders and transactions, runs one handler, then checks so_history, payments,
 * transaction status, the decrypted SO file, the log and the SMS output. Status 0 means untouched
 * and 1 means paid into a pending-execution SO. hour(true) gives a time that is already due, and
 * hour(false) a time the run must wait for.
 */
using System;
using System.IO;
using Xunit;

namespace elriDor.Tests
{
    public class PaymentTests : ServiceTest
    {
        private const string iban = "MT84MALT011000012345MTLCAST001S";

        // The SO file that the run wrote decrypts to the CSV of its records.
        private static string soFile(string soUniqueNumber)
        {
            // Decrypts the SO file recorded in so_history with the same key that ServiceTests
            // round-trips, giving the CSV that the assertions search.
            string filePath = (string)sql("SELECT file_path FROM so_history WHERE so_unique_number = @p0", soUniqueNumber);
            return new AESEncDecryption().AesDecryptString(File.ReadAllText(filePath), "YOUR_16_CHAR_KEY");
        }

        private static string paidSO(int merchantID)
        {
            // Returns the SO number of the merchant's history row whose payment is PENDING
            // EXECUTION; it is expected to be null when nothing was paid.
            return (string)sql("SELECT h.so_unique_number FROM so_history h JOIN payments p ON p.so_unique_number = h.so_unique_number WHERE h.merchant_id = @p0 AND p.payment_status = 'PENDING EXECUTION'", merchantID);
        }

        [Fact]
        public void anRTRunPaysEachTransactionAndWaivesTheCommissionOverTheLimit()
        {
            int cafe = merchant("Cafe", 10);
            // Rate 1.5 with limit 0: T1's 33.33 gives 0.49995, which is expected to round to a
            // commission of 0.50, leaving 33.33 - 0.50 = 32.83 paid.
            standingOrder(cafe, "RT", iban, "Cafe Ltd", "ASTRO Bank", 1.5m, 0, false);
            transaction("T1", cafe, 33.33m, 0);
            int bar = merchant("Bar", 10);
            standingOrder(bar, "RT", "DE89370400440532013000", "Bar GmbH", "ASTRO Bank", 2, 10, false);
            // An earlier SO already charged Bar 11 in commission, above the limit of 10 on Bar's
            // standing order. T2's commission is therefore expected to be 0 and its total the full
            // 100.
            sql("INSERT INTO so_history (so_unique_number, merchant_id, merchant_so_id, so_type, iban, total_amount, total_commission, total_nbr_of_records) VALUES ('OLD', @p0, 0, 'RT', 'x', 500, 11, 1)", bar);
            transaction("T2", bar, 100, 10);

            run(s => s.RTWorkProcess(null, null));

            Assert.Equal("T1", paidSO(cafe));
            Assert.Equal(32.83m, (decimal)sql("SELECT total_amount FROM so_history WHERE so_unique_number = 'T1'"));
            Assert.Equal(0.50m, (decimal)sql("SELECT total_commission FROM so_history WHERE so_unique_number = 'T1'"));
            Assert.Equal("T2", paidSO(bar));
            Assert.Equal(0m, (decimal)sql("SELECT total_commission FROM so_history WHERE so_unique_number = 'T2'"));
            Assert.Equal(100m, (decimal)sql("SELECT total_amount FROM so_history WHERE so_unique_number = 'T2'"));
            Assert.Equal(1, status("T1"));
            Assert.Equal(1, status("T2"));
            Assert.NotNull(sql("SELECT last_so_date FROM merchants WHERE merchant_id = @p0", cafe) as DateTime?);
            Assert.Contains("\"T1\",\"MT31ASTR00000000000000000001\",\"" + iban + "\",\"Cafe Ltd\"", soFile("T1"));
            // The file name ends in the record count and the summed totals: 2 records and 32.83 +
            // 100 = 132.83.
            Assert.Matches("\\+35699000001\tELRIDOR\tRT SO file : SOExec_\\d{12}_2_132.83.csv was generated and executed", sms());
        }

        [Fact]
        public void theTraceOfARunMasksPasswordsAndSecrets()
        {
            // The flag is reset in finally, so tracing goes off even when the run throws.
            Global.getInstance("false").isTrace = true;
            try
            {
                run(s => s.RTWorkProcess(null, null));
            }
            finally
            {
                Global.getInstance("false").isTrace = false;
            }

            // Configured secrets are expected to appear masked as **** and to be absent from the
            // log.
            Assert.Contains("client_secret = ****, PRODUCTION_client_secret = ****", log());
            Assert.DoesNotContain("elridor-secret", log());
            Assert.DoesNotContain("elridor-pass", log());
            Assert.DoesNotContain("sms-pass", log());
        }

        [Fact]
        public void anEOBDRunPaysOneSOPerMerchantAndDay()
        {
            sql("UPDATE so_config SET eobd_time = @p0", hour(true));
            int cafe = merchant("Cafe", 10);
            standingOrder(cafe, "EOBD", iban, "Cafe Ltd", "ASTRO Bank", 1.5m, 0, false);
            transaction("T1", cafe, 33.33m, 0);
            transaction("T2", cafe, 100, 10);

            run(s => s.EOBDWorkProcess(null, null));

            // On a non-business day the run is expected only to log that, so the later checks need
            // a business day.
            if (!isBusinessDay())
            {
                Assert.Contains("TODAY IS NOT A BUSINESS DAY", log());
                Assert.Equal(0, status("T1"));
                return;
            }
            string soUniqueNumber = paidSO(cafe);
            Assert.Equal("T1,T2", (string)sql("SELECT map_to_trans FROM so_history WHERE so_unique_number = @p0", soUniqueNumber));
            // The expected 1.85 fits 1.5% of the amount less tips. 33.33 gives 0.49995 and 100 -
            // 10 = 90 gives 1.35, which sum to 1.85 after rounding. The total is then 133.33 -
            // 1.85 = 131.48.
            Assert.Equal(1.85m, (decimal)sql("SELECT total_commission FROM so_history WHERE so_unique_number = @p0", soUniqueNumber));
            Assert.Equal(131.48m, (decimal)sql("SELECT total_amount FROM so_history WHERE so_unique_number = @p0", soUniqueNumber));
            Assert.Contains(",\"131.48\",", soFile(soUniqueNumber));
            Assert.Equal(1, status("T1"));
            Assert.Equal(1, status("T2"));
            Assert.Contains("EOBD SO file : SOExec_", sms());
        }

        [Fact]
        public void anEOWRunPaysOnItsDayAtItsHour()
        {
            sql("UPDATE so_config SET eow_day = @p0, eow_time = @p1", DateTime.Now.DayOfWeek.ToString(), hour(true));
            int cafe = merchant("Cafe", 10);
            standingOrder(cafe, "EOW", iban, "Cafe Ltd", "ASTRO Bank", 0, 0, false);
            transaction("T1", cafe, 60, 0);

            run(s => s.EOWWorkProcess(null, null));

            if (!isBusinessDay())
            {
                Assert.Contains("TODAY IS NOT A BUSINESS DAY", log());
                return;
            }
            Assert.NotNull(paidSO(cafe));
            Assert.Equal(1, status("T1"));
            Assert.Contains("EOW SO file : SOExec_", sms());
        }

        [Fact]
        public void anEOWRunWaitsForEOWTimeNotEOBDTime()
        {
            // Today is the EOW day but only the EOBD time is due, and the EOW run is expected to
            // wait for eow_time.
            sql("UPDATE so_config SET eow_day = @p0, eow_time = @p1, eobd_time = @p2", DateTime.Now.DayOfWeek.ToString(), hour(false), hour(true));
            int cafe = merchant("Cafe", 10);
            standingOrder(cafe, "EOW", iban, "Cafe Ltd", "ASTRO Bank", 0, 0, false);
            transaction("T1", cafe, 60, 0);

            run(s => s.EOWWorkProcess(null, null));
            if (isBusinessDay())
            {
                Assert.Contains("EOWPROCESS | WARNING | Waiting for hour  : " + hour(false), log());
                Assert.Equal(0, status("T1"));
            }

            // Swapping the two hours makes eow_time due, so the second run pays T1 on a business
            // day.
            sql("UPDATE so_config SET eow_time = @p0, eobd_time = @p1", hour(true), hour(false));
            run(s => s.EOWWorkProcess(null, null));
            Assert.Equal(isBusinessDay() ? 1 : 0, status("T1"));
        }

        [Fact]
        public void aMerchantUnderItsMinimumIsLeftOut()
        {
            // Minimum of 50: Cafe's 49.99 is expected to be skipped and Bar's exact 50 paid, so an
            // amount equal to the minimum qualifies.
            int cafe = merchant("Cafe", 50);
            standingOrder(cafe, "RT", iban, "Cafe Ltd", "ASTRO Bank", 0, 0, false);
            transaction("T1", cafe, 49.99m, 0);
            int bar = merchant("Bar", 50);
            standingOrder(bar, "RT", iban, "Bar Ltd", "ASTRO Bank", 0, 0, false);
            transaction("T2", bar, 50, 0);

            run(s => s.RTWorkProcess(null, null));

            Assert.Equal(0, status("T1"));
            Assert.Null(paidSO(cafe));
            Assert.Equal(1, status("T2"));
            Assert.Contains("_1_50", sms());
        }

        [Fact]
        public void aRefusedPaymentIsLoggedAndNotified()
        {
            int cafe = merchant("Cafe", 0);
            // The empty beneficiary name is the only change from a paying setup, and the payment
            // call is expected to refuse it.
            standingOrder(cafe, "RT", iban, "", "ASTRO Bank", 0, 0, false);
            transaction("T1", cafe, 20, 0);

            run(s => s.RTWorkProcess(null, null));

            Assert.Equal(0, status("T1"));
            // The refusal is expected to be logged with the response body, counted as an API
            // failure and stored as a notification, and no SMS is sent.
            Assert.Contains("RTPROCESS | ERROR | Payment Initiation Failed : {\"error\": \"payment refused\"", log());
            Assert.Contains("0 executed, 0 DBFailure, 1 APIFailure, 0 PendingTrsf", log());
            Assert.StartsWith("Payment Initiation Failed", (string)sql("SELECT body FROM bo_module_notifications WHERE subject = 'RT SO'"));
            Assert.Equal("", sms());
        }

        [Fact]
        public void aTransferToAnotherBankWaitsForItsHour()
        {
            sql("UPDATE so_config SET ext_trsf_time = @p0", hour(false));
            int cafe = merchant("Cafe", 0);
            // A beneficiary bank other than ASTRO Bank is expected to wait for ext_trsf_time,
            // leaving T1 unpaid and counted as PendingTrsf rather than as a failure.
            standingOrder(cafe, "RT", iban, "Cafe Ltd", "Other Bank", 0, 0, false);
            transaction("T1", cafe, 20, 0);

            run(s => s.RTWorkProcess(null, null));

            Assert.Equal(0, status("T1"));
            Assert.Contains("RTPROCESS | WARNING | Inter Bank Transfer - Waiting for hour  : " + hour(false), log());
            Assert.Contains("0 executed, 0 DBFailure, 0 APIFailure, 1 PendingTrsf", log());
        }
    }
}
