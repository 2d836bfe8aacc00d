/*
 * Pairs a payment id with its status text, both null until set.
 */
namespace elriDor.Model
{
    public class PaymentResponse
    {
        public string PaymentId { get; set; }
        public string PaymentStatus { get; set; }
    }
}
