/*
 * Gives each timer handler of the service its own configuration object and wraps the PostgreSQL
 * database, the bank's REST API, an SMS gateway, SMTP mail, RDLC report rendering, payment file
 * writing and a daily log. The constructor reads timer delays and flags from App.config. The set
 * methods then copy dictionaries into the public fields by reflection, so keys must match field
 * names exactly. A payment runs from getMerchantPaymentsHistory through transferAmount into
 * writeFile or initiatePayment, then through payments and so_history rows to
 * getPendingStandingOrders, getSOPaymentDetails, the report and the mail. The instance map and the
 * log file are shared by all instances, each behind its own lock.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using Microsoft.Reporting.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;

namespace elriDor
{
    /// <summary>
    /// Settings, database, bank API, SMS, mail, report, files and log of the service. Each timer
    /// handler has its own instance (getInstance key "true", "EOW", "false" or ""), whose public
    /// fields hold what that handler loaded last. Lookups answer null on failure, string answers
    /// are "true", "false" or "error", bool answers false on failure; each failure is logged.
    /// </summary>
    public class Global
    {
        /// <summary>
        /// One Global per key, created by getInstance and never removed. It is read and written
        /// only under instancesLock, because a plain Dictionary does not allow concurrent writes.
        /// </summary>
        private static readonly Dictionary<string, Global> instances = new Dictionary<string, Global>();
        private static readonly object instancesLock = new object();
        /// <summary>
        /// Static, so every instance, whatever its key, appends to the same daily file through one
        /// lock, and two handlers never open that file at the same moment.
        /// </summary>
        private static readonly object logLock = new object();
        // The key that elriDor uses with AESEncDecryption for stored account numbers.
        private const string encryptionKey = "YOUR_16_CHAR_KEY";
        // The folder of elriDor.exe. Under mono-service neither the current folder nor
        // Application.ExecutablePath is that folder.
        private static readonly string assemblyPath = Path.GetDirectoryName(new Uri(typeof(Global).Assembly.CodeBase).LocalPath);

        /// <summary>
        /// Read from App.config by the constructor. A missing or non-numeric setting makes
        /// int.Parse throw, so getInstance throws for that key.
        /// </summary>
        public int defaultEOBDTimerDelay;
        public int defaultRTTimerDelay;
        public int defaultRecTimerDelay;
        public int defaultEOWTimerDelay;
        public bool isTrace;
        public bool sendEmailToMerchant;

        /// <summary>
        /// Filled by reflection from the SO and service config dictionaries. Each boxed value must
        /// already have the field's type, such as int or bool, or FieldInfo.SetValue throws.
        /// </summary>
        public int srv_RTMsTimeDelay;
        public int srv_EOWMsTimeDelay;
        public int srv_EOBDMsTimeDelay;
        public int srv_RecMsTimeDelay;
        public bool srv_autoSwitch;
        public string EOWTime;
        public string EOBDTime;
        public string EOWDay;
        public string ExtTrsfTime;
        public int srv_minutesToNotifyMaintenance;
        public string ContactPhoneNumber;

        /// <summary>
        /// Used by SendDirectSMS to build the gateway URL. They stay null until
        /// setSMSConfigUtilities runs.
        /// </summary>
        public string mobileNbrsToAlert;
        public string SMSSender;
        public string SMSSenderID;
        public string SMSUsername;
        public string SMSPassword;
        public string IXRIRIOAccountNo;
        public string IXRIRIODescription;
        /// <summary>
        /// Chooses between each plain field and its PRODUCTION_ twin in initiatePayment and
        /// bankRequest. It is false, and so picks the plain fields, until a setter assigns it.
        /// </summary>
        public bool isProduction;

        public string astroBankApiURI;
        public string PRODUCTION_astroBankApiURI;
        public string client_id;
        public string PRODUCTION_client_id;
        public string client_secret;
        public string PRODUCTION_client_secret;
        public string grant_type;
        public string PRODUCTION_grant_type;
        public string scope;
        public string PRODUCTION_scope;
        public string username;
        public string PRODUCTION_username;
        public string password;
        public string PRODUCTION_password;
        public string POSTToken;
        public string PRODUCTION_POSTToken;
        public string POSTInitiatePayment;
        public string PRODUCTION_POSTInitiatePayment;
        /// <summary>
        /// The submit URL must contain the literal text PaymentID, which initiatePayment replaces
        /// with the bank's payment ID.
        /// </summary>
        public string POSTSubmitPayment;
        public string PRODUCTION_POSTSubmitPayment;
        public string GETPayment;
        public string PRODUCTION_GETPayment;

        /// <summary>
        /// Private, so instances come only from getInstance. bool.Parse accepts "true" or "false"
        /// in any letter case and throws on anything else.
        /// </summary>
        private Global()
        {
            defaultEOBDTimerDelay = int.Parse(ConfigurationManager.AppSettings["defaultEOBDTimerDelay"]);
            defaultRTTimerDelay = int.Parse(ConfigurationManager.AppSettings["defaultRTTimerDelay"]);
            defaultRecTimerDelay = int.Parse(ConfigurationManager.AppSettings["defaultRecTimerDelay"]);
            defaultEOWTimerDelay = int.Parse(ConfigurationManager.AppSettings["defaultEOWTimerDelay"]);
            isTrace = bool.Parse(ConfigurationManager.AppSettings["isTrace"]);
            sendEmailToMerchant = bool.Parse(ConfigurationManager.AppSettings["sendEmailToMerchant"]);
        }

        /// <summary>
        /// The instance of the key, made on first use. The four timer threads may ask at once.
        /// </summary>
        public static Global getInstance(string key)
        {
            // Without the lock, two timers asking for a new key at once could both miss the
            // lookup, and the second Add would throw on the duplicate key.
            lock (instancesLock)
            {
                Global instance;
                if (!instances.TryGetValue(key, out instance))
                {
                    instance = new Global();
                    instances.Add(key, instance);
                }
                return instance;
            }
        }

        /// <summary>
        /// The six setters differ only in the value type of their dictionary and all end in
        /// setMembers. The object-valued ones let int and bool values reach typed fields.
        /// </summary>
        public void setSOConfigUtilities(Dictionary<string, object> values)
        {
            setMembers(values);
        }

        public void setSysConfigUtilities(Dictionary<string, object> values)
        {
            setMembers(values);
        }

        public void setSMSConfigUtilities(Dictionary<string, string> values)
        {
            setMembers(values);
        }

        public void setAccounts(Dictionary<string, string> values)
        {
            setMembers(values);
        }

        public void setServiceUtilities(Dictionary<string, object> values)
        {
            setMembers(values);
        }

        public void setUtilities(Dictionary<string, string> values)
        {
            setMembers(values);
        }

        // Each entry goes into the public field of its name.
        private void setMembers<T>(Dictionary<string, T> values)
        {
            // GetField answers null for a key with no public field of that name, and SetValue then
            // throws. The loop stops there, with the entries before it already applied.
            foreach (KeyValuePair<string, T> entry in values)
            {
                GetType().GetField(entry.Key).SetValue(this, entry.Value);
            }
        }

        // The trace shows these masked, so that no password or secret reaches the log.
        private static readonly string[] secretFields = { "SMSPassword", "client_secret", "PRODUCTION_client_secret", "password", "PRODUCTION_password" };

        public string getMemberVariables()
        {
            // GetFields lists the public fields, so the text looks like "isTrace = True, ...,
            // SMSPassword = ****". A null field prints as nothing after "= ".
            return string.Join(", ", GetType().GetFields().Select(f => f.Name + " = " + (secretFields.Contains(f.Name) ? "****" : f.GetValue(this))));
        }

        /// <summary>
        /// Appends one line to the day's log file in the Logs folder beside elriDor.exe.
        /// </summary>
        public void Log(string process, string type, string message, DateTime date)
        {
            lock (logLock)
            {
                // The file name comes from the date argument, not the clock, so each calendar day
                // of date gets its own file. Each line reads as timestamp | process | type |
                // message.
                string logPath = assemblyPath + @"\Logs";
                // CreateDirectory does nothing when the folder exists, so it can run on every call
                // and recreates the folder if it was deleted.
                Directory.CreateDirectory(logPath);
                File.AppendAllText(logPath + @"\elriDor_" + date.ToString("yyyyMMdd") + ".log", date.ToString("yyyy-MM-dd HH:mm:ss.fff") + " | " + process + " | " + type + " | " + message + Environment.NewLine);
            }
        }

        // Runs work and answers its result; an exception is logged under member and answers failed.
        private T attempt<T>(string member, T failed, Func<T> work)
        {
            // The failure value is chosen by the caller: null for lookups, "error" for string
            // answers, false for bool answers. The exception message goes to the log under member.
            try
            {
                return work();
            }
            catch (Exception ex)
            {
                Log("GLOBAL", "ERROR", member + " : " + ex.Message, DateTime.Now);
                return failed;
            }
        }

        private NpgsqlConnection openConnection()
        {
            // Each call opens a new connection from the "elriDor" connection string in App.config.
            // The caller owns it and must dispose it.
            NpgsqlConnection connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["elriDor"].ConnectionString);
            connection.Open();
            return connection;
        }

        // The parameters come as pairs of name and value.
        private NpgsqlCommand createCommand(NpgsqlConnection connection, string sql, object[] parameters)
        {
            NpgsqlCommand command = new NpgsqlCommand(sql, connection);
            // The parameter array alternates names and values. For example, {"@user", 5, "@iban",
            // null} gives @user = 5 and @iban = DBNull, so a null value is stored as SQL NULL. An
            // odd-length array throws when the last value is read.
            for (int i = 0; i < parameters.Length; i += 2)
            {
                command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1] ?? DBNull.Value);
            }
            return command;
        }

        private DataTable query(string sql, params object[] parameters)
        {
            // DataTable.Load reads every row before the reader, command and connection are
            // disposed, so the returned table stays usable after the connection closes.
            using (NpgsqlConnection connection = openConnection())
            using (NpgsqlCommand command = createCommand(connection, sql, parameters))
            using (NpgsqlDataReader reader = command.ExecuteReader())
            {
                DataTable table = new DataTable();
                table.Load(reader);
                return table;
            }
        }

        /// <summary>
        /// Answers the number of rows affected and disposes the connection when the call returns.
        /// </summary>
        private int execute(string sql, params object[] parameters)
        {
            using (NpgsqlConnection connection = openConnection())
            {
                return executeOn(connection, sql, parameters);
            }
        }

        // Runs inside the connection's open transaction, if it has one.
        private int executeOn(NpgsqlConnection connection, string sql, params object[] parameters)
        {
            using (NpgsqlCommand command = createCommand(connection, sql, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        private string executeAnswer(string member, string sql, params object[] parameters)
        {
            // Maps the affected-row count to the string answer: more than zero gives "true", zero
            // gives "false", an exception gives "error". For example, updatePaymentStatus for an
            // unknown payment ID updates nothing and answers "false".
            return attempt(member, "error", () => execute(sql, parameters) > 0 ? "true" : "false");
        }

        public bool IsBusinessDay(DateTime day)
        {
            // Saturday and Sunday short-circuit before the query, so weekends never touch the
            // database. A database failure answers false, so the day is then treated as
            // non-business.
            return attempt("IsBusinessDay", false, () => day.DayOfWeek != DayOfWeek.Saturday && day.DayOfWeek != DayOfWeek.Sunday
                && query("SELECT 1 FROM public_holidays WHERE holiday_date = @day", "@day", day.Date).Rows.Count == 0);
        }

        /// <summary>
        /// True when the SO config switches the process on and no maintenance window covers now.
        /// </summary>
        public bool checkSrvMaintenanceAndProcess()
        {
            // When now lies between the maintenance bounds, NOT makes the value false. When either
            // bound is NULL, BETWEEN yields NULL and COALESCE turns it to false, so is_process_on
            // alone decides. An empty so_config throws at Rows[0] and answers false.
            return attempt("checkSrvMaintenanceAndProcess", false, () => query("SELECT is_process_on AND NOT COALESCE(@now BETWEEN maintenance_start AND maintenance_end, false) FROM so_config LIMIT 1", "@now", DateTime.Now).Rows[0].Field<bool>(0));
        }

        public Model.SOExec_Config getSOConfig()
        {
            return attempt<Model.SOExec_Config>("getSOConfig", null, () =>
            {
                // Reads the first row the database returns. An empty table, or a NULL in an int or
                // bool column that Field reads, throws and the method answers null.
                DataRow row = query("SELECT * FROM so_config LIMIT 1").Rows[0];
                return new Model.SOExec_Config
                {
                    srv_RTMsTimeDelay = row.Field<int>("srv_rt_ms_time_delay"),
                    srv_EOWMsTimeDelay = row.Field<int>("srv_eow_ms_time_delay"),
                    srv_EOBDMsTimeDelay = row.Field<int>("srv_eobd_ms_time_delay"),
                    srv_RecMsTimeDelay = row.Field<int>("srv_rec_ms_time_delay"),
                    srv_minutesToNotifyMaintenance = row.Field<int>("srv_minutes_to_notify_maintenance"),
                    srv_autoSwitch = row.Field<bool>("srv_auto_switch"),
                    EOWTime = row.Field<string>("eow_time"),
                    EOBDTime = row.Field<string>("eobd_time"),
                    EOWDay = row.Field<string>("eow_day"),
                    ExtTrsfTime = row.Field<string>("ext_trsf_time"),
                    ContactPhoneNumber = row.Field<string>("contact_phone_number")
                };
            });
        }

        public Model.SysConfig getSysConfig()
        {
            return attempt<Model.SysConfig>("getSysConfig", null, () => new Model.SysConfig { mobileNbrsToAlert = query("SELECT mobile_nbrs_to_alert FROM sys_config LIMIT 1").Rows[0].Field<string>(0) });
        }

        public Model.SMSConfig getSMSConfig()
        {
            return attempt<Model.SMSConfig>("getSMSConfig", null, () =>
            {
                // Like getSOConfig, an empty sms_config answers null rather than an object with
                // empty fields.
                DataRow row = query("SELECT * FROM sms_config LIMIT 1").Rows[0];
                return new Model.SMSConfig
                {
                    SMSSender = row.Field<string>("sms_sender"),
                    SMSSenderID = row.Field<string>("sms_sender_id"),
                    SMSUsername = row.Field<string>("sms_username"),
                    SMSPassword = row.Field<string>("sms_password")
                };
            });
        }

        public List<Model.SysAccount> getSysAccounts()
        {
            // An empty table gives an empty list. Null comes only from a failure.
            return attempt<List<Model.SysAccount>>("getSysAccounts", null, () => query("SELECT account_no, description FROM sys_accounts").AsEnumerable()
                .Select(row => new Model.SysAccount { AccountNo = row.Field<string>("account_no"), Description = row.Field<string>("description") }).ToList());
        }

        public string isServiceOnProduction()
        {
            // A three-valued string, so callers can tell a database failure ("error") apart from a
            // non-production setting ("false").
            return attempt("isServiceOnProduction", "error", () => query("SELECT is_production FROM so_config LIMIT 1").Rows[0].Field<bool>(0) ? "true" : "false");
        }

        public List<Model.Utility> getAppUtilities()
        {
            // Rows for both environments are returned, each tagged by is_production, and the
            // caller picks the set that matches the current mode.
            return attempt<List<Model.Utility>>("getAppUtilities", null, () => query("SELECT utility_key, utility_value, is_production FROM utilities").AsEnumerable()
                .Select(row => new Model.Utility { utilityKey = row.Field<string>("utility_key"), utilityValue = row.Field<string>("utility_value"), isProduction = row.Field<bool>("is_production") }).ToList());
        }

        /// <summary>
        /// Every transaction not yet in an SO, once for each SO of the type that its merchant
        /// registered: EOBD for (true, false), EOW for (false, true), RT for (false, false).
        /// </summary>
        public List<Model.SOPaymentRecord> getMerchantPaymentsHistory(bool isEOBD, bool isEOW)
        {
            // isEOBD is checked first, so (true, true) also selects EOBD.
            string soType = isEOBD ? "EOBD" : (isEOW ? "EOW" : "RT");
            // The join yields one record per transaction and per matching SO of its merchant, so a
            // merchant with two EOBD SOs sees each transaction twice. Status 0 marks transactions
            // not yet reconciled, and reconciliation sets 2, which drops them from this list.
            // ExecutionDateOfPayment is today's date at query time. Amount becomes a
            // culture-formatted string that transferAmount parses back.
            return attempt<List<Model.SOPaymentRecord>>("getMerchantPaymentsHistory", null, () => query(
                "SELECT s.*, t.transaction_unique_number, t.tran_date, t.amount, t.tips, t.tran_type, t.sender_name FROM merchant_transactions t " +
                "JOIN merchant_sos s ON s.merchant_id = t.merchant_id WHERE t.reconciliation_status = 0 AND s.so_type = @soType ORDER BY t.tran_date, t.transaction_unique_number",
                "@soType", soType).AsEnumerable().Select(row => new Model.SOPaymentRecord
                {
                    SOID = row.Field<int>("so_id"),
                    MerchantID = row.Field<int>("merchant_id"),
                    DebitAccountNumber = row.Field<string>("debit_account_number"),
                    BeneficiaryAccount = row.Field<string>("beneficiary_account"),
                    BeneficiaryName = row.Field<string>("beneficiary_name"),
                    BeneficiaryBank = row.Field<string>("beneficiary_bank"),
                    Country = row.Field<string>("country"),
                    Currency = row.Field<string>("currency"),
                    ChargingOption = row.Field<string>("charging_option"),
                    PurposeOfPaymentCode = row.Field<string>("purpose_of_payment_code"),
                    ExecutionDateOfPayment = DateTime.Now.ToString("yyyy-MM-dd"),
                    TranDate = row.Field<DateTime>("tran_date").ToString("yyyy/MM/dd"),
                    Amount = row.Field<decimal>("amount").ToString(),
                    BankBIC = row.Field<string>("bank_bic"),
                    BankName = row.Field<string>("bank_name"),
                    ReceiverPhone = row.Field<string>("receiver_phone"),
                    TransactionUniqueNumber = row.Field<string>("transaction_unique_number"),
                    TranType = row.Field<string>("tran_type"),
                    SenderName = row.Field<string>("sender_name"),
                    Tips = row.Field<decimal>("tips"),
                    Commission = row.Field<decimal>("commission"),
                    CommissionLimit = row.Field<decimal>("commission_limit"),
                    isWalletSO = row.Field<bool>("is_wallet_so")
                }).ToList());
        }

        /// <summary>
        /// Each merchant's ID to the commission of its SOs of the current month.
        /// </summary>
        public Dictionary<string, decimal> getMerchantCommissionCumulation()
        {
            // The LEFT JOIN keeps merchants with no SO this month, and COALESCE gives them 0.
            // date_trunc sets the start of the current month by the database server's clock. The
            // keys are merchant IDs as text, such as "17".
            return attempt<Dictionary<string, decimal>>("getMerchantCommissionCumulation", null, () => query(
                "SELECT m.merchant_id, COALESCE(SUM(h.total_commission), 0) AS commission FROM merchants m " +
                "LEFT JOIN so_history h ON h.merchant_id = m.merchant_id AND h.created_at >= date_trunc('month', LOCALTIMESTAMP) GROUP BY m.merchant_id")
                .AsEnumerable().ToDictionary(row => row.Field<int>("merchant_id").ToString(), row => row.Field<decimal>("commission")));
        }

        public Dictionary<string, decimal> getSOMinAmounts()
        {
            // ToDictionary throws on a repeated merchant_id, and the method then answers null.
            return attempt<Dictionary<string, decimal>>("getSOMinAmounts", null, () => query("SELECT merchant_id, so_min_amount FROM merchants")
                .AsEnumerable().ToDictionary(row => row.Field<int>("merchant_id").ToString(), row => row.Field<decimal>("so_min_amount")));
        }

        // What reaches the beneficiary, as the handlers compute so.TotalAmount: RT records still
        // carry the commission percent, EOBD and EOW records the commission amount.
        private decimal transferAmount(Model.SOPaymentRecord record, string soType)
        {
            // decimal.Parse uses the current culture, as the string was written. A non-numeric
            // Amount throws into the caller's error handling.
            decimal amount = decimal.Parse(record.Amount);
            if (soType == "RT")
            {
                // Commission is charged on the amount without tips and rounded up to the next
                // cent. For example, Amount 50, Tips 0 and Commission 1.25 give 0.625, then 62.5
                // cents, ceiled to 63, so 0.63 is taken and 49.37 is paid.
                return amount - Math.Ceiling((amount - record.Tips) * (record.Commission / 100) * 100) / 100;
            }
            // Any type other than "RT" lands here. For example, Amount 200, Commission 3 and Tips
            // 5 pay 202.
            return amount - record.Commission + record.Tips;
        }

        public bool writeFile(List<Model.SOPaymentRecord> records, string filePath, string soType)
        {
            return attempt("writeFile", false, () =>
            {
                StringBuilder csv = new StringBuilder();
                // Fourteen columns. The Amount column carries transferAmount, not the record's raw
                // Amount.
                csv.AppendLine("TransactionUniqueNumber,DebitAccountNumber,BeneficiaryAccount,BeneficiaryName,BeneficiaryBank,BankBIC,BankName,Country,Currency,ChargingOption,PurposeOfPaymentCode,ExecutionDateOfPayment,Amount,PaymentDetails");
                foreach (Model.SOPaymentRecord r in records)
                {
                    object[] values = { r.TransactionUniqueNumber, r.DebitAccountNumber, r.BeneficiaryAccount, r.BeneficiaryName, r.BeneficiaryBank, r.BankBIC, r.BankName, r.Country, r.Currency, r.ChargingOption, r.PurposeOfPaymentCode, r.ExecutionDateOfPayment, transferAmount(r, soType), r.PaymentDetails };
                    // Every value is quoted and inner quotes are doubled, so O"Brien becomes
                    // "O""Brien". A comma decimal separator of the current culture also stays in
                    // one field. Convert.ToString turns a null into an empty field.
                    csv.AppendLine(string.Join(",", values.Select(v => "\"" + Convert.ToString(v).Replace("\"", "\"\"") + "\"")));
                }
                // Replaces any existing file at filePath, so rerunning the same SO rewrites its
                // file from scratch.
                File.WriteAllText(filePath, csv.ToString());
                return true;
            });
        }

        public bool encryptFile(string filePath)
        {
            return attempt("encryptFile", false, () =>
            {
                // Replaces the plain file in place with the output of AesEncryptString. It has to
                // follow writeFile, and running it twice encrypts the already encrypted text
                // again.
                File.WriteAllText(filePath, new AESEncDecryption().AesEncryptString(File.ReadAllText(filePath), encryptionKey));
                return true;
            });
        }

        /// <summary>
        /// Sends methodType to URL with every header and the body, and puts the response text into
        /// response, also for an error status.
        /// </summary>
        public void callWebService(ref Model.RestAPIRequest request)
        {
            // Nothing here is caught except an HTTP error status, so a bad URL or network failure
            // throws to the caller.
            WebRequest webRequest = WebRequest.Create(request.URL);
            webRequest.Method = request.methodType;
            foreach (KeyValuePair<string, string> header in request.headers ?? new Dictionary<string, string>())
            {
                // Content-Type is a restricted header for HTTP requests and must go through the
                // ContentType property. Setting it through Headers throws.
                if (header.Key.Equals("Content-Type"))
                {
                    webRequest.ContentType = header.Value;
                }
                else
                {
                    webRequest.Headers[header.Key] = header.Value;
                }
            }
            // Every method other than GET opens the request stream, even for an empty body such as
            // the submit call, where zero bytes are written.
            if (!request.methodType.Equals("GET"))
            {
                byte[] body = Encoding.UTF8.GetBytes(request.body ?? "");
                using (Stream stream = webRequest.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            WebResponse response;
            try
            {
                response = webRequest.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = ex.Response;
            }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                request.response = reader.ReadToEnd();
            }
        }

        public T deserializeJSON<T>(string json)
        {
            // Json.NET answers null for empty text or "null" and throws on non-JSON, such as an
            // HTML error page. initiatePayment catches that throw.
            return JsonConvert.DeserializeObject<T>(json);
        }

        // A request to the bank API with the token and the client ID that isProduction selects.
        private Model.RestAPIRequest bankRequest(Model.Token token, string url, string body)
        {
            // Sends at once through callWebService and answers the request with its response text
            // filled in. The Authorization header is token_type and access_token joined by a
            // space, such as "Bearer abc".
            Model.RestAPIRequest request = new Model.RestAPIRequest();
            request.URL = url;
            request.methodType = "POST";
            request.requireAuthorization = true;
            request.headers = new Dictionary<string, string>();
            request.headers.Add("Content-Type", "application/json");
            request.headers.Add("Authorization", token.token_type + " " + token.access_token);
            request.headers.Add("X-IBM-Client-Id", isProduction ? PRODUCTION_client_id : client_id);
            request.body = body;
            callWebService(ref request);
            return request;
        }

        /// <summary>
        /// Asks the bank for a token, initiates the record's payment of its transfer amount and
        /// submits it. The token and the PaymentId, with the record's TransactionUniqueNumber, are
        /// stored. Answers "Payment Initiation And Submission Completed" or what failed.
        /// </summary>
        public string initiatePayment(Model.SOPaymentRecord record, string soType)
        {
            try
            {
                Model.RestAPIRequest tokenRequest = new Model.RestAPIRequest();
                tokenRequest.URL = isProduction ? PRODUCTION_POSTToken : POSTToken;
                tokenRequest.methodType = "POST";
                tokenRequest.headers = new Dictionary<string, string>();
                tokenRequest.headers.Add("Content-Type", "application/x-www-form-urlencoded");
                // The token call is a form-encoded POST. Each value is taken from the field pair
                // that isProduction selects and is escaped, so characters such as & or = in a
                // secret cannot break the form.
                tokenRequest.body = "grant_type=" + Uri.EscapeDataString(isProduction ? PRODUCTION_grant_type : grant_type)
                    + "&client_id=" + Uri.EscapeDataString(isProduction ? PRODUCTION_client_id : client_id)
                    + "&client_secret=" + Uri.EscapeDataString(isProduction ? PRODUCTION_client_secret : client_secret)
                    + "&scope=" + Uri.EscapeDataString(isProduction ? PRODUCTION_scope : scope)
                    + "&username=" + Uri.EscapeDataString(isProduction ? PRODUCTION_username : username)
                    + "&password=" + Uri.EscapeDataString(isProduction ? PRODUCTION_password : password);
                callWebService(ref tokenRequest);
                Model.Token token = deserializeJSON<Model.Token>(tokenRequest.response);
                // A JSON error body without an access token ends here with the raw response. A
                // non-JSON body throws instead and ends as "Payment Failed".
                if (token == null || string.IsNullOrEmpty(token.access_token))
                {
                    return "Token Request Failed : " + tokenRequest.response;
                }
                // Every successful token call adds a row, and getExistingToken reads back the row
                // with the highest id.
                execute("INSERT INTO tokens (access_token, token_type) VALUES (@access_token, @token_type)", "@access_token", token.access_token, "@token_type", token.token_type);

                // The body carries every public member of the record that Json.NET serializes,
                // plus TransferAmount, so the bank gets both the raw Amount and the computed
                // amount.
                JObject payment = JObject.FromObject(record);
                payment["TransferAmount"] = transferAmount(record, soType);
                Model.RestAPIRequest initiateRequest = bankRequest(token, isProduction ? PRODUCTION_POSTInitiatePayment : POSTInitiatePayment, payment.ToString());
                Model.PaymentResponse initiated = deserializeJSON<Model.PaymentResponse>(initiateRequest.response);
                if (initiated == null || string.IsNullOrEmpty(initiated.PaymentId))
                {
                    return "Payment Initiation Failed : " + initiateRequest.response;
                }
                // The payment row is keyed to the record's TransactionUniqueNumber, which
                // getPendingStandingOrders and getSOPaymentDetails join to
                // so_history.so_unique_number. It stores the status from initiation.
                execute("INSERT INTO payments (payment_id, so_unique_number, payment_status) VALUES (@payment, @soUniqueNumber, @status)", "@payment", initiated.PaymentId, "@soUniqueNumber", record.TransactionUniqueNumber, "@status", initiated.PaymentStatus);

                // The configured submit URL has its literal PaymentID text replaced by the
                // returned ID. Replace is case-sensitive, so other spellings are left as they are.
                Model.RestAPIRequest submitRequest = bankRequest(token, (isProduction ? PRODUCTION_POSTSubmitPayment : POSTSubmitPayment).Replace("PaymentID", initiated.PaymentId), "");
                Model.PaymentResponse submitted = deserializeJSON<Model.PaymentResponse>(submitRequest.response);
                // On this failure the payment row keeps its initiation status, so
                // getPendingStandingOrders still lists it while that status is not a final one.
                if (submitted == null || string.IsNullOrEmpty(submitted.PaymentStatus))
                {
                    return "Payment Submission Failed : " + submitRequest.response;
                }
                // The answer of updatePaymentStatus is not checked, and a failed update is only
                // logged.
                updatePaymentStatus(initiated.PaymentId, submitted.PaymentStatus);
                return "Payment Initiation And Submission Completed - PaymentId : " + initiated.PaymentId;
            }
            catch (Exception ex)
            {
                // Exceptions here are not logged, only returned as text. Token and payment rows
                // written before the failure stay in the database.
                return "Payment Failed : " + ex.Message;
            }
        }

        /// <summary>
        /// Shared by pushStandingOrder and reconcileWalletSO, so both fill the same columns. The
        /// parameters bind by name, so their order in soHistoryParameters is free.
        /// </summary>
        private const string insertSOHistory = "INSERT INTO so_history (so_unique_number, merchant_id, merchant_so_id, so_type, iban, file_path, total_amount, total_commission, total_nbr_of_records, map_to_trans) " +
            "VALUES (@soUniqueNumber, @merchant, @merchantSO, @soType, @iban, @filePath, @totalAmount, @totalCommission, @nbrOfRecords, @mapToTrans)";

        private static object[] soHistoryParameters(Model.StandingOrder so)
        {
            return new object[] { "@soUniqueNumber", so.SOUniqueNumber, "@merchant", so.MerchantID, "@merchantSO", so.MerchantSOID, "@soType", so.SOType, "@iban", so.IBAN, "@filePath", so.XLSFilePath,
                "@totalAmount", so.TotalAmount, "@totalCommission", so.TotalCommission, "@nbrOfRecords", so.TotalNbrOfRecords, "@mapToTrans", so.MapToTrans };
        }

        public string pushStandingOrder(Model.StandingOrder so)
        {
            return executeAnswer("pushStandingOrder", insertSOHistory, soHistoryParameters(so));
        }

        private const string updateLastSODate = "UPDATE merchants SET last_so_date = LOCALTIMESTAMP WHERE merchant_id = @merchant";

        public string updateMerchantLastSODate(int merchantID)
        {
            return executeAnswer("updateMerchantLastSODate", updateLastSODate, "@merchant", merchantID);
        }

        private const string updateReconciliationStatus = "UPDATE merchant_transactions SET reconciliation_status = @status WHERE transaction_unique_number = ANY (@numbers)";

        public string updateTransactionReconciliationStatus(string transactionNumbers, int status)
        {
            // Split does not trim, so the numbers must be comma-separated without spaces. For
            // example, "A1,B2" binds as the array {"A1","B2"} for ANY.
            return executeAnswer("updateTransactionReconciliationStatus", updateReconciliationStatus, "@status", status, "@numbers", transactionNumbers.Split(','));
        }

        public string pushBOModuleNotification(Model.ModuleNotification n)
        {
            return executeAnswer("pushBOModuleNotification", "INSERT INTO bo_module_notifications (subject, body, module_name, date, priority) VALUES (@subject, @body, @module, @date, @priority)",
                "@subject", n.subject, "@body", n.body, "@module", n.module_name, "@date", n.date, "@priority", n.priority);
        }

        /// <summary>
        /// One request to the SMS gateway per comma-separated number; "true" when all were accepted.
        /// Values are escaped with Uri.EscapeDataString: under Mono, HttpUtility's encoder switches
        /// the process to the web configuration, which loses App.config's connection string.
        /// </summary>
        public string SendDirectSMS(string mobileNumbers, string message)
        {
            return attempt("SendDirectSMS", "error", () =>
            {
                // Each number gets its own request, and a rejected one does not stop the rest. The
                // answer is "false" if any was rejected. An exception, such as a network failure,
                // aborts the remaining numbers and answers "error".
                string isSent = "true";
                foreach (string number in mobileNumbers.Split(','))
                {
                    Model.RestAPIRequest request = new Model.RestAPIRequest();
                    request.methodType = "GET";
                    request.URL = SMSSender + "?username=" + Uri.EscapeDataString(SMSUsername) + "&password=" + Uri.EscapeDataString(SMSPassword)
                        + "&from=" + Uri.EscapeDataString(SMSSenderID) + "&to=" + Uri.EscapeDataString(number.Trim()) + "&text=" + Uri.EscapeDataString(message);
                    callWebService(ref request);
                    // Only a body that reads exactly OK after trimming counts as accepted.
                    if (!request.response.Trim().Equals("OK"))
                    {
                        Log("GLOBAL", "ERROR", "SendDirectSMS to " + number + " : " + request.response, DateTime.Now);
                        isSent = "false";
                    }
                }
                return isSent;
            });
        }

        public Model.Wallet getUserWalletByUserIDOrIBAN(int userID, string encryptedIBAN)
        {
            // Matches either the user ID or the encrypted IBAN and takes the first row the
            // database returns. Null means either no wallet or a failure.
            return attempt<Model.Wallet>("getUserWalletByUserIDOrIBAN", null, () => query("SELECT * FROM wallets WHERE user_id = @user OR iban = @iban LIMIT 1", "@user", userID, "@iban", encryptedIBAN)
                .AsEnumerable().Select(row => new Model.Wallet
                {
                    UserID = row.Field<int>("user_id"),
                    FullName = row.Field<string>("full_name"),
                    MobileNo = row.Field<string>("mobile_no"),
                    MaxBalanceAmount = row.Field<decimal>("max_balance_amount"),
                    DailyCreditLimit = row.Field<decimal>("daily_credit_limit"),
                    WeeklyCreditLimit = row.Field<decimal>("weekly_credit_limit"),
                    MonthlyCreditLimit = row.Field<decimal>("monthly_credit_limit")
                }).FirstOrDefault());
        }

        /// <summary>
        /// Credits less debits of the user's wallet, completed ones only unless includePending.
        /// </summary>
        public string getUserBalance(int userID, bool includePending)
        {
            // Credits count positive and debits negative. For example, a credit of 100 and a debit
            // of 30 give "70". A user with no rows gives "0" through COALESCE.
            return attempt("getUserBalance", "error", () => query("SELECT COALESCE(SUM(CASE WHEN is_credit THEN amount ELSE -amount END), 0) FROM wallet_transactions WHERE user_id = @user AND (is_completed OR @includePending)",
                "@user", userID, "@includePending", includePending).Rows[0].Field<decimal>(0).ToString());
        }

        public List<Model.Transaction> getCreditTransactionsByUserID(int userID)
        {
            // Takes credits whatever their is_completed value, so pending credits also count
            // toward the limits in CheckCreditLimits.
            return attempt<List<Model.Transaction>>("getCreditTransactionsByUserID", null, () => query("SELECT amount, tran_date FROM wallet_transactions WHERE user_id = @user AND is_credit", "@user", userID)
                .AsEnumerable().Select(row => new Model.Transaction { Amount = row.Field<decimal>("amount"), TranDate = row.Field<DateTime>("tran_date") }).ToList());
        }

        /// <summary>
        /// "" when today's, this week's (Monday on) and this month's credits, each plus amount,
        /// stay within the wallet's limits; else the first limit exceeded, in that order.
        /// </summary>
        public string CheckCreditLimits(List<Model.Transaction> credits, decimal amount, Model.Wallet wallet)
        {
            return attempt("CheckCreditLimits", "error", () =>
            {
                DateTime today = DateTime.Today;
                // Steps back to Monday: Sunday (0) gives (0+6)%7 = 6 days back, Wednesday (3)
                // gives 2.
                DateTime monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
                DateTime firstOfMonth = new DateTime(today.Year, today.Month, 1);
                // Today is midnight, so all of today's credits count. The comparison is strict, so
                // reaching a limit exactly passes. For example, a daily limit of 500, credits of
                // 450 and an amount of 60 give 510 and answer "daily limit exceeded".
                if (credits.Where(c => c.TranDate >= today).Sum(c => c.Amount) + amount > wallet.DailyCreditLimit)
                {
                    return "daily limit exceeded";
                }
                if (credits.Where(c => c.TranDate >= monday).Sum(c => c.Amount) + amount > wallet.WeeklyCreditLimit)
                {
                    return "weekly limit exceeded";
                }
                if (credits.Where(c => c.TranDate >= firstOfMonth).Sum(c => c.Amount) + amount > wallet.MonthlyCreditLimit)
                {
                    return "monthly limit exceeded";
                }
                return "";
            });
        }

        /// <summary>
        /// In one database transaction: credits the wallet with the record's transfer amount,
        /// writes the SO history row, sets the MapToTrans transactions to status 2 and the
        /// merchant's last SO date. Then texts the wallet's owner. Answers "SUCCESS" or what failed.
        /// </summary>
        public string reconcileWalletSO(Model.SOPaymentRecord record, int userID, string soType, string fullName, string mobileNo, int nbrOfRecords, string filePath)
        {
            try
            {
                // SOUniqueNumber reuses the record's TransactionUniqueNumber. TotalCommission
                // takes record.Commission as it is, which for RT records is the percent.
                Model.StandingOrder so = new Model.StandingOrder();
                so.IBAN = record.BeneficiaryAccount;
                so.MerchantID = record.MerchantID;
                so.MerchantSOID = record.SOID;
                so.SOType = soType;
                so.XLSFilePath = filePath;
                so.TotalAmount = transferAmount(record, soType);
                so.TotalCommission = record.Commission;
                so.MapToTrans = record.MapToTrans;
                so.TotalNbrOfRecords = nbrOfRecords;
                so.SOUniqueNumber = record.TransactionUniqueNumber;
                // Disposing the transaction without Commit rolls it back, so a failing statement
                // leaves no credit, history row or status change behind.
                using (NpgsqlConnection connection = openConnection())
                using (NpgsqlTransaction transaction = connection.BeginTransaction())
                {
                    executeOn(connection, "INSERT INTO wallet_transactions (user_id, amount, is_credit, is_completed, description) VALUES (@user, @amount, true, true, @description)",
                        "@user", userID, "@amount", so.TotalAmount, "@description", soType + " SO " + so.SOUniqueNumber);
                    executeOn(connection, insertSOHistory, soHistoryParameters(so));
                    // Status 2 keeps these transactions out of getMerchantPaymentsHistory, which
                    // only reads status 0.
                    executeOn(connection, updateReconciliationStatus, "@status", 2, "@numbers", so.MapToTrans.Split(','));
                    executeOn(connection, updateLastSODate, "@merchant", so.MerchantID);
                    transaction.Commit();
                }
                // The SMS runs after the commit, and its answer is ignored, so a failed text never
                // undoes the credit.
                SendDirectSMS(mobileNo, "Dear " + fullName + ", your wallet was credited with EUR " + so.TotalAmount + " by SO " + so.SOUniqueNumber);
                return "SUCCESS";
            }
            catch (Exception ex)
            {
                Log("GLOBAL", "ERROR", "reconcileWalletSO : " + ex.Message, DateTime.Now);
                return "Wallet SO not credited : " + ex.Message;
            }
        }

        public Model.Token getExistingToken()
        {
            return attempt<Model.Token>("getExistingToken", null, () => query("SELECT access_token, token_type FROM tokens ORDER BY id DESC LIMIT 1").AsEnumerable()
                .Select(row => new Model.Token { access_token = row.Field<string>("access_token"), token_type = row.Field<string>("token_type") }).FirstOrDefault());
        }

        /// <summary>
        /// The SO history rows whose payment is not EXECUTED, CANCELLED or FAILED.
        /// </summary>
        public List<Model.StandingOrder> getPendingStandingOrders()
        {
            // COALESCE makes a NULL status count as pending, which a bare NOT IN would drop. upper
            // makes the check case-insensitive. The oldest SO comes first.
            return attempt<List<Model.StandingOrder>>("getPendingStandingOrders", null, () => query(
                "SELECT h.*, p.payment_id FROM so_history h JOIN payments p ON p.so_unique_number = h.so_unique_number " +
                "WHERE COALESCE(upper(p.payment_status), '') NOT IN ('EXECUTED', 'CANCELLED', 'FAILED') ORDER BY h.created_at").AsEnumerable().Select(row => new Model.StandingOrder
                {
                    IBAN = row.Field<string>("iban"),
                    SOType = row.Field<string>("so_type"),
                    XLSFilePath = row.Field<string>("file_path"),
                    MapToTrans = row.Field<string>("map_to_trans"),
                    SOUniqueNumber = row.Field<string>("so_unique_number"),
                    PaymentId = row.Field<string>("payment_id"),
                    MerchantID = row.Field<int>("merchant_id"),
                    MerchantSOID = row.Field<int>("merchant_so_id"),
                    TotalNbrOfRecords = row.Field<int>("total_nbr_of_records"),
                    TotalAmount = row.Field<decimal>("total_amount"),
                    TotalCommission = row.Field<decimal>("total_commission")
                }).ToList());
        }

        public string updatePaymentStatus(string paymentId, string status)
        {
            return executeAnswer("updatePaymentStatus", "UPDATE payments SET payment_status = @status, updated_at = LOCALTIMESTAMP WHERE payment_id = @payment", "@status", status, "@payment", paymentId);
        }

        public string reconcileStandingOrder(string mapToTrans)
        {
            // For example, "T1,T2" answers "Transactions T1,T2 reconciled : SUCCESS". "false",
            // when no row matched, or "error" is shown in place of SUCCESS.
            string isReconciled = updateTransactionReconciliationStatus(mapToTrans, 2);
            return "Transactions " + mapToTrans + " reconciled : " + (isReconciled.Equals("true") ? "SUCCESS" : isReconciled);
        }

        /// <summary>
        /// One row per source transaction of the SO that the payment paid.
        /// </summary>
        public List<Model.SOPaymentDetail> getSOPaymentDetails(string paymentId)
        {
            // string_to_array splits the SO's map_to_trans so each mapped transaction joins as its
            // own row, and the SO and merchant columns repeat on every row. An unknown payment ID
            // gives an empty list.
            return attempt<List<Model.SOPaymentDetail>>("getSOPaymentDetails", null, () => query(
                "SELECT h.so_unique_number, m.email, m.name, h.iban, t.transaction_unique_number, t.tran_date, t.amount, t.tips, h.total_amount, h.total_commission FROM payments p " +
                "JOIN so_history h ON h.so_unique_number = p.so_unique_number JOIN merchants m ON m.merchant_id = h.merchant_id " +
                "JOIN merchant_transactions t ON t.transaction_unique_number = ANY (string_to_array(h.map_to_trans, ',')) WHERE p.payment_id = @payment ORDER BY t.tran_date, t.transaction_unique_number",
                "@payment", paymentId).AsEnumerable().Select(row => new Model.SOPaymentDetail
                {
                    SOReference = row.Field<string>("so_unique_number"),
                    MerchantEmail = row.Field<string>("email"),
                    MerchantName = row.Field<string>("name"),
                    PaymentId = paymentId,
                    IBAN = row.Field<string>("iban"),
                    TransactionNumber = row.Field<string>("transaction_unique_number"),
                    TransactionDate = row.Field<DateTime>("tran_date").ToString("yyyy-MM-dd HH:mm"),
                    TransactionAmount = row.Field<decimal>("amount"),
                    Tips = row.Field<decimal>("tips"),
                    TotalAmount = row.Field<decimal>("total_amount"),
                    TotalCommission = row.Field<decimal>("total_commission")
                }).ToList());
        }

        /// <summary>
        /// Renders Reports\SOPaymentReport.rdlc with the details to PDF and Excel, written as
        /// SOReference_Report.pdf and .xls into one folder beside elriDor.exe; answers that folder.
        /// </summary>
        public string generateRdlcReport(List<Model.SOPaymentDetail> details)
        {
            return attempt("generateRdlcReport", "error", () =>
            {
                LocalReport report = new LocalReport();
                report.ReportPath = assemblyPath + @"\Reports\SOPaymentReport.rdlc";
                // The data source name must match the dataset name inside the RDLC file, or
                // rendering throws and the answer is "error".
                report.DataSources.Add(new ReportDataSource("SOPaymentDetails", details));
                // Reports are kept under SOExec_Reports\yyyy\MM\dd by the local clock.
                string reportPath = assemblyPath + @"\SOExec_Reports\" + DateTime.Now.ToString("yyyy") + @"\" + DateTime.Now.ToString("MM") + @"\" + DateTime.Now.ToString("dd");
                Directory.CreateDirectory(reportPath);
                // An empty details list throws at details[0] and answers "error". A rerun for the
                // same SO reference overwrites both files.
                File.WriteAllBytes(reportPath + @"\" + details[0].SOReference + "_Report.pdf", report.Render("PDF"));
                File.WriteAllBytes(reportPath + @"\" + details[0].SOReference + "_Report.xls", report.Render("Excel"));
                return reportPath;
            });
        }

        /// <summary>
        /// Mails through the smtp settings of the config, with each named file of folder attached.
        /// </summary>
        public bool SendNewMailReport(string to, string subject, string body, string folder, string fileNames)
        {
            return attempt("SendNewMailReport", false, () =>
            {
                // The parameterless SmtpClient takes host, port and credentials from the
                // system.net mailSettings of App.config. Disposing the message also releases the
                // attachment files.
                using (MailMessage mail = new MailMessage())
                using (SmtpClient client = new SmtpClient())
                {
                    mail.To.Add(to);
                    mail.Subject = subject;
                    mail.Body = body;
                    foreach (string fileName in fileNames.Split(','))
                    {
                        // Each comma-separated name is joined to folder. A missing file throws, no
                        // mail is sent and the answer is false.
                        mail.Attachments.Add(new Attachment(folder + @"\" + fileName));
                    }
                    client.Send(mail);
                    return true;
                }
            });
        }
    }
}
