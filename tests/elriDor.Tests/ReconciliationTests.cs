/*
 * Checks the reconciliation tick. payAndReconcile pays one RT transaction with a real RT run, lets
 * a test act on the Global instance, then runs reconciliation on the same service. The tests then
 * read payment_status, transaction status, the log, the report files and the mail or SMS output; a
 * status of 2 marks a reconciled transaction.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace elriDor.Tests
{
    public class ReconciliationTests : ServiceTest
    {
        private static string paymentStatus(string soUniqueNumber)
        {
            return (string)sql("SELECT payment_status FROM payments WHERE so_unique_number = @p0", soUniqueNumber);
        }

        // Pays the merchant's RT transaction T1 to iban, then runs the reconciliation.
        private static int payAndReconcile(string iban, Action<Global> beforeReconciliation)
        {
            int cafe = merchant("Cafe", 0);
            standingOrder(cafe, "RT", iban, "Cafe Ltd", "ASTRO Bank", 1.5m, 0, false);
            transaction("T1", cafe, 100, 10);
            // The order matters: the RT run must create the PENDING EXECUTION payment before
            // reconciliation reads it, and the hook runs between the two.
            using (TestService service = new TestService())
            {
                service.RTWorkProcess(null, null);
                beforeReconciliation(Global.getInstance("false"));
                service.RecWorkProcess(null, null);
            }
            return cafe;
        }

        [Fact]
        public void aRecRunReconcilesAnExecutedSOAndMailsItsReport()
        {
            DateTime start = DateTime.Now.AddSeconds(-1);
            // The MT84 IBAN is expected to reconcile as EXECUTED; the next test uses MT85 instead
            // and expects FAILED.
            payAndReconcile("MT84MALT011000012345MTLCAST001S", g => { });

            Assert.Equal("EXECUTED", paymentStatus("T1"));
            Assert.Equal(2, status("T1"));
            Assert.Matches("RecPROCESS \\| SUCCESS \\| SO \\w+ reconciled, Report Status : Sent", log());
            // Reports are written beside the log folder, under SOExec_Reports/yyyy/MM/dd for
            // today.
            string reports = Path.Combine(Path.GetDirectoryName(logFile), "..", "SOExec_Reports", DateTime.Now.ToString("yyyy"), DateTime.Now.ToString("MM"), DateTime.Now.ToString("dd"));
            Assert.StartsWith("%PDF-", File.ReadAllText(Path.Combine(reports, "T1_Report.pdf")));
            Assert.Contains("T1\tCafe\tcafe@merchant.example", File.ReadAllText(Path.Combine(reports, "T1_Report.xls")));
            // Only mail written since start counts, and start is one second early so coarse file
            // times still match. Single fails unless exactly one such mail exists.
            string mail = Directory.GetFiles(Path.Combine(root, ".run", "mail", "new")).Where(f => File.GetLastWriteTime(f) >= start).Select(File.ReadAllText).Single();
            Assert.Contains("so.reports@mail.example", mail);
            Assert.Contains("Merchant Standing Order Payment Report", mail);
            Assert.Contains("T1_Report.pdf", mail);
            Assert.Contains("T1_Report.xls", mail);
        }

        [Fact]
        public void aFailedSOIsStoredAndTextedAndAPendingOneIsLeftForTheNextTick()
        {
            payAndReconcile("MT85MALT011000012345MTLCAST001S", g =>
            {
                // An SO that the bank is asked to execute tomorrow.
                Model.SOPaymentRecord record = new Model.SOPaymentRecord { DebitAccountNumber = "MT31ASTR00000000000000000001", BeneficiaryAccount = "DE89370400440532013000", BeneficiaryName = "Bar GmbH", Currency = "EUR", Amount = "40", TransactionUniqueNumber = "T2", ExecutionDateOfPayment = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd") };
                // A second SO, due tomorrow, is initiated and pushed between the RT run and
                // reconciliation. It is expected to stay PENDING EXECUTION and to get no SMS.
                Assert.StartsWith("Payment Initiation And Submission Completed", g.initiatePayment(record, "RT"));
                Assert.Equal("true", g.pushStandingOrder(new Model.StandingOrder { SOUniqueNumber = "T2", IBAN = record.BeneficiaryAccount, SOType = "RT", MapToTrans = "T2", TotalAmount = 40, MerchantID = 1, MerchantSOID = 1, TotalNbrOfRecords = 1 }));
            });

            Assert.Equal("FAILED", paymentStatus("T1"));
            Assert.Equal(1, status("T1"));
            Assert.Contains("+35699000001\tELRIDOR\tSOUN : T1 failed execution", sms());
            Assert.Equal("PENDING EXECUTION", paymentStatus("T2"));
            Assert.Contains("T2", Global.getInstance("").getPendingStandingOrders().Select(so => so.SOUniqueNumber));
            Assert.DoesNotContain("T2", sms());
        }
    }
}
