/*
 * Describes one SO payment: its reference, merchant name and email, payment id, IBAN and
 * transaction number, with amounts, tips and commission as decimals but the transaction date as a
 * string.
 */
namespace elriDor.Model
{
    public class SOPaymentDetail
    {
        public string SOReference { get; set; }
        public string MerchantEmail { get; set; }
        public string MerchantName { get; set; }
        public string PaymentId { get; set; }
        public string IBAN { get; set; }
        public string TransactionNumber { get; set; }
        public string TransactionDate { get; set; }
        public decimal TransactionAmount { get; set; }
        public decimal Tips { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal TotalCommission { get; set; }
    }
}
