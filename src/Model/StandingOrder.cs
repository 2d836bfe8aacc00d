/*
 * Summarises one standing order: its IBAN, type, file path, covered transactions, ids, record
 * count and decimal totals.
 */
namespace elriDor.Model
{
    public class StandingOrder
    {
        public string IBAN { get; set; }
        public string SOType { get; set; }
        public string XLSFilePath { get; set; }
        /// <summary>
        /// The reconciliation test sets this to the SO's single transaction number, T2, which is
        /// also its SOUniqueNumber.
        /// </summary>
        public string MapToTrans { get; set; }
        public string SOUniqueNumber { get; set; }
        public string PaymentId { get; set; }
        public int MerchantID { get; set; }
        public int MerchantSOID { get; set; }
        public int TotalNbrOfRecords { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal TotalCommission { get; set; }
    }
}
