/*
 * Holds one transaction's decimal amount and its date and time.
 */
using System;

namespace elriDor.Model
{
    public class Transaction
    {
        public decimal Amount { get; set; }
        public DateTime TranDate { get; set; }
    }
}
