/*
 * Holds one payment line of a standing order: ids, debit and beneficiary details, bank, country,
 * currency and dates. Tips, Commission and CommissionLimit are decimals, but Amount and every date
 * are strings.
 */
namespace elriDor.Model
{
    public class SOPaymentRecord
    {
        public int SOID { get; set; }
        public int MerchantID { get; set; }
        public string DebitAccountNumber { get; set; }
        public string BeneficiaryAccount { get; set; }
        public string BeneficiaryName { get; set; }
        public string BeneficiaryBank { get; set; }
        public string Country { get; set; }
        public string Currency { get; set; }
        public string ChargingOption { get; set; }
        public string PurposeOfPaymentCode { get; set; }
        /// <summary>
        /// The reconciliation test fills this with tomorrow's date as yyyy-MM-dd text, and fills
        /// Amount with plain text such as 40.
        /// </summary>
        public string ExecutionDateOfPayment { get; set; }
        public string TranDate { get; set; }
        public string Amount { get; set; }
        public string BankBIC { get; set; }
        public string BankName { get; set; }
        public string ReceiverPhone { get; set; }
        public string TransactionUniqueNumber { get; set; }
        public string PaymentDetails { get; set; }
        public string MapToTrans { get; set; }
        public string TranType { get; set; }
        public string SenderName { get; set; }
        public decimal Tips { get; set; }
        public decimal Commission { get; set; }
        public decimal CommissionLimit { get; set; }
        public bool isWalletSO { get; set; }
    }
}
