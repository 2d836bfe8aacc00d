/*
 * Tests start and stop logging, the AES helper used for account numbers, and how tick handlers
 * behave without configuration or while processing is off or in maintenance.
 */
using Xunit;

namespace elriDor.Tests
{
    public class ServiceTests : ServiceTest
    {
        [Fact]
        public void startLogsTheDefaultDelaysAndStopLogsTheTicks()
        {
            using (TestService service = new TestService())
            {
                // start is expected to log default first delays of 10000, 5000, 15000 and 20000 ms
                // for EOBD, RT, Rec and EOW.
                service.start();
                Assert.Contains("START | EOBDSTART | initialEOBDTimerDelay = 10000", log());
                Assert.Contains("START | RTSTART | initialRTTimerDelay = 5000", log());
                Assert.Contains("START | RecSTART | initialRecTimerDelay = 15000", log());
                Assert.Contains("START | EOWSTART | initialEOWTimerDelay = 20000", log());
                service.RTWorkProcess(null, null);
                // stop reports each timer's tick count, and only the single RT call counts.
                service.stop();
                Assert.Contains("STOP | EOBDSTOP | EOBDTicks = 0", log());
                Assert.Contains("STOP | RTSTOP | RTTicks = 1", log());
                Assert.Contains("STOP | RecSTOP | RecTicks = 0", log());
                Assert.Contains("STOP | EOWSTOP | EOWTicks = 0", log());
            }
        }

        [Fact]
        public void accountNumbersRoundTripThroughAESAndTheStoredAccountDecrypts()
        {
            AESEncDecryption encDec = new AESEncDecryption();
            string encrypted = encDec.AesEncryptString("MT84MALT011000012345MTLCAST001S", "YOUR_16_CHAR_KEY");
            Assert.NotEqual("MT84MALT011000012345MTLCAST001S", encrypted);
            // The same text and key are expected to encrypt to identical output, and both decrypt
            // methods are expected to restore the IBAN.
            Assert.Equal(encrypted, encDec.AesEncryptString("MT84MALT011000012345MTLCAST001S", "YOUR_16_CHAR_KEY"));
            Assert.Equal("MT84MALT011000012345MTLCAST001S", encDec.AesDecryptString(encrypted, "YOUR_16_CHAR_KEY"));
            Assert.Equal("MT84MALT011000012345MTLCAST001S", encDec.AESVerifyAndDecrypt(encrypted, "YOUR_16_CHAR_KEY"));
            // The seeded sys_accounts number is stored encrypted under the same key.
            Assert.Equal("AS12ASTR00000000009999000001", encDec.AesDecryptString((string)sql("SELECT account_no FROM sys_accounts"), "YOUR_16_CHAR_KEY"));
        }

        [Fact]
        public void aRunWithoutSOConfigLogsTheErrorAndFallsBackToItsDefaultDelay()
        {
            // Without so_config, EOBD and Rec are expected to log an error and fall back to their
            // start defaults, 10000 and 15000 ms, as next tick 2.
            sql("DELETE FROM so_config");
            run(s =>
            {
                s.EOBDWorkProcess(null, null);
                s.RecWorkProcess(null, null);
            });
            Assert.Contains("EOBDPROCESS | ERROR | Couldnt get so configuration-Didnt Run The Service  NEXT TICK = 2 IN 10000 ms", log());
            Assert.Contains("RecPROCESS | ERROR | Couldnt get so configuration-Didnt Run The Service  NEXT TICK = 2 IN 15000 ms", log());
        }

        [Fact]
        public void aRunWithTheProcessOffOrInMaintenanceDoesNoPaymentWork()
        {
            int merchantID = merchant("Cafe", 0);
            standingOrder(merchantID, "RT", "MT84MALT011000012345MTLCAST001S", "Cafe Ltd", "ASTRO Bank", 0, 0, false);
            transaction("T1", merchantID, 50, 0);
            run(s =>
            {
                sql("UPDATE so_config SET is_process_on = false");
                s.RTWorkProcess(null, null);
                // Sets a maintenance window from an hour ago to an hour ahead. The run is expected
                // to log the same isProcessON = False line as when processing is switched off,
                // with 60000 ms and tick 3.
                sql("UPDATE so_config SET is_process_on = true, maintenance_start = LOCALTIMESTAMP - interval '1 hour', maintenance_end = LOCALTIMESTAMP + interval '1 hour'");
                s.RTWorkProcess(null, null);
            });
            Assert.Contains("RTPROCESS | OUT | isProcessON = False NEXT TICK = 2 IN 60000 ms", log());
            Assert.Contains("RTPROCESS | OUT | isProcessON = False NEXT TICK = 3 IN 60000 ms", log());
            Assert.Equal(0, status("T1"));
            // Neither run may pay T1 or insert any payments row.
            Assert.Equal(0L, (long)sql("SELECT count(*) FROM payments"));
        }
    }
}
