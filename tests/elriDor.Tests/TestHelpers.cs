/*
 * Gives the xUnit tests a shared base that rebuilds the database from db/schema.sql before each
 * test and then reads what the service wrote during it. The constructor runs the schema first,
 * then records the current byte lengths of the day's log and the SMS outbox, so that log() and
 * sms() return only text appended afterwards, through tail. run wraps a TestService in a using
 * block, so OnStop runs once its handlers return. The static helpers insert rows through sql,
 * which binds its arguments in order as @p0, @p1 and so on. Test parallelization is turned off
 * because every test shares one database, log file and outbox.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace elriDor.Tests
{
    /// <summary>
    /// The service with its protected start and stop reachable, so that each test can stop the
    /// timers that a run re-enables.
    /// </summary>
    public class TestService : elriDor, IDisposable
    {
        public void start()
        {
            // Starts the service with an empty argument array.
            OnStart(new string[0]);
        }

        public void stop()
        {
            OnStop();
        }

        /// <summary>
        /// The using block in run calls this even when the handlers throw, so OnStop comes before
        /// the base Dispose.
        /// </summary>
        void IDisposable.Dispose()
        {
            OnStop();
            Dispose();
        }
    }

    /// <summary>
    /// Resets the database from db/schema.sql, gives SQL access for the test's own data, and reads
    /// what the runs leave: the log, the SMS outbox and the mails of the stand-ins that
    /// start-deps.sh started.
    /// </summary>
    public abstract class ServiceTest
    {
        protected static readonly string root = findRoot();
        /// <summary>
        /// The log sits in a Logs folder next to the service assembly, and its name carries the
        /// date in yyyyMMdd form. The date is read once, when this class is initialized.
        /// </summary>
        protected static readonly string logFile = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Global).Assembly.CodeBase).LocalPath), "Logs", "elriDor_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
        protected static readonly string outboxFile = Path.Combine(root, ".run", "sms_outbox.txt");
        /// <summary>
        /// Byte offsets at which this test's share of the log and the outbox begins.
        /// </summary>
        private readonly long logStart;
        private readonly long outboxStart;

        protected ServiceTest()
        {
            // The whole schema script runs as one command with no parameters, which wipes the rows
            // of earlier tests.
            sql(File.ReadAllText(Path.Combine(root, "db", "schema.sql")));
            // When the file is missing the offset is 0, so a file created later is read from its
            // start.
            logStart = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;
            outboxStart = File.Exists(outboxFile) ? new FileInfo(outboxFile).Length : 0;
        }

        private static string findRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries' directory until a folder holds db/schema.sql.
            while (!File.Exists(Path.Combine(dir, "db", "schema.sql")))
            {
                // Trimming the trailing separator makes GetDirectoryName go up a level: for "a/b/"
                // it would return "a/b" itself.
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return dir;
        }

        /// <summary>
        /// Each call opens its own connection from the "elriDor" connection string. It returns the
        /// first column of the first row, for example the id from a RETURNING clause.
        /// </summary>
        protected static object sql(string text, params object[] parameters)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["elriDor"].ConnectionString))
            using (NpgsqlCommand command = new NpgsqlCommand(text, connection))
            {
                connection.Open();
                for (int i = 0; i < parameters.Length; i++)
                {
                    // For example, sql("... @p0 ... @p1", x, y) binds x to @p0 and y to @p1.
                    command.Parameters.AddWithValue("p" + i, parameters[i]);
                }
                return command.ExecuteScalar();
            }
        }

        protected static string tail(string file, long start)
        {
            if (!File.Exists(file))
            {
                return "";
            }
            // FileShare.ReadWrite lets the file be opened while it is still open for writing
            // elsewhere.
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // start is a byte offset. An offset at or past the end makes ReadToEnd return "".
                stream.Seek(start, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        // Runs handlers of a new service, whose timers are stopped afterwards.
        protected static void run(Action<TestService> handlers)
        {
            using (TestService service = new TestService())
            {
                handlers(service);
            }
        }

        // What the service logged and texted since the test began.
        protected string log()
        {
            return tail(logFile, logStart);
        }

        protected string sms()
        {
            return tail(outboxFile, outboxStart);
        }

        protected static bool isBusinessDay()
        {
            return DateTime.Now.DayOfWeek != DayOfWeek.Saturday && DateTime.Now.DayOfWeek != DayOfWeek.Sunday;
        }

        protected static int merchant(string name, decimal soMinAmount)
        {
            return (int)sql("INSERT INTO merchants (name, email, so_min_amount) VALUES (@p0, @p1, @p2) RETURNING merchant_id", name, name.ToLower() + "@merchant.example", soMinAmount);
        }

        protected static int standingOrder(int merchantID, string soType, string iban, string beneficiaryName, string bankName, decimal commission, decimal commissionLimit, bool isWalletSO)
        {
            // Only the listed arguments vary. @p4 fills both beneficiary_bank and bank_name, and
            // the debit account, BIC, country, currency and phone are fixed.
            return (int)sql("INSERT INTO merchant_sos (merchant_id, so_type, debit_account_number, beneficiary_account, beneficiary_name, beneficiary_bank, bank_bic, bank_name, country, currency, charging_option, purpose_of_payment_code, receiver_phone, commission, commission_limit, is_wallet_so) " +
                "VALUES (@p0, @p1, 'MT31ASTR00000000000000000001', @p2, @p3, @p4, 'ASTRMTMT', @p4, 'MT', 'EUR', 'SHA', 'SUPP', '+35699111111', @p5, @p6, @p7) RETURNING so_id",
                merchantID, soType, iban, beneficiaryName, bankName, commission, commissionLimit, isWalletSO);
        }

        protected static void transaction(string number, int merchantID, decimal amount, decimal tips)
        {
            // LOCALTIMESTAMP dates the transaction to the moment of insertion, so it falls within
            // the current day.
            sql("INSERT INTO merchant_transactions (transaction_unique_number, merchant_id, tran_date, amount, tips, tran_type, sender_name) VALUES (@p0, @p1, LOCALTIMESTAMP, @p2, @p3, 'CARD', 'A Customer')", number, merchantID, amount, tips);
        }

        protected static int status(string number)
        {
            return (int)sql("SELECT reconciliation_status FROM merchant_transactions WHERE transaction_unique_number = @p0", number);
        }

        // Puts the run's hour settings to now, or to an hour that is not now.
        protected static string hour(bool now)
        {
            // At 23:xx, now=true gives "23" and now=false gives (23+1)%24 = "0".
            return ((DateTime.Now.Hour + (now ? 0 : 1)) % 24).ToString();
        }
    }
}
