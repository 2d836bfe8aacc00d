/*
 * Runs four timer-driven loops in one Windows service: an end-of-week batch, an
 * end-of-business-day batch, a real-time pass over single payments, and a poll that reconciles
 * pending standing orders. Each Elapsed handler disables its own timer, reloads the execution
 * configuration, SMS settings, system accounts, production flag and API utilities through the
 * Global instance picked by its own key, does its work, and re-enables the timer in finally. The
 * interval comes from the configuration or a default delay. The three payment handlers read
 * merchant payments, apply commission and minimum-amount rules, write and encrypt a CSV file, then
 * initiate each payment and record a standing order and its reconciliation status. The
 * reconciliation handler queries each pending payment's status, reconciles executed ones and
 * emails a report, and any failed step logs its message and falls back to the default delay.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Timers;
using System.Web;
using System.Windows.Forms;

namespace elriDor
{
    /// <summary>
    /// Hosts the four loops. Each has its own timer, its own tick counter, its own handler and its
    /// own Global key. The only field the handlers share is the encDec helper, so a change to one
    /// loop's shared steps has to be repeated by hand in the other handlers where the same steps
    /// appear.
    /// </summary>
    public class elriDor : ServiceBase
    {
        /// <summary>
        /// Timer behind EOWWorkProcess. The handler rewrites Interval on every run. It uses the
        /// configured EOW delay normally, 3,600,000 ms while the weekday matches but the hour does
        /// not, and the default EOW delay after a failed step, a failed config read or an
        /// exception.
        /// </summary>
        private System.Timers.Timer EOWTimer;
        /// <summary>
        /// Incremented once per EOW run in either branch, after the timer is disabled. It is read
        /// only for log lines, where the next tick is shown as this value plus one, and for the
        /// total logged in OnStop.
        /// </summary>
        public int EOWTimerTick;
        /// <summary>
        /// Timer behind EOBDWorkProcess. Its Interval is the configured EOBD delay, also while
        /// waiting for the EOBD hour, and the default EOBD delay after a failure or exception.
        /// </summary>
        private System.Timers.Timer EOBDTimer;
        /// <summary>
        /// Per-run counter for the EOBD loop, used only in its log lines and in OnStop.
        /// </summary>
        public int EOBDTimerTick;
        /// <summary>
        /// Timer behind RTWorkProcess, which runs its payment pass on every tick without a day or
        /// hour gate of its own.
        /// </summary>
        private System.Timers.Timer RTTimer;
        /// <summary>
        /// Per-run counter for the RT loop, used only in logs.
        /// </summary>
        public int RTTimerTick;
        /// <summary>
        /// Timer behind RecWorkProcess, which polls and reconciles pending standing orders.
        /// </summary>
        private System.Timers.Timer RecTimer;
        /// <summary>
        /// Per-run counter for the reconciliation loop, used only in logs.
        /// </summary>
        public int RecTimerTick;

        /// <summary>
        /// Decrypts the stored IXRIRIO account number with the fixed key literal before each wallet
        /// comparison. In EOBD it also encrypts a beneficiary account with the same literal for the
        /// wallet lookup.
        /// </summary>
        public AESEncDecryption encDec;

        /// <summary>
        /// Container created in InitializeComponent and released in Dispose; nothing in this class
        /// adds components to it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Builds the four timers with their default delays and subscribes one handler to each.
        /// Every default is read through Global.getInstance with the same key its handler uses on
        /// every call: true for EOBD, false for RT, the empty string for Rec and EOW for EOW.
        /// </summary>
        public elriDor()
        {
            // Runs first, so the service name and the component container exist before any timer
            // is created.
            InitializeComponent();
            // A System.Timers.Timer built with an interval stays disabled until Enabled is set, so
            // no handler can run before OnStart. The first EOBD run therefore comes one default
            // EOBD delay after the service starts.
            EOBDTimer = new System.Timers.Timer(Global.getInstance("true").defaultEOBDTimerDelay);
            // System.Timers.Timer raises Elapsed on a thread-pool thread. The four handlers
            // therefore run off the service control thread and can run at the same time as each
            // other.
            this.EOBDTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.EOBDWorkProcess);
            // The RT loop starts from its default delay. After its first good configuration read
            // it switches to the configured RT delay.
            RTTimer = new System.Timers.Timer(Global.getInstance("false").defaultRTTimerDelay);
            this.RTTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.RTWorkProcess);
            // The reconciliation loop starts from its default delay in the same way and switches
            // to the configured Rec delay after a good read.
            RecTimer = new System.Timers.Timer(Global.getInstance("").defaultRecTimerDelay);
            this.RecTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.RecWorkProcess);
            
            // The order in which the timers are built does not set when they first fire. All four
            // are enabled together in OnStart, and each then waits its own default delay.
            EOWTimer = new System.Timers.Timer(Global.getInstance("EOW").defaultEOWTimerDelay);
            this.EOWTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.EOWWorkProcess);

            // Created before any timer can fire, because the handlers use it and nothing runs
            // until OnStart.
            encDec = new AESEncDecryption();

        }


        /// <summary>
        /// Runs once per EOW tick. On a non-business day it only refreshes the SO configuration and
        /// reschedules. On a business day it refreshes the configuration and checks the maintenance
        /// switch. Only when today's weekday name equals EOWDay and the current hour equals EOWTime
        /// does it load the remaining settings, build the grouped EOW payment file and pay each
        /// grouped record. The timer is disabled on entry and set back to enabled in finally,
        /// whatever path the run takes.
        /// </summary>
        public void EOWWorkProcess(object sender, ElapsedEventArgs e)
        {
            // Any exception from the nested steps lands in the catch below, which resets the
            // interval to the default delay. This includes a missing dictionary key, a Find that
            // matched nothing, or a number or date that does not parse. The rest of the run is
            // dropped, including records the payment loop has not reached yet.
            try
            {
                // The negation sends non-business days into this first branch. There no payment
                // data is read; only the configuration and the interval are refreshed.
                if (!Global.getInstance("EOW").IsBusinessDay(DateTime.Now))
                { // check if the day the service runs is a business day for the current country
                    // Disabling first stops further Elapsed events while this run works. Every
                    // exit path sets Enabled back to true.
                    EOWTimer.Enabled = false;
                    // Counted before any configuration is read, so runs that fail on the config
                    // read are counted too.
                    EOWTimerTick++;
                    // The IN and OUT lines bracket each run in the log and carry the tick number,
                    // so one run can be traced from start to end.
                    Global.getInstance("EOW").Log("EOWPROCESS", "IN", "CURRENT EOW TICK = " + EOWTimerTick, DateTime.Now);
                    
                    // Read fresh on every run, so changes to delays, EOWDay, EOWTime and
                    // ExtTrsfTime take effect from the next tick without a restart.
                    Model.SOExec_Config config = Global.getInstance("EOW").getSOConfig();
                    // A null config or a zero EOW delay counts as a failed read. The zero check
                    // matters because the delay becomes the timer Interval, and
                    // System.Timers.Timer rejects an Interval of zero or less with an
                    // ArgumentException.
                    if(config!=null && config.srv_EOWMsTimeDelay!=0)
                    {
                        // The eleven values are handed over by name, so the key strings must match
                        // what setSOConfigUtilities looks for. Each key may appear only once,
                        // because Dictionary.Add throws on a duplicate.
                        Dictionary<string, object> dicConfig = new Dictionary<string, object>();
                        dicConfig.Add("srv_RTMsTimeDelay", config.srv_RTMsTimeDelay);                                                                                                                               
                        dicConfig.Add("srv_EOWMsTimeDelay", config.srv_EOWMsTimeDelay);                                                                                                                               
                        dicConfig.Add("srv_EOBDMsTimeDelay", config.srv_EOBDMsTimeDelay);                                                                                                                               
                        dicConfig.Add("srv_RecMsTimeDelay", config.srv_RecMsTimeDelay);
                        dicConfig.Add("srv_autoSwitch", config.srv_autoSwitch);
                        dicConfig.Add("EOWTime", config.EOWTime);                                                                                                                                           
                        dicConfig.Add("EOBDTime", config.EOBDTime);                                                                                                                                           
                        dicConfig.Add("EOWDay", config.EOWDay);                                                                                                                                           
                        dicConfig.Add("ExtTrsfTime", config.ExtTrsfTime);
                        dicConfig.Add("srv_minutesToNotifyMaintenance", config.srv_minutesToNotifyMaintenance);                                                                                                                                           
                        dicConfig.Add("ContactPhoneNumber", config.ContactPhoneNumber);

                        // Has to run before the next line, which reads the delay back from the
                        // instance rather than from config.
                        Global.getInstance("EOW").setSOConfigUtilities(dicConfig);
                        // The timer is still disabled, so this value is the full wait before the
                        // next run once Enabled is set again.
                        EOWTimer.Interval = Global.getInstance("EOW").srv_EOWMsTimeDelay;
                        // On a non-business day nothing else is read or paid. This line and the IN
                        // line are the only trace of the run.
                        Global.getInstance("EOW").Log("EOWPROCESS", "OUT",
                        "TODAY IS NOT A BUSINESS DAY - NEXT TICK = " + (EOWTimerTick + 1) + " IN " + EOWTimer.Interval + " ms", DateTime.Now);
                        // Re-enabled here and again in finally. Setting Enabled to true when it is
                        // already true changes nothing.
                        EOWTimer.Enabled = true;
                    }else
                    {
                        // Fallback after a failed config read. The default delay from the
                        // constructor keeps the loop retrying at its starting pace.
                        EOWTimer.Interval = Global.getInstance("EOW").defaultEOWTimerDelay;
                        // The next tick number in the message is EOWTimerTick + 1, for example 8
                        // after the seventh run.
                        Global.getInstance("EOW").Log("EOWPROCESS", "ERROR", "Couldnt get so configuration-Didnt Run The Service  NEXT TICK = " + (EOWTimerTick + 1) + " IN " + EOWTimer.Interval + " ms", DateTime.Now);
                        EOWTimer.Enabled = true;
                    }
                    
                }
                else// today is a business day        
                {
                    // Carry the first failure out of the nested checks. After the day and hour
                    // block, a true flag logs errorMessage and replaces the interval with the
                    // default delay. A false flag keeps whatever interval was last assigned.
                    bool errorOccured = false;
                    string errorMessage = "";
                    EOWTimer.Enabled = false;
                    EOWTimerTick++;
                    Global.getInstance("EOW").Log("EOWPROCESS", "IN", "CURRENT EOW TICK = " + EOWTimerTick, DateTime.Now);
                    
                    // Same config refresh as the non-business-day branch. It must run before the
                    // checks below, because they read EOWDay, EOWTime and ExtTrsfTime from the
                    // instance.
                    Model.SOExec_Config config = Global.getInstance("EOW").getSOConfig();
                    // Same gate as in the non-business-day branch. Without a usable config and a
                    // non-zero EOW delay, none of the checks below run.
                    if (config != null && config.srv_EOWMsTimeDelay != 0)
                    {
                        Dictionary<string, object> dicConfig = new Dictionary<string, object>();
                        dicConfig.Add("srv_RTMsTimeDelay", config.srv_RTMsTimeDelay);
                        dicConfig.Add("srv_EOWMsTimeDelay", config.srv_EOWMsTimeDelay);
                        dicConfig.Add("srv_EOBDMsTimeDelay", config.srv_EOBDMsTimeDelay);
                        dicConfig.Add("srv_RecMsTimeDelay", config.srv_RecMsTimeDelay);
                        dicConfig.Add("srv_autoSwitch", config.srv_autoSwitch);
                        dicConfig.Add("EOWTime", config.EOWTime);
                        dicConfig.Add("EOBDTime", config.EOBDTime);
                        dicConfig.Add("ExtTrsfTime", config.ExtTrsfTime);
                        dicConfig.Add("EOWDay", config.EOWDay);
                        dicConfig.Add("srv_minutesToNotifyMaintenance", config.srv_minutesToNotifyMaintenance);
                        dicConfig.Add("ContactPhoneNumber", config.ContactPhoneNumber);


                        // Pushes the fresh values into the instance before EOWDay, EOWTime and
                        // ExtTrsfTime are read below.
                        Global.getInstance("EOW").setSOConfigUtilities(dicConfig);
                        // Baseline interval for this run. Later steps may replace it with one hour
                        // or with the default delay.
                        EOWTimer.Interval = Global.getInstance("EOW").srv_EOWMsTimeDelay;
                        // A false result skips all day, hour and payment work. The run still logs
                        // its OUT line with isProcessON = False and keeps the configured EOW
                        // delay.
                        bool isProcessON = Global.getInstance("EOW").checkSrvMaintenanceAndProcess();
                        if (isProcessON)
                        {
                            // DayOfWeek.ToString gives the English enum name, such as Friday,
                            // whatever the culture, and both sides are upper-cased. So EOWDay must
                            // hold a full English day name in any letter case; friday matches, but
                            // an abbreviation such as FRI never does.
                            if (DateTime.Now.DayOfWeek.ToString().ToUpper() == Global.getInstance("EOW").EOWDay.ToUpper())
                            {
                                // DateTime.Hour is the local hour, 0 to 23. EOWTime must be an
                                // integer string in that range: with 17, any tick between 17:00
                                // and 17:59 on the EOW day runs the batch. int.Parse throws on
                                // non-numeric text, which ends the run in the catch.
                                if (DateTime.Now.Hour == int.Parse(Global.getInstance("EOW").EOWTime))
                                {
                                    // From here down, every missing piece only records
                                    // errorMessage. Settings load in a fixed order (sys config,
                                    // SMS config, accounts, production flag, utilities), and a
                                    // failure at one level skips every later level.
                                    Model.SysConfig sysConfig = Global.getInstance("EOW").getSysConfig();
                                    // mobileNbrsToAlert must be non-empty, because it is where the
                                    // end-of-run SMS goes.
                                    if (sysConfig != null && !string.IsNullOrEmpty(sysConfig.mobileNbrsToAlert))
                                    {
                                        // Read back through the instance as mobileNbrsToAlert when
                                        // the final SMS is sent.
                                        Dictionary<string, object> utilitySysConfig = new Dictionary<string, object>();
                                        utilitySysConfig.Add("mobileNbrsToAlert", sysConfig.mobileNbrsToAlert);
                                        Global.getInstance("EOW").setSysConfigUtilities(utilitySysConfig);

                                        // Only SMSSender is checked for emptiness. Sender ID,
                                        // username and password are stored as they come.
                                        Model.SMSConfig sMSConfig = Global.getInstance("EOW").getSMSConfig();
                                        if (sMSConfig != null && !string.IsNullOrEmpty(sMSConfig.SMSSender))
                                        {
                                            Dictionary<string, string> utilitySMSConfig = new Dictionary<string, string>();
                                            utilitySMSConfig.Add("SMSSender", sMSConfig.SMSSender);
                                            utilitySMSConfig.Add("SMSSenderID", sMSConfig.SMSSenderID);
                                            utilitySMSConfig.Add("SMSUsername", sMSConfig.SMSUsername);
                                            utilitySMSConfig.Add("SMSPassword", sMSConfig.SMSPassword);
                                            Global.getInstance("EOW").setSMSConfigUtilities(utilitySMSConfig);


                                            // The list must be non-empty and must contain an
                                            // account whose description holds IXRIRIO, because the
                                            // lookups below depend on it.
                                            List<Model.SysAccount> sysAccounts = Global.getInstance("EOW").getSysAccounts();
                                            if (sysAccounts != null && sysAccounts.Count != 0)
                                            {
                                                Dictionary<string, string> utilityAccounts = new Dictionary<string, string>();
                                                // The first account whose description contains
                                                // IXRIRIO, ignoring case, supplies the number and
                                                // description. If none exists, Find returns null and
                                                // the property access throws into the outer catch.
                                                utilityAccounts.Add("IXRIRIOAccountNo", sysAccounts.Find(s => s.Description.ToUpper().Contains("IXRIRIO")).AccountNo);
                                                // Repeats the same search and so returns the same
                                                // first matching account. An account with a null
                                                // Description makes ToUpper throw inside the
                                                // predicate, which also ends the run in the catch.
                                                utilityAccounts.Add("IXRIRIODescription", sysAccounts.Find(s => s.Description.ToUpper().Contains("IXRIRIO")).Description);
                                                // The payment loop later decrypts this stored number
                                                // with the fixed key literal before comparing it
                                                // with beneficiary accounts.
                                                Global.getInstance("EOW").setAccounts(utilityAccounts);
                                                // Returns text rather than a bool. Null, empty and
                                                // the literal error count as a failed read. Any
                                                // other value must parse with bool.Parse, meaning
                                                // True or False in any case, or the run ends in the
                                                // catch.
                                                string isOnProduction = Global.getInstance("EOW").isServiceOnProduction();
                                                if (!string.IsNullOrEmpty(isOnProduction) && !isOnProduction.Equals("error"))
                                                {
                                                    Dictionary<string, object> utilityService = new Dictionary<string, object>();
                                                    // Stored so later calls can pick between the
                                                    // PRODUCTION_ entries and the plain ones.
                                                    // RecWorkProcess, for example, uses this flag to
                                                    // choose its GET URL and client id.
                                                    utilityService.Add("isProduction", bool.Parse(isOnProduction));
                                                    Global.getInstance("EOW").setServiceUtilities(utilityService);
                                                    // A null or empty utilities list stops the run
                                                    // before any payment data is read.
                                                    List<Model.Utility> utilities = Global.getInstance("EOW").getAppUtilities();
                                                    if (utilities != null && utilities.Count != 0)
                                                    {
                                                        // Each of the eleven utility keys is looked up
                                                        // twice, once with isProduction false and once with
                                                        // true, giving twenty-two entries; the production
                                                        // copy gets a PRODUCTION_ prefix. All twenty-two
                                                        // rows must exist, because a missing row makes Find
                                                        // return null and the utilityValue access throws.
                                                        Dictionary<string, string> utilityApp = new Dictionary<string, string>();
                                                        // Keys are compared with string.Equals, which is
                                                        // exact and case-sensitive. A row whose utilityKey
                                                        // is null throws inside the predicate.
                                                        utilityApp.Add("astroBankApiURI", utilities.Find(u => u.utilityKey.Equals("astroBankApiURL") && u.isProduction == false).utilityValue);
                                                        utilityApp.Add("PRODUCTION_astroBankApiURI", utilities.Find(u => u.utilityKey.Equals("astroBankApiURL") && u.isProduction == true).utilityValue);
                                                        utilityApp.Add("client_id", utilities.Find(u => u.utilityKey.Equals("client_id") && u.isProduction == false).utilityValue);
                                                        utilityApp.Add("PRODUCTION_client_id", utilities.Find(u => u.utilityKey.Equals("client_id") && u.isProduction == true).utilityValue);
                                                        utilityApp.Add("client_secret", utilities.Find(u => u.utilityKey.Equals("client_secret") && u.isProduction == false).utilityValue);
                                                        utilityApp.Add("PRODUCTION_client_secret", utilities.Find(u => u.utilityKey.Equals("client_secret") && u.isProduction == true).utilityValue);
                                                        utilityApp.Add("grant_type", utilities.Find(u => u.utilityKey.Equals("grant_type") && u.isProduction == false).utilityValue);
                                                        utilityApp.Add("PRODUCTION_grant_type", utilities.Find(u => u.utilityKey.Equals("grant_type") && u.isProduction == true).utilityValue);
                                                        utilityApp.Add("scope", utilities.Find(u => u.utilityKey.Equals("scope") && u.isProduction == false).utilityValue);
                                                        utilityApp.Add("PRODUCTION_scope", utilities.Find(u => u.utilityKey.Equals("scope") && u.isProduction == true).utilityValue);
                                                        utilityApp.Add("username", utilities.Find(u => u.utilityKey.Equals("username") && u.isProduction == false).utilityValue);
                                                        utilityApp.Add("PRODUCTION_username", utilities.Find(u => u.utilityKey.Equals("username") && u.isProduction == true).utilityValue);
                                                        utilityApp.Add("password", utilities.Find(u => u.utilityKey.Equals("password") && u.isProduction == false).utilityValue);
                                                        utilityApp.Add("PRODUCTION_password", utilities.Find(u => u.utilityKey.Equals("password") && u.isProduction == true).utilityValue);
                                                        utilityApp.Add("POSTToken", utilities.Find(u => u.utilityKey.Equals("POSTToken") && u.isProduction == false).utilityValue);
                                                        utilityApp.Add("PRODUCTION_POSTToken", utilities.Find(u => u.utilityKey.Equals("POSTToken") && u.isProduction == true).utilityValue);
                                                        utilityApp.Add("POSTInitiatePayment", utilities.Find(u => u.utilityKey.Equals("POSTInitiatePayment") && u.isProduction == false).utilityValue);
                                                        utilityApp.Add("PRODUCTION_POSTInitiatePayment", utilities.Find(u => u.utilityKey.Equals("POSTInitiatePayment") && u.isProduction == true).utilityValue);
                                                        utilityApp.Add("POSTSubmitPayment", utilities.Find(u => u.utilityKey.Equals("POSTSubmitPayment") && u.isProduction == false).utilityValue);
                                                        utilityApp.Add("PRODUCTION_POSTSubmitPayment", utilities.Find(u => u.utilityKey.Equals("POSTSubmitPayment") && u.isProduction == true).utilityValue);
                                                        utilityApp.Add("GETPayment", utilities.Find(u => u.utilityKey.Equals("GETPayment") && u.isProduction == false).utilityValue);
                                                        utilityApp.Add("PRODUCTION_GETPayment", utilities.Find(u => u.utilityKey.Equals("GETPayment") && u.isProduction == true).utilityValue);

                                                        // After this call the instance holds both sets of
                                                        // API settings. Which set is used depends on the
                                                        // isProduction flag stored above.
                                                        Global.getInstance("EOW").setUtilities(utilityApp);
                                                        // With trace on, every member variable is logged.
                                                        // The passwords and secrets loaded just above are masked.
                                                        if (Global.getInstance("EOW").isTrace)
                                                        {
                                                            Global.getInstance("EOW").Log("EOWPROCESS", "Class member variables", Global.getInstance("EOW").getMemberVariables(), DateTime.Now);
                                                        }
                                                        // The two flags differ per handler: EOW passes
                                                        // false, true; EOBD passes true, false; RT passes
                                                        // false, false. Each handler works only on the list
                                                        // its flags return.
                                                        List<Model.SOPaymentRecord> merchantPayments = Global.getInstance("EOW").getMerchantPaymentsHistory(false, true);
                                                        // Only a non-empty list goes on to the file and the
                                                        // payments. An empty or null list is a warning, not
                                                        // an error.
                                                        if (merchantPayments != null && merchantPayments.Count != 0)
                                                        {
                                                            //this list may have redundant records for the case when the merchant has more than one SO we need to sum per [Benef account, merchantid,relationaccount, purpose of payment]
                                                            Dictionary<string, decimal> commissionCumulations = Global.getInstance("EOW").getMerchantCommissionCumulation();
                                                            // A null or empty cumulation map stops the run with
                                                            // an error even when payments exist.
                                                            if (commissionCumulations != null && commissionCumulations.Count != 0)
                                                            {

                                                                // Computed once per run and shared by every grouped
                                                                // record. TransactionUniqueNumber is TranDate
                                                                // rewritten as yyMMdd, then this nine-digit
                                                                // HHmmssfff stamp, then SOID, MerchantID and SOID
                                                                // again; with SOID 7 and MerchantID 42 it ends in
                                                                // 7427. PaymentDetails is the same string after an
                                                                // SO - prefix. TranDate must match the yyyy/MM/dd
                                                                // pattern, whose slashes stand for the current
                                                                // culture's date separator, or ParseExact throws.
                                                                string uniqueNumber = DateTime.Now.ToString("HHmmssfff");
                                                                // Groups on twelve fields, including SOID and
                                                                // TranDate, so each standing order, beneficiary and
                                                                // transaction day gives one record. Non-key fields
                                                                // such as BankName come from the group's first
                                                                // record. Amount becomes the sum of Amount minus
                                                                // Tips, and Commission the sum of per-payment
                                                                // commissions rounded up to the cent. For example,
                                                                // Amount 50 with Tips 5 and rate 2.5: the base is
                                                                // 45, 45 × 2.5 / 100 = 1.125, ceiling of 112.5 cents
                                                                // is 113, so 1.13.
                                                                var groupedRecords = merchantPayments.GroupBy(pr => new { pr.BeneficiaryAccount, pr.BeneficiaryBank, pr.BeneficiaryName, pr.ChargingOption, pr.Currency, pr.Country, pr.DebitAccountNumber, pr.PurposeOfPaymentCode, pr.ExecutionDateOfPayment, pr.MerchantID,pr.SOID, pr.TranDate }).
                                                                                              Select(pr => new Model.SOPaymentRecord()
                                                                                              {
                                                                                                  SOID = pr.First().SOID,
                                                                                                  MerchantID = pr.First().MerchantID,
                                                                                                  DebitAccountNumber = pr.First().DebitAccountNumber,
                                                                                                  BeneficiaryAccount = pr.First().BeneficiaryAccount,
                                                                                                  BeneficiaryName = pr.First().BeneficiaryName,
                                                                                                  BeneficiaryBank = pr.First().BeneficiaryBank,
                                                                                                  Country = pr.First().Country,
                                                                                                  Currency = pr.First().Currency,
                                                                                                  ChargingOption = pr.First().ChargingOption,
                                                                                                  PurposeOfPaymentCode = pr.First().PurposeOfPaymentCode,
                                                                                                  ExecutionDateOfPayment = pr.First().ExecutionDateOfPayment,
                                                                                                  TranDate = pr.First().TranDate,
                                                                                                  Amount = pr.Sum(p => decimal.Parse(p.Amount) - p.Tips).ToString(), //-commission
                                                                                                  Tips = pr.Sum(p => p.Tips),
                                                                                                  TransactionUniqueNumber = DateTime.ParseExact(pr.First().TranDate, "yyyy/MM/dd", null).ToString("yyMMdd") + uniqueNumber + pr.First().SOID + pr.First().MerchantID + pr.First().SOID,
                                                                                                  PaymentDetails = "SO - " + DateTime.ParseExact(pr.First().TranDate, "yyyy/MM/dd", null).ToString("yyMMdd") + uniqueNumber + pr.First().SOID + pr.First().MerchantID + pr.First().SOID,
                                                                                                  BankBIC = pr.First().BankBIC,
                                                                                                  BankName = pr.First().BankName,
                                                                                                  ReceiverPhone = pr.First().ReceiverPhone,
                                                                                                  Commission = pr.Sum(p => Math.Ceiling((p.CommissionLimit == 0 ? p.Commission : (commissionCumulations[p.MerchantID.ToString()] > p.CommissionLimit ? 0 : p.Commission)) / 100 * (decimal.Parse(p.Amount) - p.Tips) * 100) / 100),
                                                                                                  isWalletSO = pr.First().isWalletSO

                                                                                              }).ToList(); // do not sum tips here, tips do not have commission'
                                                                //after group the records to sum up record payments per merchant, decide if this SO file can be executed on EOB,EOW,RT by comparing the TotalAmount(-commission+tips) of SO file with the minimum SO amount set for that merchant
                                                                //Commission is set a ceiling on 2dp
                                                                Dictionary<string, decimal> SOMinAmounts = Global.getInstance("EOW").getSOMinAmounts();
                                                                // A null or empty minimum-amount map is an error.
                                                                // Otherwise every merchant needs an entry, because
                                                                // the indexer below throws on a missing id. soTotals
                                                                // regroups the grouped records on the same key minus
                                                                // TranDate, so one standing order's amounts, tips
                                                                // and commissions are summed across transaction days
                                                                // before the minimum is tested.
                                                                if (SOMinAmounts != null && SOMinAmounts.Count != 0)
                                                                {
                                                                    // for each Merchant get the SO minimum amount -Commission + Tip>= SOMinAmount then this merchant keeps the SO 
                                                                    List<Model.SOPaymentRecord> soTotals = groupedRecords.GroupBy(pr => new { pr.BeneficiaryAccount, pr.BeneficiaryBank, pr.BeneficiaryName, pr.ChargingOption, pr.Currency, pr.Country, pr.DebitAccountNumber, pr.PurposeOfPaymentCode, pr.ExecutionDateOfPayment, pr.MerchantID, pr.SOID }).
                                                                                              Select(pr => new Model.SOPaymentRecord()
                                                                                              {
                                                                                                  SOID = pr.First().SOID,
                                                                                                  MerchantID = pr.First().MerchantID,
                                                                                                  Amount = pr.Sum(p => decimal.Parse(p.Amount)).ToString(),
                                                                                                  Tips = pr.Sum(p => p.Tips),
                                                                                                  Commission = pr.Sum(p => p.Commission)
                                                                                              }).ToList();
                                                                    // A merchant is accepted when any of its
                                                                    // standing-order totals reaches its minimum, where
                                                                    // the net is Amount - Commission + Tips. For
                                                                    // example, 45 - 1.13 + 5 = 48.87 passes a minimum of
                                                                    // 40 and fails one of 50. Acceptance is by merchant
                                                                    // id, so the next line keeps every grouped record of
                                                                    // an accepted merchant, including records of another
                                                                    // of its standing orders whose own total fell short.
                                                                    List<int> acceptedMerchantIDs = soTotals.Where(r => ((decimal.Parse(r.Amount) - r.Commission + r.Tips) >= SOMinAmounts[r.MerchantID.ToString()])).Select(m => m.MerchantID).ToList();
                                                                    //Remove from the SO file anyone of these records that the merchant is registered to more than one SO
                                                                    groupedRecords = groupedRecords.Where(r => acceptedMerchantIDs.Contains(r.MerchantID)).ToList();

                                                                    // errorOccured is still false on this path, so this
                                                                    // block runs whenever the minimum amounts were read.
                                                                    if (!errorOccured)
                                                                    {

                                                                        // Net total of the kept records, used only in the
                                                                        // file name. For example, records netting 48.87 and
                                                                        // 100.00 give 148.87. With no merchant over its
                                                                        // minimum this is 0, and the file is still written.
                                                                        decimal totalSO = groupedRecords.Select(r => (decimal.Parse(r.Amount) - r.Commission + r.Tips)).Sum();    // no need to round here since every member is already rounded on two decimals
                                                                        // Record count after the minimum-amount filter. It
                                                                        // goes into the file name and can be zero.
                                                                        int nbrOfRecords = groupedRecords.Count;
                                                                        // Application.ExecutablePath is the running
                                                                        // executable's full path, so the files go under the
                                                                        // service's own folder rather than the working
                                                                        // directory.
                                                                        string assemblyPath = Path.GetDirectoryName(Application.ExecutablePath);
                                                                        // One folder per local calendar day, nested as year,
                                                                        // month and day under the EOW transfers folder.
                                                                        string EOWFilePath = assemblyPath + @"\SOExec_EOWTransfers\" + DateTime.Now.ToString("yyyy") + @"\" + DateTime.Now.ToString("MM") + @"\" + DateTime.Now.ToString("dd");
                                                                        // Creates every missing level and does nothing if
                                                                        // the folder already exists, so runs on the same day
                                                                        // share it.
                                                                        Directory.CreateDirectory(EOWFilePath);
                                                                        // Holds the run minute, the record count and the net
                                                                        // total. For example, 3 records totalling 148.87
                                                                        // give SOExec_<yyyyMMddHHmm>_3_148.87.csv. The
                                                                        // leading backslash lets the name be appended
                                                                        // directly to the folder, and it is trimmed off
                                                                        // wherever the name appears in SMS or log text.
                                                                        string fileName = @"\SOExec_" + DateTime.Now.ToString("yyyyMMddHHmm") + "_" + nbrOfRecords + "_" + totalSO + ".csv";
                                                                        string filePath = EOWFilePath + fileName;
                                                                        // The EOW tag goes to writeFile. A false return
                                                                        // skips encryption and payments, and the run reports
                                                                        // File Not Written.
                                                                        bool isCreated = Global.getInstance("EOW").writeFile(groupedRecords, filePath, "EOW");
                                                                        if (isCreated)
                                                                        {
                                                                            // Payments start only once the file is both written
                                                                            // and encrypted. The same filePath is stored later
                                                                            // on each standing order as XLSFilePath.
                                                                            bool isEncrypted = Global.getInstance("EOW").encryptFile(filePath);
                                                                            if (isEncrypted)
                                                                            {
                                                                                // proceed with the payments
                                                                                Model.StandingOrder so = null;
                                                                                bool isError = false;
                                                                                string error = "";
                                                                                string SOReport = "";
                                                                                int i = 0;
                                                                                // Starts true and is cleared by any record that is
                                                                                // not completed, including records deferred to the
                                                                                // transfer hour and matches on the IXRIRIO account.
                                                                                // Only a run where every record completed sends the
                                                                                // SMS; otherwise the counters are logged.
                                                                                bool isAllStandingOrdersCompleted = true;
                                                                                // The four summary counters are: completed, standing
                                                                                // order not stored, payment not completed by the
                                                                                // API, and deferred to the external transfer hour. A
                                                                                // match on the IXRIRIO account raises none of them,
                                                                                // so their sum can be below the record count.
                                                                                int sOCompletedCounter = 0;
                                                                                int sOErrorsCounter = 0;
                                                                                int sOFailedCounter = 0;
                                                                                int sOFailedByTransferring = 0;
                                                                                // Records are handled in list order, one payment
                                                                                // call each. An exception on any record ends the
                                                                                // loop in the outer catch, and the records after it
                                                                                // are neither paid nor counted.
                                                                                for (i = 0; i < groupedRecords.Count; i++)
                                                                                {
                                                                                    so = null;
                                                                                    isError = false;
                                                                                    error = "";
                                                                                    SOReport = "";
                                                                                    // Decrypted with the fixed key literal on every
                                                                                    // pass; only its last ten characters are used below.
                                                                                    string accNo = encDec.AesDecryptString(Global.getInstance("EOW").IXRIRIOAccountNo, "YOUR_16_CHAR_KEY");
                                                                                    // Compares the last ten characters of the decrypted
                                                                                    // IXRIRIO account and of the beneficiary account.
                                                                                    // Equal endings mean the payment targets that
                                                                                    // account, and this handler does not pay it.
                                                                                    // Substring throws if either string has fewer than
                                                                                    // ten characters, ending the run.
                                                                                    if (!accNo.Substring(accNo.Length - 10).Equals(groupedRecords[i].BeneficiaryAccount.Substring(groupedRecords[i].BeneficiaryAccount.Length - 10)))
                                                                                    { //Check if the wallet is the beneficiary of the transfer 
                                                                                        // Records whose BankName contains the text tested
                                                                                        // here, in any case, are paid at any hour. All
                                                                                        // others need the current hour to be at or before
                                                                                        // ExtTrsfTime and today to be a business day. With
                                                                                        // ExtTrsfTime 15, such a record is paid at 15:40 but
                                                                                        // deferred at 16:05.
                                                                                        if ((groupedRecords[i].BankName.ToUpper().Contains("ASTRO") || (!groupedRecords[i].BankName.ToUpper().Contains("ASTRO") && DateTime.Now.Hour <= int.Parse(Global.getInstance("EOW").ExtTrsfTime) && Global.getInstance("EOW").IsBusinessDay(DateTime.Now))))
                                                                                        { // if the bank is ASTRO or the Hour is into working Hour
                                                                                            // Selects the original payments folded into this
                                                                                            // grouped record: same MerchantID, SOID and
                                                                                            // TranDate, and a BeneficiaryAccount equal after
                                                                                            // trimming and lower-casing. The lambda reads
                                                                                            // groupedRecords[i], but FindAll runs it at once, so
                                                                                            // it uses the current i.
                                                                                            Predicate<Model.SOPaymentRecord> predicateFilterByMerchantSOIDbnDate = p => p.MerchantID == groupedRecords[i].MerchantID && p.SOID == groupedRecords[i].SOID && p.BeneficiaryAccount.ToLower().Trim().Equals(groupedRecords[i].BeneficiaryAccount.ToLower().Trim()) && p.TranDate.Equals(groupedRecords[i].TranDate);
                                                                                            // merchantPayments is the ungrouped list, so this
                                                                                            // returns the individual payments rather than the
                                                                                            // grouped record.
                                                                                            List<Model.SOPaymentRecord> paymentsMerchantSOID = merchantPayments.FindAll(predicateFilterByMerchantSOIDbnDate);
                                                                                            string MapToTrans = "";
                                                                                            // Joins their TransactionUniqueNumbers with commas.
                                                                                            // For example, payments A, B and C give A,B,C once
                                                                                            // TrimEnd drops the last comma; no matches give an
                                                                                            // empty string.
                                                                                            foreach (Model.SOPaymentRecord r in paymentsMerchantSOID)
                                                                                            {
                                                                                                MapToTrans += r.TransactionUniqueNumber + ",";// this will include wallet payments  - wallet payments should be included in the original
                                                                                            }
                                                                                            // Set on the record before initiatePayment, so the
                                                                                            // call receives the list of original transactions.
                                                                                            groupedRecords[i].MapToTrans = MapToTrans.TrimEnd(',');
                                                                                            // The reply is text. Only a reply containing the
                                                                                            // completion phrase tested next counts as paid; any
                                                                                            // other text becomes the error message.
                                                                                            string paymentStatus = Global.getInstance("EOW").initiatePayment(groupedRecords[i],"EOW");
                                                                                            // This is a substring test, so a reply with extra
                                                                                            // text around the phrase still counts as paid.
                                                                                            if (paymentStatus.Contains("Payment Initiation And Submission Completed"))
                                                                                            {
                                                                                                // A standing order is built only after a completed
                                                                                                // payment. It records the beneficiary, merchant, SO
                                                                                                // id, file path, net total, commission, original
                                                                                                // transaction list and the grouped unique number.
                                                                                                so = new Model.StandingOrder();
                                                                                                so.IBAN = groupedRecords[i].BeneficiaryAccount;
                                                                                                so.MerchantID = groupedRecords[i].MerchantID;
                                                                                                so.MerchantSOID = groupedRecords[i].SOID;
                                                                                                so.SOType = "EOW";
                                                                                                so.XLSFilePath = filePath;
                                                                                                // Net amount paid to the beneficiary, for example 45
                                                                                                // - 1.13 + 5 = 48.87 using the grouping example.
                                                                                                so.TotalAmount = decimal.Parse(groupedRecords[i].Amount) - groupedRecords[i].Commission + groupedRecords[i].Tips;
                                                                                                so.TotalCommission = groupedRecords[i].Commission;
                                                                                                so.MapToTrans = MapToTrans.TrimEnd(',');
                                                                                                // Number of original payments joined into
                                                                                                // MapToTrans, for example 3 for A,B,C.
                                                                                                so.TotalNbrOfRecords = paymentsMerchantSOID == null ? 0 : paymentsMerchantSOID.Count;
                                                                                                // Links the stored order to the grouped
                                                                                                // TransactionUniqueNumber, the same value the record
                                                                                                // carried into initiatePayment.
                                                                                                so.SOUniqueNumber = groupedRecords[i].TransactionUniqueNumber;
                                                                                                // Only the text true, after trimming and
                                                                                                // lower-casing, counts as stored. Any other reply
                                                                                                // makes this an SO Not Added error counted as a DB
                                                                                                // failure, even though the payment was already
                                                                                                // initiated.
                                                                                                string newSO = Global.getInstance("EOW").pushStandingOrder(so);
                                                                                                if (newSO.Trim().ToLower().Equals("true"))
                                                                                                {
                                                                                                    // Counted as completed before the two follow-up
                                                                                                    // updates. If those updates fail, they only log
                                                                                                    // warnings and do not clear
                                                                                                    // isAllStandingOrdersCompleted.
                                                                                                    sOCompletedCounter++;
                                                                                                    // A null, empty, false or error reply only produces
                                                                                                    // a warning.
                                                                                                    string lastSOUpdate = Global.getInstance("EOW").updateMerchantLastSODate(so.MerchantID);
                                                                                                    if (string.IsNullOrEmpty(lastSOUpdate) || lastSOUpdate.Trim().ToLower().Equals("false") || lastSOUpdate.Trim().ToLower().Equals("error"))
                                                                                                    {
                                                                                                        Global.getInstance("EOW").Log("EOWPROCESS", "WARNING", "Failed to update lastSODate  for merchant id : " + so.MerchantID + ". Check Why Could not update", DateTime.Now);
                                                                                                    }
                                                                                                    // Passes the comma-joined transaction list as one
                                                                                                    // string with status 1. As with the date update, a
                                                                                                    // failed reply only logs a warning.
                                                                                                    string isReconciled = Global.getInstance("EOW").updateTransactionReconciliationStatus(MapToTrans.TrimEnd(','), 1);
                                                                                                    if (string.IsNullOrEmpty(isReconciled) || isReconciled.Trim().ToLower().Equals("false") || isReconciled.Trim().ToLower().Equals("error"))
                                                                                                    {
                                                                                                        Global.getInstance("EOW").Log("EOWPROCESS", "WARNING", "Failed to update isReconciled  for transaction transimids : " + MapToTrans.TrimEnd(',') + ". Check Why Could not update", DateTime.Now);
                                                                                                    }
                                                                                                    // The success line quotes the raw replies of both
                                                                                                    // follow-up updates, so a partial failure is still
                                                                                                    // visible in the log.
                                                                                                    SOReport = "SO File " + fileName.TrimStart('\\') + " generated and pushed to SO History. isReconciled :  " + isReconciled + " , lastSOUpdated : " + lastSOUpdate;
                                                                                                }
                                                                                                else
                                                                                                {
                                                                                                    // The payment went through but the standing order
                                                                                                    // was not stored; this counts toward DBFailure in
                                                                                                    // the summary.
                                                                                                    isAllStandingOrdersCompleted = false;
                                                                                                    isError = true;
                                                                                                    error = "SO Not Added";
                                                                                                    sOErrorsCounter++;
                                                                                                }

                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                // The initiatePayment reply is kept word for word as
                                                                                                // the error text and counted as an API failure.
                                                                                                isAllStandingOrdersCompleted = false;
                                                                                                isError = true;
                                                                                                error = paymentStatus;
                                                                                                sOFailedCounter++;

                                                                                            }
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            // A deferred record is neither paid nor notified. It
                                                                                            // counts only as pending, and it stops the
                                                                                            // completion SMS.
                                                                                            isAllStandingOrdersCompleted = false;
                                                                                            errorOccured = false;
                                                                                            // The message quotes ExtTrsfTime, so the log shows
                                                                                            // which hour the record is waiting for.
                                                                                            Global.getInstance("EOW").Log("EOWPROCESS", "WARNING", "Inter Bank Transfer - Waiting for hour  : " + Global.getInstance("EOW").ExtTrsfTime + " and/or weekdays", DateTime.Now);
                                                                                            sOFailedByTransferring++;
                                                                                        }
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        // A payment to the IXRIRIO account is logged and
                                                                                        // skipped. No back-office notification is sent,
                                                                                        // because isError is left false.
                                                                                        isAllStandingOrdersCompleted = false;
                                                                                        errorOccured = false;
                                                                                        Global.getInstance("false").Log("EOWPROCESS", "ERROR", "WALLET IBAN AND NOT REGISTERED AS EOBD SO", DateTime.Now);
                                                                                    }
                                                                                    // isError and error hold this record's state, reset
                                                                                    // at the top of the loop. Success is logged with
                                                                                    // SOReport.
                                                                                    if (isError)
                                                                                    {
                                                                                        // Each failed record is logged on its own, before
                                                                                        // the notification is attempted.
                                                                                        Global.getInstance("EOW").Log("EOWPROCESS", "ERROR", error, DateTime.Now);
                                                                                        // Each failed record sends its own back-office
                                                                                        // notification, with priority 1 and the error text
                                                                                        // as its body.
                                                                                        Model.ModuleNotification n = new Model.ModuleNotification();
                                                                                        n.subject = "EOW SO";
                                                                                        n.body = error;
                                                                                        n.date = DateTime.Now;
                                                                                        n.module_name = "Standing Order";
                                                                                        n.priority = 1;
                                                                                        // A false or error reply is logged as NOT NOTIFIED.
                                                                                        // Either way the loop goes on with the next record.
                                                                                        string isNotified = Global.getInstance("EOW").pushBOModuleNotification(n);
                                                                                        if (isNotified.ToLower().Trim().Equals("false") || isNotified.ToLower().Equals("error"))
                                                                                        {
                                                                                            Global.getInstance("EOW").Log("EOWPROCESS", "ERROR", "For Loop -NOT NOTIFIED => " + error, DateTime.Now);
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            Global.getInstance("EOW").Log("EOWPROCESS", "ERROR", "For Loop -NOTIFIED => " + error, DateTime.Now);
                                                                                        }
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        // Logs the SOReport line built for a completed
                                                                                        // record.
                                                                                        Global.getInstance("EOW").Log("EOWPROCESS", "SUCCESS", SOReport, DateTime.Now);

                                                                                    }
                                                                                }
                                                                                // With zero records this stays true, so the SMS
                                                                                // still reports the file as generated and executed.
                                                                                if (isAllStandingOrdersCompleted)
                                                                                {

                                                                                    // Sent to the mobileNbrsToAlert value loaded earlier
                                                                                    // in this run.
                                                                                    Global.getInstance("EOW").SendDirectSMS(Global.getInstance("EOW").mobileNbrsToAlert, "EOW SO file : " + fileName.TrimStart('\\') + " was generated and executed");
                                                                                }
                                                                                else
                                                                                {
                                                                                    // For example, 5 records with 3 completed, 1 API
                                                                                    // failure and 1 deferred log: 3 executed, 0
                                                                                    // DBFailure, 1 APIFailure, 1 PendingTrsf.
                                                                                    Global.getInstance("EOW").Log("EOWProcess", "LOG ERRORS", "EOW SO file : " + fileName.TrimStart('\\') + " report : " + sOCompletedCounter + " executed, " + sOErrorsCounter + " DBFailure, " + sOFailedCounter + " APIFailure, " + sOFailedByTransferring + " PendingTrsf", DateTime.Now);
                                                                                }

                                                                            }
                                                                            else
                                                                            {
                                                                                // Written but not encrypted, so no payment is
                                                                                // attempted.
                                                                                errorOccured = true;
                                                                                errorMessage = "File Not Encrypted";
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            // writeFile returned false, so neither encryption
                                                                            // nor payments happen.
                                                                            errorOccured = true;
                                                                            errorMessage = "File Not Written";
                                                                        }
                                                                    }

                                                                }
                                                                else
                                                                {
                                                                    // A null or empty minimum-amount map stops the run
                                                                    // before any file is written.
                                                                    errorOccured = true;
                                                                    errorMessage = "Couldn't get SOMinAMounts";
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // Logged once after the day and hour block, which
                                                                // also resets the interval to the default delay.
                                                                errorOccured = true;
                                                                errorMessage = "Couldn't get CommissionCumulation";
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // No payments is a normal outcome: it logs a
                                                            // warning, and the interval stays at the configured
                                                            // EOW delay.
                                                            errorOccured = false;
                                                            Global.getInstance("EOW").Log("EOWPROCESS", "WARNING", "Merchant Transactions list empty or null", DateTime.Now);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Utilities failed to load, so the run stops before
                                                        // any payment data is read.
                                                        errorOccured = true;
                                                        errorMessage = "Couldn't get utilities from DB";
                                                    }
                                                }
                                                else
                                                {
                                                    // A null, empty or error production flag stops the
                                                    // run before the utilities are read.
                                                    errorOccured = true;
                                                    errorMessage = "Couldn't check if service is on production from DB";
                                                }

                                            }
                                            else
                                            {
                                                // An empty or null account list stops the run before
                                                // the production flag is read.
                                                errorOccured = true;
                                                errorMessage = "Couldn't get sys accounts from DB";
                                            }
                                        }
                                        else
                                        {
                                            errorOccured = true;
                                            // A missing SMS config or an empty sender stops the
                                            // run here.
                                            errorMessage = "Couldn't get sms config from DB";
                                        }
                                    }
                                    else
                                    {
                                        errorOccured = true;
                                        // A missing sys config or an empty alert number list stops
                                        // the run at the first settings step.
                                        errorMessage = "Couldn't get sys config from DB";
                                    }
                                }
                                else
                                {
                                    // 1000 × 60 × 60 = 3,600,000 ms. The day is right but the hour
                                    // is not, so the next check comes an hour later instead of
                                    // after the configured delay. With EOWTime 17 and a tick near
                                    // 15:20, the next ticks come near 16:20 and then near 17:20,
                                    // which runs the batch.
                                    EOWTimer.Interval = 1000 * 60 * 60;//wait one hour
                                    errorOccured = false;
                                    // Quotes the configured EOWTime, so the log shows the hour
                                    // being waited for.
                                    Global.getInstance("EOW").Log("EOWPROCESS", "WARNING", "Waiting for hour  : " + Global.getInstance("EOW").EOWTime, DateTime.Now);

                                }
                            }
                            else
                            {
                                // On the wrong weekday the interval stays at the configured EOW
                                // delay, so the day is rechecked at that pace.
                                errorOccured = false;
                                Global.getInstance("EOW").Log("EOWPROCESS", "WARNING", "Waiting for day  : " + Global.getInstance("EOW").EOWDay, DateTime.Now);
                            }
                            // Only failures that set errorOccured replace the interval. The
                            // one-hour wait and the configured delay stay as they were otherwise.
                            if (errorOccured)
                            {
                                Global.getInstance("EOW").Log("EOWPROCESS", "ERROR", errorMessage, DateTime.Now);
                                // Overrides both the configured delay and the one-hour wait after
                                // any failed step.
                                EOWTimer.Interval = Global.getInstance("EOW").defaultEOWTimerDelay;
                            }
                            else
                            {
                                errorOccured = false;
                            }

                        }
                        // Logged on every path that passed the config gate, whether the process
                        // switch was on or not. The interval shown is the one the timer will use
                        // next.
                        Global.getInstance("EOW").Log("EOWPROCESS", "OUT", "isProcessON = " + isProcessON + " NEXT TICK = " + (EOWTimerTick + 1) + " IN " + EOWTimer.Interval + " ms", DateTime.Now);
                        // Re-enabled after the run; finally sets it again.
                        EOWTimer.Enabled = true;

                    }else
                    {
                        // Failed config read on a business day, so the loop falls back to the
                        // default delay.
                        EOWTimer.Interval = Global.getInstance("EOW").defaultEOWTimerDelay;
                        Global.getInstance("EOW").Log("EOWPROCESS", "ERROR", "Couldnt get so configuration-Didnt Run The Service  NEXT TICK = " + (EOWTimerTick + 1) + " IN " + EOWTimer.Interval + " ms", DateTime.Now);
                        EOWTimer.Enabled = true;
                    }
                    
                }


            }
            catch (Exception ex)
            {

                // The default delay is used after any exception, whatever interval an earlier step
                // had set.
                EOWTimer.Interval = Global.getInstance("EOW").defaultEOWTimerDelay;
                // Only ex.Message is logged, not the stack trace.
                Global.getInstance("EOW").Log("EOWPROCESS", "ERROR", "Exception Message : " + ex.Message, DateTime.Now);
                EOWTimer.Enabled = true;
            }
            finally
            {
                // Runs after every path, the catch included, so the EOW loop is always re-enabled
                // with the last Interval assigned.
                EOWTimer.Enabled = true;
            }

        }

        /// <summary>
        /// Same shape as EOWWorkProcess but with no weekday test: on a business day, when the
        /// current hour equals EOBDTime, it builds the end-of-business-day file and pays each
        /// grouped record. Wallet standing orders are credited through reconcileWalletSO after
        /// balance and credit-limit checks. Other records are paid through the API after the
        /// IXRIRIO account test. While waiting for the hour it keeps the configured EOBD delay
        /// rather than waiting an hour.
        /// </summary>
        public void EOBDWorkProcess(object sender, ElapsedEventArgs e)
        {
            // Any exception drops the rest of the run, including records not yet processed, and
            // reschedules on the default EOBD delay.
            try
            {
                // Non-business days skip all payment work; only the configuration refresh and the
                // interval update run.
                if (!Global.getInstance("true").IsBusinessDay(DateTime.Now))
                { // check if the day the service runs is a business day for the current country
                    // Disabled before the config read so the timer raises no further events during
                    // this run.
                    EOBDTimer.Enabled = false;
                    EOBDTimerTick++;
                    Global.getInstance("true").Log("EOBDPROCESS", "IN", "CURRENT EOBD TICK = " + EOBDTimerTick, DateTime.Now);
                    // Read fresh each run, so a changed EOBD delay takes effect from the next
                    // tick.
                    Model.SOExec_Config config = Global.getInstance("true").getSOConfig();

                    // EOBD requires only its own delay to be non-zero. The other three delays are
                    // passed along unchecked.
                    if (config != null && config.srv_EOBDMsTimeDelay != 0)
                    {
                        Dictionary<string, object> dicConfig = new Dictionary<string, object>();
                        dicConfig.Add("srv_RTMsTimeDelay", config.srv_RTMsTimeDelay);
                        dicConfig.Add("srv_EOWMsTimeDelay", config.srv_EOWMsTimeDelay);
                        dicConfig.Add("srv_EOBDMsTimeDelay", config.srv_EOBDMsTimeDelay);
                        dicConfig.Add("srv_RecMsTimeDelay", config.srv_RecMsTimeDelay);
                        dicConfig.Add("srv_autoSwitch", config.srv_autoSwitch);
                        dicConfig.Add("EOWTime", config.EOWTime);
                        dicConfig.Add("EOBDTime", config.EOBDTime);
                        dicConfig.Add("EOWDay", config.EOWDay);
                        dicConfig.Add("ExtTrsfTime", config.ExtTrsfTime);
                        dicConfig.Add("srv_minutesToNotifyMaintenance", config.srv_minutesToNotifyMaintenance);
                        dicConfig.Add("ContactPhoneNumber", config.ContactPhoneNumber);

                        Global.getInstance("true").setSOConfigUtilities(dicConfig);
                        // Read back from the instance after setSOConfigUtilities, so the order of
                        // these two calls matters.
                        EOBDTimer.Interval = Global.getInstance("true").srv_EOBDMsTimeDelay;
                        Global.getInstance("true").Log("EOBDPROCESS", "OUT",
                        "TODAY IS NOT A BUSINESS DAY - NEXT TICK = " + (EOBDTimerTick + 1) + " IN " + EOBDTimer.Interval + " ms", DateTime.Now);
                        EOBDTimer.Enabled = true;
                    }
                    else
                    {
                        // Failed config read: the default delay from the constructor keeps the
                        // loop retrying.
                        EOBDTimer.Interval = Global.getInstance("true").defaultEOBDTimerDelay;
                        Global.getInstance("true").Log("EOBDPROCESS", "ERROR", "Couldnt get so configuration-Didnt Run The Service  NEXT TICK = " + (EOBDTimerTick + 1) + " IN " + EOBDTimer.Interval + " ms", DateTime.Now);
                        EOBDTimer.Enabled = true;
                    }

                }
                else
                { // today is a business day
                    // Same role as in the EOW handler. A true flag after the hour block logs
                    // errorMessage and switches to the default delay.
                    bool errorOccured = false;
                    string errorMessage = "";
                    EOBDTimer.Enabled = false;
                    EOBDTimerTick++;
                    Global.getInstance("true").Log("EOBDPROCESS", "IN", "CURRENT EOBD TICK = " + EOBDTimerTick, DateTime.Now);
                    Model.SOExec_Config config = Global.getInstance("true").getSOConfig();
                    // Without a usable config and a non-zero EOBD delay, none of the checks below
                    // run.
                    if (config != null && config.srv_EOBDMsTimeDelay != 0)
                    {
                        Dictionary<string, object> dicConfig = new Dictionary<string, object>();
                        dicConfig.Add("srv_RTMsTimeDelay", config.srv_RTMsTimeDelay);
                        dicConfig.Add("srv_EOWMsTimeDelay", config.srv_EOWMsTimeDelay);
                        dicConfig.Add("srv_EOBDMsTimeDelay", config.srv_EOBDMsTimeDelay);
                        dicConfig.Add("srv_RecMsTimeDelay", config.srv_RecMsTimeDelay);
                        dicConfig.Add("srv_autoSwitch", config.srv_autoSwitch);
                        dicConfig.Add("EOWTime", config.EOWTime);
                        dicConfig.Add("EOBDTime", config.EOBDTime);
                        dicConfig.Add("EOWDay", config.EOWDay);
                        dicConfig.Add("ExtTrsfTime", config.ExtTrsfTime);
                        dicConfig.Add("srv_minutesToNotifyMaintenance", config.srv_minutesToNotifyMaintenance);
                        dicConfig.Add("ContactPhoneNumber", config.ContactPhoneNumber);

                        // Has to come before EOBDTime and ExtTrsfTime are read from the instance
                        // below.
                        Global.getInstance("true").setSOConfigUtilities(dicConfig);
                        // Baseline interval. Unlike EOW there is no one-hour wait, so while
                        // waiting for EOBDTime the handler checks again after the configured EOBD
                        // delay.
                        EOBDTimer.Interval = Global.getInstance("true").srv_EOBDMsTimeDelay;
                        // A false result skips the hour check and all payments, and the configured
                        // delay stays.
                        bool isProcessON = Global.getInstance("true").checkSrvMaintenanceAndProcess();
                        if (isProcessON)
                        {
                            // EOBDTime is parsed as an integer hour and compared with the local
                            // hour. Every tick inside that hour runs the batch, so the configured
                            // EOBD delay decides how many runs fall within it. For example,
                            // EOBDTime 18 with a 20-minute delay allows up to three runs between
                            // 18:00 and 18:59. Non-numeric text throws and ends the run.
                            if (DateTime.Now.Hour == int.Parse(Global.getInstance("true").EOBDTime))
                            {
                                // Settings load in the same fixed order as in the EOW handler, and
                                // a failure at one level skips all later ones.
                                Model.SysConfig sysConfig = Global.getInstance("true").getSysConfig();
                                if (sysConfig != null && !string.IsNullOrEmpty(sysConfig.mobileNbrsToAlert))
                                {
                                    Dictionary<string, object> utilitySysConfig = new Dictionary<string, object>();
                                    utilitySysConfig.Add("mobileNbrsToAlert", sysConfig.mobileNbrsToAlert);
                                    Global.getInstance("true").setSysConfigUtilities(utilitySysConfig);

                                    // Only SMSSender is required to be non-empty. The SMS settings
                                    // matter here for the limit and max-balance alerts as well as
                                    // the final message.
                                    Model.SMSConfig sMSConfig = Global.getInstance("true").getSMSConfig();
                                    if (sMSConfig != null && !string.IsNullOrEmpty(sMSConfig.SMSSender))
                                    {
                                        Dictionary<string, string> utilitySMSConfig = new Dictionary<string, string>();
                                        utilitySMSConfig.Add("SMSSender", sMSConfig.SMSSender);
                                        utilitySMSConfig.Add("SMSSenderID", sMSConfig.SMSSenderID);
                                        utilitySMSConfig.Add("SMSUsername", sMSConfig.SMSUsername);
                                        utilitySMSConfig.Add("SMSPassword", sMSConfig.SMSPassword);
                                        Global.getInstance("true").setSMSConfigUtilities(utilitySMSConfig);


                                        // Must contain an IXRIRIO account, because non-wallet
                                        // records are compared against it later.
                                        List<Model.SysAccount> sysAccounts = Global.getInstance("true").getSysAccounts();
                                        if (sysAccounts != null && sysAccounts.Count != 0)
                                        {
                                            Dictionary<string, string> utilityAccounts = new Dictionary<string, string>();
                                            // The first IXRIRIO account supplies the number. If
                                            // there is none, the outer catch aborts the run.
                                            utilityAccounts.Add("IXRIRIOAccountNo", sysAccounts.Find(s => s.Description.ToUpper().Contains("IXRIRIO")).AccountNo);
                                            // Same first match as the line above; a null
                                            // Description throws inside the predicate.
                                            utilityAccounts.Add("IXRIRIODescription", sysAccounts.Find(s => s.Description.ToUpper().Contains("IXRIRIO")).Description);
                                            Global.getInstance("true").setAccounts(utilityAccounts);
                                            // Null, empty or error stops the run; other text goes
                                            // through bool.Parse, which throws on anything but
                                            // True or False.
                                            string isOnProduction = Global.getInstance("true").isServiceOnProduction();
                                            if (!string.IsNullOrEmpty(isOnProduction) && !isOnProduction.Equals("error"))
                                            {
                                                Dictionary<string, object> utilityService = new Dictionary<string, object>();
                                                utilityService.Add("isProduction", bool.Parse(isOnProduction));
                                                Global.getInstance("true").setServiceUtilities(utilityService);
                                                // Same twenty-two lookups as in the EOW handler
                                                // follow. Every non-production and production row
                                                // must exist, or the run ends in the catch.
                                                List<Model.Utility> utilities = Global.getInstance("true").getAppUtilities();
                                                if (utilities != null && utilities.Count != 0)
                                                {
                                                    Dictionary<string, string> utilityApp = new Dictionary<string, string>();
                                                    utilityApp.Add("astroBankApiURI", utilities.Find(u => u.utilityKey.Equals("astroBankApiURL") && u.isProduction == false).utilityValue);
                                                    utilityApp.Add("PRODUCTION_astroBankApiURI", utilities.Find(u => u.utilityKey.Equals("astroBankApiURL") && u.isProduction == true).utilityValue);
                                                    utilityApp.Add("client_id", utilities.Find(u => u.utilityKey.Equals("client_id") && u.isProduction == false).utilityValue);
                                                    utilityApp.Add("PRODUCTION_client_id", utilities.Find(u => u.utilityKey.Equals("client_id") && u.isProduction == true).utilityValue);
                                                    utilityApp.Add("client_secret", utilities.Find(u => u.utilityKey.Equals("client_secret") && u.isProduction == false).utilityValue);
                                                    utilityApp.Add("PRODUCTION_client_secret", utilities.Find(u => u.utilityKey.Equals("client_secret") && u.isProduction == true).utilityValue);
                                                    utilityApp.Add("grant_type", utilities.Find(u => u.utilityKey.Equals("grant_type") && u.isProduction == false).utilityValue);
                                                    utilityApp.Add("PRODUCTION_grant_type", utilities.Find(u => u.utilityKey.Equals("grant_type") && u.isProduction == true).utilityValue);
                                                    utilityApp.Add("scope", utilities.Find(u => u.utilityKey.Equals("scope") && u.isProduction == false).utilityValue);
                                                    utilityApp.Add("PRODUCTION_scope", utilities.Find(u => u.utilityKey.Equals("scope") && u.isProduction == true).utilityValue);
                                                    utilityApp.Add("username", utilities.Find(u => u.utilityKey.Equals("username") && u.isProduction == false).utilityValue);
                                                    utilityApp.Add("PRODUCTION_username", utilities.Find(u => u.utilityKey.Equals("username") && u.isProduction == true).utilityValue);
                                                    utilityApp.Add("password", utilities.Find(u => u.utilityKey.Equals("password") && u.isProduction == false).utilityValue);
                                                    utilityApp.Add("PRODUCTION_password", utilities.Find(u => u.utilityKey.Equals("password") && u.isProduction == true).utilityValue);
                                                    utilityApp.Add("POSTToken", utilities.Find(u => u.utilityKey.Equals("POSTToken") && u.isProduction == false).utilityValue);
                                                    utilityApp.Add("PRODUCTION_POSTToken", utilities.Find(u => u.utilityKey.Equals("POSTToken") && u.isProduction == true).utilityValue);
                                                    utilityApp.Add("POSTInitiatePayment", utilities.Find(u => u.utilityKey.Equals("POSTInitiatePayment") && u.isProduction == false).utilityValue);
                                                    utilityApp.Add("PRODUCTION_POSTInitiatePayment", utilities.Find(u => u.utilityKey.Equals("POSTInitiatePayment") && u.isProduction == true).utilityValue);
                                                    utilityApp.Add("POSTSubmitPayment", utilities.Find(u => u.utilityKey.Equals("POSTSubmitPayment") && u.isProduction == false).utilityValue);
                                                    utilityApp.Add("PRODUCTION_POSTSubmitPayment", utilities.Find(u => u.utilityKey.Equals("POSTSubmitPayment") && u.isProduction == true).utilityValue);
                                                    utilityApp.Add("GETPayment", utilities.Find(u => u.utilityKey.Equals("GETPayment") && u.isProduction == false).utilityValue);
                                                    utilityApp.Add("PRODUCTION_GETPayment", utilities.Find(u => u.utilityKey.Equals("GETPayment") && u.isProduction == true).utilityValue);

                                                    // Loads the API settings that initiatePayment and
                                                    // the wallet calls below rely on.
                                                    Global.getInstance("true").setUtilities(utilityApp);
                                                    if (Global.getInstance("true").isTrace)
                                                    {
                                                        Global.getInstance("true").Log("EOBDPROCESS", "Class member variables", Global.getInstance("true").getMemberVariables(), DateTime.Now);
                                                    }
                                                    // EOBD passes true, false to
                                                    // getMerchantPaymentsHistory; the other handlers
                                                    // pass different flags.
                                                    List<Model.SOPaymentRecord> merchantPayments = Global.getInstance("true").getMerchantPaymentsHistory(true, false);
                                                    if (merchantPayments != null && merchantPayments.Count != 0)
                                                    { //this list may have redundant records for the case when the merchant has more than one SO we need to sum per [Benef account, merchantid,relationaccount, purpose of payment]
                                                        // Same commission-limit rule as EOW: any merchant in
                                                        // the list without an entry here makes the grouping
                                                        // throw.
                                                        Dictionary<string, decimal> commissionCumulations = Global.getInstance("true").getMerchantCommissionCumulation();
                                                        if (commissionCumulations != null && commissionCumulations.Count != 0)
                                                        {
                                                            // Fifteen-digit yyMMddHHmmssfff stamp, so EOBD
                                                            // unique numbers carry both the TranDate and the run
                                                            // date and time. Otherwise they follow the EOW
                                                            // pattern, for example ending in 7427 for SOID 7 and
                                                            // MerchantID 42.
                                                            string uniqueNumber = DateTime.Now.ToString("yyMMddHHmmssfff");
                                                            // Same twelve-field grouping and rounded-up
                                                            // commission as EOW. For example, 50 with 5 tips at
                                                            // 2.5% gives Amount 45, Tips 5 and Commission 1.13.
                                                            // isWalletSO is taken from the first record of each
                                                            // group.
                                                            var groupedRecords = merchantPayments.GroupBy(pr => new { pr.BeneficiaryAccount, pr.BeneficiaryBank, pr.BeneficiaryName, pr.ChargingOption, pr.Currency, pr.Country, pr.DebitAccountNumber, pr.PurposeOfPaymentCode, pr.ExecutionDateOfPayment, pr.MerchantID, pr.SOID, pr.TranDate}).
                                                                                              Select(pr => new Model.SOPaymentRecord()
                                                                                              {
                                                                                                  SOID = pr.First().SOID,
                                                                                                  MerchantID = pr.First().MerchantID,
                                                                                                  DebitAccountNumber = pr.First().DebitAccountNumber,
                                                                                                  BeneficiaryAccount = pr.First().BeneficiaryAccount,
                                                                                                  BeneficiaryName = pr.First().BeneficiaryName,
                                                                                                  BeneficiaryBank = pr.First().BeneficiaryBank,
                                                                                                  Country = pr.First().Country,
                                                                                                  Currency = pr.First().Currency,
                                                                                                  ChargingOption = pr.First().ChargingOption,
                                                                                                  PurposeOfPaymentCode = pr.First().PurposeOfPaymentCode,
                                                                                                  ExecutionDateOfPayment = pr.First().ExecutionDateOfPayment,
                                                                                                  TranDate= pr.First().TranDate,                    
                                                                                                  Amount = pr.Sum(p => decimal.Parse(p.Amount) - p.Tips).ToString(), //-commission
                                                                                                  Tips = pr.Sum(p => p.Tips)
                                                                                                  ,
                                                                                                  TransactionUniqueNumber = DateTime.ParseExact(pr.First().TranDate, "yyyy/MM/dd", null).ToString("yyMMdd") + uniqueNumber + pr.First().SOID + pr.First().MerchantID + pr.First().SOID,
                                                                                                  PaymentDetails = "SO - " + DateTime.ParseExact(pr.First().TranDate, "yyyy/MM/dd", null).ToString("yyMMdd") + uniqueNumber + pr.First().SOID + pr.First().MerchantID + pr.First().SOID,
                                                                                                  BankBIC = pr.First().BankBIC,
                                                                                                  BankName = pr.First().BankName,
                                                                                                  ReceiverPhone = pr.First().ReceiverPhone,
                                                                                                  Commission = pr.Sum(p => Math.Ceiling((p.CommissionLimit == 0 ? p.Commission : (commissionCumulations[p.MerchantID.ToString()] > p.CommissionLimit ? 0 : p.Commission)) / 100 * (decimal.Parse(p.Amount) - p.Tips) * 100) / 100),
                                                                                                  isWalletSO = pr.First().isWalletSO // do not sum tips here, tips do not have commission'

                                                                                              }).ToList();
                                                            //after group the records to sum up record payments per merchant, decide if this SO file can be executed on EOB,EOW,RT by comparing the TotalAmount(-commission+tips) of SO file with the minimum SO amount set for that merchant
                                                            //Commission is set a ceiling on 2dp
                                                            Dictionary<string, decimal> SOMinAmounts = Global.getInstance("true").getSOMinAmounts();
                                                            // The minimum-amount check follows the EOW rules:
                                                            // each standing order's total across days is
                                                            // compared with the merchant's minimum, and a
                                                            // missing merchant key throws.
                                                            if (SOMinAmounts != null && SOMinAmounts.Count != 0)
                                                            {
                                                                // for each Merchant get the SO minimum amount -Commission + Tip>= SOMinAmount then this merchant keeps the SO 
                                                                List<Model.SOPaymentRecord> soTotals = groupedRecords.GroupBy(pr => new { pr.BeneficiaryAccount, pr.BeneficiaryBank, pr.BeneficiaryName, pr.ChargingOption, pr.Currency, pr.Country, pr.DebitAccountNumber, pr.PurposeOfPaymentCode, pr.ExecutionDateOfPayment, pr.MerchantID, pr.SOID }).
                                                                                              Select(pr => new Model.SOPaymentRecord()
                                                                                              {
                                                                                                  SOID = pr.First().SOID,
                                                                                                  MerchantID = pr.First().MerchantID,
                                                                                                  Amount = pr.Sum(p => decimal.Parse(p.Amount)).ToString(),
                                                                                                  Tips = pr.Sum(p => p.Tips),
                                                                                                  Commission = pr.Sum(p => p.Commission)
                                                                                              }).ToList();
                                                                // Accepts by merchant id, so one qualifying standing
                                                                // order keeps all of that merchant's grouped
                                                                // records. For example, net 48.87 passes a minimum
                                                                // of 40.
                                                                List<int> acceptedMerchantIDs = soTotals.Where(r => ((decimal.Parse(r.Amount) - r.Commission + r.Tips) >= SOMinAmounts[r.MerchantID.ToString()])).Select(m => m.MerchantID).ToList();
                                                                //Remove from the SO file anyone of these records that the merchant is registered to more than one SO
                                                                groupedRecords = groupedRecords.Where(r => acceptedMerchantIDs.Contains(r.MerchantID)).ToList();

                                                                if (!errorOccured)
                                                                {
                                                                    // Used only in the file name; it is 0 when no record
                                                                    // is kept.
                                                                    decimal totalSO = groupedRecords.Select(r => (decimal.Parse(r.Amount) - r.Commission + r.Tips)).Sum();    // no need to round here since every member is already rounded on two decimals
                                                                    int nbrOfRecords = groupedRecords.Count;
                                                                    string assemblyPath = Path.GetDirectoryName(Application.ExecutablePath);
                                                                    // Daily folder under the EOBD transfers folder next
                                                                    // to the executable, nested as year, month and day.
                                                                    string EOBDPath = assemblyPath + @"\SOExec_EOBDTransfers\" + DateTime.Now.ToString("yyyy") + @"\" + DateTime.Now.ToString("MM") + @"\" + DateTime.Now.ToString("dd");
                                                                    Directory.CreateDirectory(EOBDPath);
                                                                    // Same naming scheme as EOW: run minute, record
                                                                    // count and net total.
                                                                    string fileName = @"\SOExec_" + DateTime.Now.ToString("yyyyMMddHHmm") + "_" + nbrOfRecords + "_" + totalSO + ".csv";
                                                                    string filePath = EOBDPath + fileName;
                                                                    // Written with the EOBD tag. A false return stops
                                                                    // the run with File Not Written.
                                                                    bool isCreated = Global.getInstance("true").writeFile(groupedRecords, filePath, "EOBD");
                                                                    if (isCreated)
                                                                    {
                                                                        // No record is paid or credited unless the file was
                                                                        // also encrypted.
                                                                        bool isEncrypted = Global.getInstance("true").encryptFile(filePath);
                                                                        if (isEncrypted)
                                                                        {//proceed with the payments
                                                                            Model.StandingOrder so = null;
                                                                            bool isError = false;
                                                                            string error = "";
                                                                            string SOReport = "";

                                                                            int i = 0;
                                                                            // Starts true; any record that is not completed
                                                                            // clears it, and with zero records the SMS is still
                                                                            // sent.
                                                                            bool isAllStandingOrdersCompleted = true;
                                                                            // A wallet credit that returns SUCCESS counts as
                                                                            // completed. A wallet rejected for balance or limits
                                                                            // counts toward sOFailedCounter, shown as
                                                                            // APIFailure.
                                                                            int sOCompletedCounter = 0;
                                                                            int sOErrorsCounter = 0;
                                                                            int sOFailedCounter = 0;
                                                                            int sOFailedByTransferring = 0;
                                                                            // One record per pass, in list order; an exception
                                                                            // stops the loop and leaves the later records
                                                                            // unprocessed.
                                                                            for (i = 0; i < groupedRecords.Count; i++)
                                                                            {
                                                                                so = null;
                                                                                isError = false;
                                                                                error = "";
                                                                                SOReport = "";
                                                                                // Here the bank and hour test comes before the
                                                                                // wallet split. So a wallet record whose BankName
                                                                                // fails the test is also deferred after ExtTrsfTime
                                                                                // or on a non-business day.
                                                                                if ((groupedRecords[i].BankName.ToUpper().Contains("ASTRO") || (!groupedRecords[i].BankName.ToUpper().Contains("ASTRO") && DateTime.Now.Hour <= int.Parse(Global.getInstance("true").ExtTrsfTime) && Global.getInstance("true").IsBusinessDay(DateTime.Now))))
                                                                                { // if the bank is ASTRO or the Hour is into working Hour
                                                                                    // Finds the original payments of this grouped record
                                                                                    // by merchant, SOID, TranDate and a trimmed,
                                                                                    // lower-cased beneficiary account.
                                                                                    Predicate<Model.SOPaymentRecord> predicateFilterByMerchantSOIDbnDate = p => p.MerchantID == groupedRecords[i].MerchantID && p.SOID == groupedRecords[i].SOID  && p.BeneficiaryAccount.ToLower().Trim().Equals(groupedRecords[i].BeneficiaryAccount.ToLower().Trim()) && p.TranDate.Equals(groupedRecords[i].TranDate);
                                                                                    List<Model.SOPaymentRecord> paymentsMerchantSOID = merchantPayments.FindAll(predicateFilterByMerchantSOIDbnDate);
                                                                                    string MapToTrans = "";
                                                                                    // Joins their unique numbers, for example A,B,C.
                                                                                    // Both wallet credits and API payments receive this
                                                                                    // list.
                                                                                    foreach (Model.SOPaymentRecord r in paymentsMerchantSOID)
                                                                                    {
                                                                                        MapToTrans += r.TransactionUniqueNumber + ",";// this will include wallet payments  - wallet payments should be included in the original
                                                                                    }
                                                                                    // Set before the wallet or API call, so both receive
                                                                                    // the original transaction list.
                                                                                    groupedRecords[i].MapToTrans = MapToTrans.TrimEnd(',');

                                                                                    // Starts empty. If no branch below assigns it, the
                                                                                    // record is treated as failed with an empty error
                                                                                    // text.
                                                                                    string paymentStatus = "";
                                                                                    // Wallet records skip the IXRIRIO account test and
                                                                                    // the bank API, and are credited directly once the
                                                                                    // checks below pass.
                                                                                    if (groupedRecords[i].isWalletSO == true)
                                                                                    {
                                                                                        // Looks the wallet up with user id 0 and the
                                                                                        // beneficiary account encrypted with the fixed key
                                                                                        // literal, not in clear.
                                                                                        Model.Wallet walletDetails = Global.getInstance("true").getUserWalletByUserIDOrIBAN(0, encDec.AesEncryptString(groupedRecords[i].BeneficiaryAccount, "YOUR_16_CHAR_KEY"));
                                                                                        // A missing wallet or a MaxBalanceAmount of 0 is
                                                                                        // reported as failing to get wallet details.
                                                                                        if (walletDetails != null && walletDetails.MaxBalanceAmount != 0)
                                                                                        {
                                                                                            // The balance comes back as text; null, empty and
                                                                                            // error are rejected.
                                                                                            string balance = Global.getInstance("true").getUserBalance(walletDetails.UserID, true);
                                                                                            if (!string.IsNullOrEmpty(balance) && !balance.ToLower().Trim().Equals("error"))
                                                                                            {
                                                                                                // decimal.Parse uses the current culture, so the
                                                                                                // balance text must use its decimal separator. Other
                                                                                                // text throws and ends the run.
                                                                                                decimal currentBalance = decimal.Parse(balance);

                                                                                                // The credit must not push the balance above the
                                                                                                // wallet maximum. For example, balance 950 plus net
                                                                                                // 48.87 is 998.87, within a maximum of 1000. A net
                                                                                                // of 60 would reach 1010, which is rejected, and an
                                                                                                // alert SMS is sent.
                                                                                                if (currentBalance + (decimal.Parse(groupedRecords[i].Amount) - groupedRecords[i].Commission + groupedRecords[i].Tips) <= walletDetails.MaxBalanceAmount)
                                                                                                {
                                                                                                    // A null list is a failure; an empty list is passed
                                                                                                    // on to the limit check.
                                                                                                    List<Model.Transaction> credits = Global.getInstance("true").getCreditTransactionsByUserID(walletDetails.UserID);
                                                                                                    if (credits != null)
                                                                                                    {
                                                                                                        // Checks the net amount, Amount - Commission + Tips,
                                                                                                        // against the wallet's credit limits using this
                                                                                                        // user's past credits.
                                                                                                        string limitsReached = Global.getInstance("true").CheckCreditLimits(credits, decimal.Parse(groupedRecords[i].Amount) - groupedRecords[i].Commission + groupedRecords[i].Tips, walletDetails);
                                                                                                        if (!limitsReached.Equals("error"))
                                                                                                        {
                                                                                                            // Only four replies are handled: the three limit
                                                                                                            // texts, and the empty string meaning no limit was
                                                                                                            // hit. Any other text leaves paymentStatus empty, so
                                                                                                            // the record takes the failure branch.
                                                                                                            switch (limitsReached)
                                                                                                            {
                                                                                                                case "monthly limit exceeded":
                                                                                                                case "weekly limit exceeded":
                                                                                                                case "daily limit exceeded":
                                                                                                                    // Dropping the word exceeded turns, for example,
                                                                                                                    // daily limit exceeded into reached daily limit.
                                                                                                                    paymentStatus = "UserID " + groupedRecords[i].MerchantID + " reached " + limitsReached.Replace(" exceeded", "");
                                                                                                                    // The alert quotes the grouped Amount, which is
                                                                                                                    // before commission and without tips, not the net
                                                                                                                    // that was checked.
                                                                                                                    Global.getInstance("true").SendDirectSMS(Global.getInstance("true").mobileNbrsToAlert, "Merchant ID " + groupedRecords[i].MerchantID + " reached his allowed " + limitsReached.Replace(" exceeded", "") + ". SO Wallet of EUR " + groupedRecords[i].Amount + " will not be executed");
                                                                                                                    break;
                                                                                                                case "":
                                                                                                                    // Credits the wallet directly, passing the number of
                                                                                                                    // original payments and the file path. A SUCCESS
                                                                                                                    // reply, in any case, counts as completed without
                                                                                                                    // pushStandingOrder being called here.
                                                                                                                    paymentStatus = Global.getInstance("true").reconcileWalletSO(groupedRecords[i], walletDetails.UserID, "EOBD", walletDetails.FullName, walletDetails.MobileNo, paymentsMerchantSOID != null ? paymentsMerchantSOID.Count : 0, filePath);
                                                                                                                    break;

                                                                                                            }
                                                                                                        }
                                                                                                        else
                                                                                                        {
                                                                                                            // CheckCreditLimits returned error, so the record
                                                                                                            // fails with this text and is notified.
                                                                                                            paymentStatus = "MerchantID  " + groupedRecords[i].MerchantID + ", Couldnt check limits";
                                                                                                        }
                                                                                                    }
                                                                                                    else
                                                                                                    {
                                                                                                        // Without the credit history no limit check is
                                                                                                        // possible, so the record fails.
                                                                                                        paymentStatus = "MerchantID " + groupedRecords[i].MerchantID + ", Couldnt get user credits";
                                                                                                    }


                                                                                                }
                                                                                                else { paymentStatus = "MerchantID " + groupedRecords[i].MerchantID + " reached max balance"; Global.getInstance("true").SendDirectSMS(Global.getInstance("true").mobileNbrsToAlert, "Merchant ID " + groupedRecords[i].MerchantID + " reached his maximum allowed balance. SO Wallet of EUR " + groupedRecords[i].Amount + " will not be executed"); }
                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                // A balance that could not be read fails the record.
                                                                                                paymentStatus = "MerchantID " + groupedRecords[i].MerchantID + ", Couldnt get user balance";
                                                                                            }
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            // Covers both a missing wallet and a zero maximum
                                                                                            // balance.
                                                                                            paymentStatus = "MerchantID " + groupedRecords[i].MerchantID + ", Couldnt get user wallet details";
                                                                                        }

                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        //Check if the wallet is the beneficiary of the transfer
                                                                                        string accNo = encDec.AesDecryptString(Global.getInstance("true").IXRIRIOAccountNo, "YOUR_16_CHAR_KEY");
                                                                                        // Same last-ten-character comparison as EOW.
                                                                                        // Substring throws if either value is shorter than
                                                                                        // ten characters.
                                                                                        if (!accNo.Substring(accNo.Length - 10).Equals(groupedRecords[i].BeneficiaryAccount.Substring(groupedRecords[i].BeneficiaryAccount.Length - 10)))
                                                                                        {
                                                                                            // Non-wallet, non-IXRIRIO records are paid through
                                                                                            // the API with the EOBD tag.
                                                                                            paymentStatus = Global.getInstance("true").initiatePayment(groupedRecords[i],"EOBD");                                                                                           
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            // Unlike EOW, this case goes through the failure
                                                                                            // path: ERROR becomes the error text, is counted as
                                                                                            // an API failure and is notified.
                                                                                            Global.getInstance("true").Log("EOBDPROCESS", "ERROR", "WALLET IBAN AND NOT CHECKED AS WALLET SO", DateTime.Now);
                                                                                            paymentStatus = "ERROR";
                                                                                        }
                                                                                    }
                                                                                    // Two success forms: the API completion phrase for
                                                                                    // bank payments, and SUCCESS (compared upper-cased)
                                                                                    // for wallet credits.
                                                                                    if (paymentStatus.Contains("Payment Initiation And Submission Completed") || paymentStatus.ToUpper().Equals("SUCCESS"))
                                                                                    {
                                                                                        // For wallet credits no standing order is pushed
                                                                                        // here, so these defaults make the success line read
                                                                                        // true for both follow-up updates.
                                                                                        string newSO = "";
                                                                                        string lastSOUpdate = "true";
                                                                                        string isReconciled = "true";
                                                                                        // Only API payments store a standing order and run
                                                                                        // the two follow-up updates.
                                                                                        if (paymentStatus.Contains("Payment Initiation And Submission Completed"))
                                                                                        {
                                                                                            so = new Model.StandingOrder();
                                                                                            so.IBAN = groupedRecords[i].BeneficiaryAccount;
                                                                                            so.MerchantID = groupedRecords[i].MerchantID;
                                                                                            so.MerchantSOID = groupedRecords[i].SOID;
                                                                                            so.SOType = "EOBD";
                                                                                            so.XLSFilePath = filePath;
                                                                                            // Net amount, for example 45 - 1.13 + 5 = 48.87.
                                                                                            so.TotalAmount = decimal.Parse(groupedRecords[i].Amount) - groupedRecords[i].Commission + groupedRecords[i].Tips;

                                                                                            so.MapToTrans = MapToTrans.TrimEnd(',');
                                                                                            so.TotalCommission = groupedRecords[i].Commission;
                                                                                            // Number of original payments in MapToTrans.
                                                                                            so.TotalNbrOfRecords = paymentsMerchantSOID == null ? 0 : paymentsMerchantSOID.Count;
                                                                                            so.SOUniqueNumber = groupedRecords[i].TransactionUniqueNumber;
                                                                                            // Its reply decides completion on the check below.
                                                                                            newSO = Global.getInstance("true").pushStandingOrder(so);
                                                                                            if (newSO.Trim().ToLower().Equals("true"))
                                                                                            {
                                                                                                // A failed date update only logs a warning.
                                                                                                lastSOUpdate = Global.getInstance("true").updateMerchantLastSODate(so.MerchantID);
                                                                                                if (string.IsNullOrEmpty(lastSOUpdate) || lastSOUpdate.Trim().ToLower().Equals("false") || lastSOUpdate.Trim().ToLower().Equals("error"))
                                                                                                {
                                                                                                    Global.getInstance("true").Log("EOBDPROCESS", "WARNING", "Failed to update lastSODate  for merchant id : " + so.MerchantID + ". Check Why Could not update", DateTime.Now);
                                                                                                }
                                                                                                // Marks the joined transactions with status 1.
                                                                                                // Failure only logs a warning.
                                                                                                isReconciled = Global.getInstance("true").updateTransactionReconciliationStatus(MapToTrans.TrimEnd(','), 1);
                                                                                                if (string.IsNullOrEmpty(isReconciled) || isReconciled.Trim().ToLower().Equals("false") || isReconciled.Trim().ToLower().Equals("error"))
                                                                                                {
                                                                                                    Global.getInstance("true").Log("EOBDPROCESS", "WARNING", "Failed to update isReconciled  for transaction transimids : " + MapToTrans.TrimEnd(',') + ". Check Why Could not update", DateTime.Now);
                                                                                                }

                                                                                            }

                                                                                        }
                                                                                        // An API payment completes only if its standing
                                                                                        // order was stored; a wallet SUCCESS completes on
                                                                                        // its own.
                                                                                        if ((newSO.Trim().ToLower().Equals("true") && paymentStatus.Contains("Payment Initiation And Submission Completed")) || paymentStatus.ToUpper().Equals("SUCCESS"))
                                                                                        {
                                                                                            sOCompletedCounter++;
                                                                                            // Quotes the raw follow-up replies, or the default
                                                                                            // true values for wallet credits.
                                                                                            SOReport = "SO File " + fileName.TrimStart('\\') + " generated and pushed to SO History. isReconciled :  " + isReconciled + " , lastSOUpdated : " + lastSOUpdate;
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            // Reached only for an API payment whose standing
                                                                                            // order was not stored; counted toward DBFailure.
                                                                                            isAllStandingOrdersCompleted = false;
                                                                                            isError = true;
                                                                                            // The error text joins the prefix and the payment
                                                                                            // reply, for example SO Not Added but followed by
                                                                                            // the completion phrase.
                                                                                            error = "SO Not Added but " + paymentStatus;
                                                                                            sOErrorsCounter++;
                                                                                        }


                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        // Covers API failures, wallet rejections and the
                                                                                        // IXRIRIO account case; the reply text becomes the
                                                                                        // error.
                                                                                        isAllStandingOrdersCompleted = false;
                                                                                        isError = true;
                                                                                        error = paymentStatus;
                                                                                        sOFailedCounter++;
                                                                                    }
                                                                                }
                                                                                else
                                                                                {
                                                                                    // Deferred until the transfer hour on a business
                                                                                    // day; not notified.
                                                                                    isAllStandingOrdersCompleted = false;
                                                                                    errorOccured = false;
                                                                                    Global.getInstance("true").Log("EOBDPROCESS", "WARNING", "Inter Bank Transfer - Waiting for hour  : " + Global.getInstance("true").ExtTrsfTime + " and/or weekdays", DateTime.Now);
                                                                                    sOFailedByTransferring++;
                                                                                }
                                                                                // Failed records send their own notification; all
                                                                                // others log their success line.
                                                                                if (isError)
                                                                                {
                                                                                    Global.getInstance("true").Log("EOBDPROCESS", "ERROR", error, DateTime.Now);
                                                                                    // Same notification shape as EOW, with subject EOBD
                                                                                    // SO and priority 1.
                                                                                    Model.ModuleNotification n = new Model.ModuleNotification();
                                                                                    n.subject = "EOBD SO";
                                                                                    n.body = error;
                                                                                    n.date = DateTime.Now;
                                                                                    n.module_name = "Standing Order";
                                                                                    n.priority = 1;
                                                                                    // A false or error reply is only logged; the loop
                                                                                    // continues.
                                                                                    string isNotified = Global.getInstance("true").pushBOModuleNotification(n);
                                                                                    if (isNotified.ToLower().Trim().Equals("false") || isNotified.ToLower().Equals("error"))
                                                                                    {
                                                                                        Global.getInstance("true").Log("EOBDPROCESS", "ERROR", "For Loop -NOT NOTIFIED => " + error, DateTime.Now);
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        Global.getInstance("true").Log("EOBDPROCESS", "ERROR", "For Loop -NOTIFIED => " + error, DateTime.Now);
                                                                                    }
                                                                                }
                                                                                else
                                                                                {
                                                                                    // Logs the success line of a completed record.
                                                                                    Global.getInstance("true").Log("EOBDPROCESS", "SUCCESS", SOReport, DateTime.Now);

                                                                                }
                                                                            }
                                                                            // The SMS goes out only when every record completed,
                                                                            // or when there were no records.
                                                                            if (isAllStandingOrdersCompleted)
                                                                            {

                                                                                // Sent to the alert numbers loaded in this run.
                                                                                Global.getInstance("true").SendDirectSMS(Global.getInstance("true").mobileNbrsToAlert, "EOBD SO file : " + fileName.TrimStart('\\') + " was generated and executed");
                                                                            }
                                                                            else
                                                                            {
                                                                                // Counts completed, DB failure, API failure and
                                                                                // deferred records.
                                                                                Global.getInstance("true").Log("EOBDProcess", "LOG ERRORS", "EOBD SO file : " + fileName.TrimStart('\\') + " report : " + sOCompletedCounter + " executed, " + sOErrorsCounter + " DBFailure, " + sOFailedCounter + " APIFailure, " + sOFailedByTransferring + " PendingTrsf", DateTime.Now);
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            // Encryption failed, so no record was paid or
                                                                            // credited.
                                                                            errorOccured = true;
                                                                            errorMessage = "File Not Encrypted";
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        // writeFile returned false, so nothing was encrypted
                                                                        // or paid.
                                                                        errorOccured = true;
                                                                        errorMessage = "File Not Written";
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // Minimum amounts were missing, so no file was
                                                                // written.
                                                                errorOccured = true;
                                                                errorMessage = "Couldn't get SOMinAMounts";
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // The cumulation map was missing, so commissions
                                                            // could not be worked out.
                                                            errorOccured = true;
                                                            errorMessage = "Couldn't get CommissionCumulation";
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // An empty payment list is only a warning; the
                                                        // interval stays at the configured delay.
                                                        errorOccured = false;
                                                        Global.getInstance("true").Log("EOBDPROCESS", "WARNING", "Merchant Transactions list empty or null", DateTime.Now);
                                                    }
                                                }
                                                else
                                                {
                                                    // Missing utilities stop the run before payments are
                                                    // read.
                                                    errorOccured = true;
                                                    errorMessage = "Couldn't get utilities from DB";
                                                }
                                            }
                                            else
                                            {
                                                // A missing production flag stops the run before the
                                                // utilities are read.
                                                errorOccured = true;
                                                errorMessage = "Couldn't check if service is on production from DB";
                                            }

                                        }
                                        else
                                        {
                                            // A missing account list stops the run before the
                                            // production flag is read.
                                            errorOccured = true;
                                            errorMessage = "Couldn't get sys accounts from DB";
                                        }
                                    }
                                    else
                                    {
                                        // A missing SMS config stops the run.
                                        errorOccured = true;
                                        errorMessage = "Couldn't get sms config from DB";
                                    }
                                }
                                else
                                {
                                    // A missing sys config stops the run at the first step.
                                    errorOccured = true;
                                    errorMessage = "Couldn't get sys config from DB";
                                }

                            }
                            else
                            {
                                // Outside the EOBD hour nothing is paid, and the configured delay
                                // stays.
                                errorOccured = false;
                                Global.getInstance("true").Log("EOBDPROCESS", "WARNING", "Waiting for hour  : " + Global.getInstance("true").EOBDTime, DateTime.Now);

                            }
                            // Any failed step switches the next wait to the default delay.
                            if (errorOccured)
                            {
                                Global.getInstance("true").Log("EOBDPROCESS", "ERROR", errorMessage, DateTime.Now);
                                // Overrides the configured EOBD delay set earlier in the run.
                                EOBDTimer.Interval = Global.getInstance("true").defaultEOBDTimerDelay;
                            }
                            else
                            {
                                errorOccured = false;
                            }

                        }
                        // Logged on every path past the config gate, with the interval the next
                        // run will use.
                        Global.getInstance("true").Log("EOBDPROCESS", "OUT", "isProcessON = " + isProcessON + " NEXT TICK = " + (EOBDTimerTick + 1) + " IN " + EOBDTimer.Interval + " ms", DateTime.Now);
                        // Re-enabled here; finally sets it again.
                        EOBDTimer.Enabled = true;

                    }
                    else
                    {
                        // Failed config read falls back to the default delay.
                        EOBDTimer.Interval = Global.getInstance("true").defaultEOBDTimerDelay;
                        Global.getInstance("true").Log("EOBDPROCESS", "ERROR", "Couldnt get so configuration-Didnt Run The Service  NEXT TICK = " + (EOBDTimerTick + 1) + " IN " + EOBDTimer.Interval + " ms", DateTime.Now);
                        EOBDTimer.Enabled = true;
                    }


                }


            }
            catch (Exception ex)
            {

                // Any exception falls back to the default delay.
                EOBDTimer.Interval = Global.getInstance("true").defaultEOBDTimerDelay;
                Global.getInstance("true").Log("EOBDPROCESS", "ERROR", "Exception Message : " + ex.Message, DateTime.Now);
                EOBDTimer.Enabled = true;
            }
            finally
            {
                // Runs after every path, so the EOBD loop is always re-enabled.
                EOBDTimer.Enabled = true;
            }

        }


        /// <summary>
        /// Runs the real-time pass on every tick, with no business-day or hour gate of its own.
        /// After the same settings refresh, it keeps each merchant payment as a separate record
        /// with its effective commission rate, and keeps payments whose net meets the merchant
        /// minimum. It then writes and encrypts the RT file and makes one payment and one standing
        /// order per record. Records whose BankName fails the bank-name test are paid only within
        /// the single hour equal to ExtTrsfTime on a business day.
        /// </summary>
        public void RTWorkProcess(object sender, ElapsedEventArgs e)
        {
            // Any exception drops the rest of the run and falls back to the default RT delay.
            try
            {
                bool errorOccured = false;
                string errorMessage = "";
                // Disabled at once, since there is no business-day branch before the work starts.
                RTTimer.Enabled = false;
                // Counted before the config read, so failed runs are counted too.
                RTTimerTick++;
                Global.getInstance("false").Log("RTPROCESS", "IN", "CURRENT RT TICK = " + RTTimerTick, DateTime.Now);
                // Read fresh every tick, so RT picks up configuration changes on its next run.
                Model.SOExec_Config config = Global.getInstance("false").getSOConfig();
                // Only the RT delay must be non-zero; it becomes the timer Interval.
                if (config != null && config.srv_RTMsTimeDelay != 0)
                {
                    Dictionary<string, object> dicConfig = new Dictionary<string, object>();
                    dicConfig.Add("srv_RTMsTimeDelay", config.srv_RTMsTimeDelay);
                    dicConfig.Add("srv_EOWMsTimeDelay", config.srv_EOWMsTimeDelay);
                    dicConfig.Add("srv_EOBDMsTimeDelay", config.srv_EOBDMsTimeDelay);
                    dicConfig.Add("srv_RecMsTimeDelay", config.srv_RecMsTimeDelay);
                    dicConfig.Add("srv_autoSwitch", config.srv_autoSwitch);
                    dicConfig.Add("EOWTime", config.EOWTime);
                    dicConfig.Add("EOBDTime", config.EOBDTime);
                    dicConfig.Add("EOWDay", config.EOWDay);
                    dicConfig.Add("ExtTrsfTime", config.ExtTrsfTime);
                    dicConfig.Add("srv_minutesToNotifyMaintenance", config.srv_minutesToNotifyMaintenance);
                    dicConfig.Add("ContactPhoneNumber", config.ContactPhoneNumber);


                    // Must come before the RT delay and ExtTrsfTime are read from the instance.
                    Global.getInstance("false").setSOConfigUtilities(dicConfig);
                    // Normal spacing between RT runs; a failed step or an exception replaces it
                    // with the default.
                    RTTimer.Interval = Global.getInstance("false").srv_RTMsTimeDelay;
                    // A false result skips all settings loads and payments, and keeps the
                    // configured RT delay.
                    bool isProcessON = Global.getInstance("false").checkSrvMaintenanceAndProcess();
                    if (isProcessON)
                    {

                        // Settings load in the same order as in the batch handlers, and a failure
                        // at one level skips the later ones.
                        Model.SysConfig sysConfig = Global.getInstance("false").getSysConfig();
                        if (sysConfig != null && !string.IsNullOrEmpty(sysConfig.mobileNbrsToAlert))
                        {
                            Dictionary<string, object> utilitySysConfig = new Dictionary<string, object>();
                            utilitySysConfig.Add("mobileNbrsToAlert", sysConfig.mobileNbrsToAlert);
                            Global.getInstance("false").setSysConfigUtilities(utilitySysConfig);

                            Model.SMSConfig sMSConfig = Global.getInstance("false").getSMSConfig();
                            // Only SMSSender is required to be non-empty.
                            if (sMSConfig != null && !string.IsNullOrEmpty(sMSConfig.SMSSender))
                            {
                                Dictionary<string, string> utilitySMSConfig = new Dictionary<string, string>();
                                utilitySMSConfig.Add("SMSSender", sMSConfig.SMSSender);
                                utilitySMSConfig.Add("SMSSenderID", sMSConfig.SMSSenderID);
                                utilitySMSConfig.Add("SMSUsername", sMSConfig.SMSUsername);
                                utilitySMSConfig.Add("SMSPassword", sMSConfig.SMSPassword);
                                Global.getInstance("false").setSMSConfigUtilities(utilitySMSConfig);


                                List<Model.SysAccount> sysAccounts = Global.getInstance("false").getSysAccounts();
                                // Must contain an IXRIRIO account, because each payment's
                                // beneficiary is compared against it.
                                if (sysAccounts != null && sysAccounts.Count != 0)
                                {
                                    Dictionary<string, string> utilityAccounts = new Dictionary<string, string>();
                                    // The first IXRIRIO account supplies the number. If there is
                                    // none, the outer catch aborts the run.
                                    utilityAccounts.Add("IXRIRIOAccountNo", sysAccounts.Find(s => s.Description.ToUpper().Contains("IXRIRIO")).AccountNo);
                                    // Same first match as the line above; a null Description
                                    // throws inside the predicate.
                                    utilityAccounts.Add("IXRIRIODescription", sysAccounts.Find(s => s.Description.ToUpper().Contains("IXRIRIO")).Description);
                                    Global.getInstance("false").setAccounts(utilityAccounts);
                                    // Null, empty or error stops the run; other text must parse as
                                    // True or False.
                                    string isOnProduction = Global.getInstance("false").isServiceOnProduction();
                                    if (!string.IsNullOrEmpty(isOnProduction) && !isOnProduction.Equals("error"))
                                    {
                                        Dictionary<string, object> utilityService = new Dictionary<string, object>();
                                        utilityService.Add("isProduction", bool.Parse(isOnProduction));
                                        Global.getInstance("false").setServiceUtilities(utilityService);
                                        // The same twenty-two non-production and production rows
                                        // must all exist.
                                        List<Model.Utility> utilities = Global.getInstance("false").getAppUtilities();
                                        if (utilities != null && utilities.Count != 0)
                                        {
                                            // Every Find below throws on a missing row, which ends
                                            // the run in the catch.
                                            Dictionary<string, string> utilityApp = new Dictionary<string, string>();
                                            utilityApp.Add("astroBankApiURI", utilities.Find(u => u.utilityKey.Equals("astroBankApiURL") && u.isProduction == false).utilityValue);
                                            utilityApp.Add("PRODUCTION_astroBankApiURI", utilities.Find(u => u.utilityKey.Equals("astroBankApiURL") && u.isProduction == true).utilityValue);
                                            utilityApp.Add("client_id", utilities.Find(u => u.utilityKey.Equals("client_id") && u.isProduction == false).utilityValue);
                                            utilityApp.Add("PRODUCTION_client_id", utilities.Find(u => u.utilityKey.Equals("client_id") && u.isProduction == true).utilityValue);
                                            utilityApp.Add("client_secret", utilities.Find(u => u.utilityKey.Equals("client_secret") && u.isProduction == false).utilityValue);
                                            utilityApp.Add("PRODUCTION_client_secret", utilities.Find(u => u.utilityKey.Equals("client_secret") && u.isProduction == true).utilityValue);
                                            utilityApp.Add("grant_type", utilities.Find(u => u.utilityKey.Equals("grant_type") && u.isProduction == false).utilityValue);
                                            utilityApp.Add("PRODUCTION_grant_type", utilities.Find(u => u.utilityKey.Equals("grant_type") && u.isProduction == true).utilityValue);
                                            utilityApp.Add("scope", utilities.Find(u => u.utilityKey.Equals("scope") && u.isProduction == false).utilityValue);
                                            utilityApp.Add("PRODUCTION_scope", utilities.Find(u => u.utilityKey.Equals("scope") && u.isProduction == true).utilityValue);
                                            utilityApp.Add("username", utilities.Find(u => u.utilityKey.Equals("username") && u.isProduction == false).utilityValue);
                                            utilityApp.Add("PRODUCTION_username", utilities.Find(u => u.utilityKey.Equals("username") && u.isProduction == true).utilityValue);
                                            utilityApp.Add("password", utilities.Find(u => u.utilityKey.Equals("password") && u.isProduction == false).utilityValue);
                                            utilityApp.Add("PRODUCTION_password", utilities.Find(u => u.utilityKey.Equals("password") && u.isProduction == true).utilityValue);
                                            utilityApp.Add("POSTToken", utilities.Find(u => u.utilityKey.Equals("POSTToken") && u.isProduction == false).utilityValue);
                                            utilityApp.Add("PRODUCTION_POSTToken", utilities.Find(u => u.utilityKey.Equals("POSTToken") && u.isProduction == true).utilityValue);
                                            utilityApp.Add("POSTInitiatePayment", utilities.Find(u => u.utilityKey.Equals("POSTInitiatePayment") && u.isProduction == false).utilityValue);
                                            utilityApp.Add("PRODUCTION_POSTInitiatePayment", utilities.Find(u => u.utilityKey.Equals("POSTInitiatePayment") && u.isProduction == true).utilityValue);
                                            utilityApp.Add("POSTSubmitPayment", utilities.Find(u => u.utilityKey.Equals("POSTSubmitPayment") && u.isProduction == false).utilityValue);
                                            utilityApp.Add("PRODUCTION_POSTSubmitPayment", utilities.Find(u => u.utilityKey.Equals("POSTSubmitPayment") && u.isProduction == true).utilityValue);
                                            utilityApp.Add("GETPayment", utilities.Find(u => u.utilityKey.Equals("GETPayment") && u.isProduction == false).utilityValue);
                                            utilityApp.Add("PRODUCTION_GETPayment", utilities.Find(u => u.utilityKey.Equals("GETPayment") && u.isProduction == true).utilityValue);

                                            // Loads the API settings initiatePayment uses for each
                                            // RT record.
                                            Global.getInstance("false").setUtilities(utilityApp);
                                            if (Global.getInstance("false").isTrace)
                                            {
                                                Global.getInstance("false").Log("RTPROCESS", "Class member variables", Global.getInstance("false").getMemberVariables(), DateTime.Now);
                                            }
                                            // RT passes false, false, which sets its payment list
                                            // apart from the two batch handlers.
                                            List<Model.SOPaymentRecord> merchantPayments = Global.getInstance("false").getMerchantPaymentsHistory(false, false);
                                            if (merchantPayments != null && merchantPayments.Count != 0)
                                            {
                                                // An empty map stops the run; otherwise every
                                                // merchant in the list needs an entry.
                                                Dictionary<string, decimal> commissionCumulations = Global.getInstance("false").getMerchantCommissionCumulation();
                                                if (commissionCumulations != null && commissionCumulations.Count != 0)
                                                {
                                                                                                                 
                                                    // Rebuilds each payment as a new record with the
                                                    // same fields. Commission becomes the effective
                                                    // rate: the stored rate, or 0 when CommissionLimit
                                                    // is non-zero and the merchant's cumulation exceeds
                                                    // it. Nothing is grouped or rounded here.
                                                    // CommissionLimit and MapToTrans are not copied onto
                                                    // the new records.
                                                    merchantPayments = merchantPayments.Select(pr => new Model.SOPaymentRecord()
                                                    {
                                                        SOID = pr.SOID,
                                                        MerchantID = pr.MerchantID,
                                                        DebitAccountNumber = pr.DebitAccountNumber,
                                                        BeneficiaryAccount = pr.BeneficiaryAccount,
                                                        BeneficiaryName = pr.BeneficiaryName,
                                                        BeneficiaryBank = pr.BeneficiaryBank,
                                                        Country = pr.Country,
                                                        Currency = pr.Currency,
                                                        ChargingOption = pr.ChargingOption,
                                                        PurposeOfPaymentCode = pr.PurposeOfPaymentCode,
                                                        ExecutionDateOfPayment = pr.ExecutionDateOfPayment,
                                                        Amount = pr.Amount,  // do not sum tips here, tips do not have commission'
                                                        Tips = pr.Tips,
                                                        TransactionUniqueNumber = pr.TransactionUniqueNumber,
                                                        PaymentDetails = pr.PaymentDetails,
                                                        BankBIC = pr.BankBIC,
                                                        BankName = pr.BankName,
                                                        ReceiverPhone = pr.ReceiverPhone,
                                                        Commission = (pr.CommissionLimit == 0 ? pr.Commission : (commissionCumulations[pr.MerchantID.ToString()] > pr.CommissionLimit ? 0 : pr.Commission)),
                                                        isWalletSO = pr.isWalletSO,
                                                        TranType = pr.TranType,
                                                        TranDate = pr.TranDate,
                                                        SenderName = pr.SenderName
                                                                                                 

                                                    }).ToList();
                                                    //Commission is set a ceiling on 2dp
                                                    Dictionary<string, decimal> SOMinAmounts = Global.getInstance("false").getSOMinAmounts();
                                                    // Each payment is tested on its own. The net is
                                                    // (Amount - Tips), minus the commission rounded up
                                                    // to the cent, plus Tips, with a null Amount read as
                                                    // 0. For example, Amount 20, Tips 2 and rate 1.5
                                                    // give a base of 18, commission 0.27 and net 19.73,
                                                    // kept if the minimum is at most 19.73.
                                                    if (SOMinAmounts != null && SOMinAmounts.Count != 0)
                                                    {
                                                        // for each Merchant get the SO minimum amount -Commission + Tip>= SOMinAmount then this merchant keeps the SO 
                                                        merchantPayments = merchantPayments.Where(r => ((decimal.Parse(r.Amount??"0") - r.Tips - (Math.Ceiling((decimal.Parse(r.Amount ?? "0") - r.Tips) * (r.Commission/ 100)*100) / 100) + r.Tips) >= SOMinAmounts[r.MerchantID.ToString()])).ToList();

                                                        // errorOccured has not been set on this path, so
                                                        // this block runs whenever the minimum amounts were
                                                        // read.
                                                        if (!errorOccured)
                                                        {
                                                            // Same per-payment net formula summed across the
                                                            // kept records; for example, 19.73 and 48.87 give
                                                            // 68.60. Used only in the file name.
                                                            decimal totalSO = merchantPayments.Select(r => (decimal.Parse(r.Amount ?? "0") - r.Tips - (Math.Ceiling((decimal.Parse(r.Amount ?? "0") - r.Tips) * (r.Commission / 100) * 100) / 100) + r.Tips)).Sum();
                                                            // Number of payments kept; it can be zero.
                                                            int nbrOfRecords = merchantPayments.Count;
                                                            string assemblyPath = Path.GetDirectoryName(Application.ExecutablePath);
                                                            // Daily folder under the RT transfers folder next to
                                                            // the executable.
                                                            string RTFilePath = assemblyPath + @"\SOExec_RTTransfers\" + DateTime.Now.ToString("yyyy") + @"\" + DateTime.Now.ToString("MM") + @"\" + DateTime.Now.ToString("dd");
                                                            // Creates the missing levels; an existing folder is
                                                            // left as it is.
                                                            Directory.CreateDirectory(RTFilePath);
                                                            // Same naming scheme as the batch files: run minute,
                                                            // count and net total.
                                                            string fileName = @"\SOExec_" + DateTime.Now.ToString("yyyyMMddHHmm") + "_" + nbrOfRecords + "_" + totalSO + ".csv";
                                                            string filePath = RTFilePath + fileName;
                                                            // Writes the ungrouped, filtered payments with the
                                                            // RT tag.
                                                            bool isCreated = Global.getInstance("false").writeFile(merchantPayments, filePath, "RT");
                                                            if (isCreated)
                                                            {
                                                                // No payment starts unless the file was written and
                                                                // encrypted.
                                                                bool isEncrypted = Global.getInstance("false").encryptFile(filePath);
                                                                if (isEncrypted)
                                                                {//proceed with the payments - Exclude The wallet payments
                                                                    Model.StandingOrder so = null;
                                                                    bool isError = false;
                                                                    string error = "";
                                                                    string SOReport = "";
                                                                    // Cleared by any payment that is not completed,
                                                                    // including deferred payments and IXRIRIO account
                                                                    // matches.
                                                                    bool isAllStandingOrdersCompleted = true;
                                                                    // Same four counters as the batch handlers; an
                                                                    // IXRIRIO account match raises none of them.
                                                                    int sOCompletedCounter = 0;
                                                                    int sOErrorsCounter = 0;
                                                                    int sOFailedCounter = 0;
                                                                    int sOFailedByTransferring = 0;
                                                                    // One API payment per kept record; an exception
                                                                    // stops the loop.
                                                                    for (int i = 0; i < merchantPayments.Count; i++)
                                                                    {
                                                                        so = null;
                                                                        isError = false;
                                                                        error = "";
                                                                        SOReport = "";
                                                                        //Check if the wallet is the beneficiary of the transfer
                                                                        string accNo = encDec.AesDecryptString(Global.getInstance("false").IXRIRIOAccountNo, "YOUR_16_CHAR_KEY");
                                                                        // Payments whose beneficiary ends in the same ten
                                                                        // characters as the IXRIRIO account are skipped.
                                                                        // Shorter strings make Substring throw.
                                                                        if (!accNo.Substring(accNo.Length - 10).Equals(merchantPayments[i].BeneficiaryAccount.Substring(merchantPayments[i].BeneficiaryAccount.Length - 10)))
                                                                        {
                                                                            // For banks that fail the name test this uses
                                                                            // equality, not at-or-before. So with ExtTrsfTime
                                                                            // 15, such payments go out only from 15:00 to 15:59
                                                                            // on a business day and are deferred at any other
                                                                            // hour.
                                                                            if ((merchantPayments[i].BankName.ToUpper().Contains("ASTRO") || (!merchantPayments[i].BankName.ToUpper().Contains("ASTRO") && DateTime.Now.Hour == int.Parse(Global.getInstance("false").ExtTrsfTime) && Global.getInstance("false").IsBusinessDay(DateTime.Now))))
                                                                            { // if the bank is ASTRO or the Hour is into working Hour
                                                                                merchantPayments[i].MapToTrans = merchantPayments[i].TransactionUniqueNumber;//Contains the Transaction unique number of the RT SO only
                                                                                // Paid with the RT tag; the reply text decides the
                                                                                // outcome.
                                                                                string paymentStatus = Global.getInstance("false").initiatePayment(merchantPayments[i],"RT");
                                                                                // Substring test for the completion phrase.
                                                                                if (paymentStatus.Contains("Payment Initiation And Submission Completed"))
                                                                                {
                                                                                    // Standing order for a single payment, linked to its
                                                                                    // own transaction number.
                                                                                    so = new Model.StandingOrder();
                                                                                    so.IBAN = merchantPayments[i].BeneficiaryAccount;
                                                                                    so.MapToTrans = merchantPayments[i].TransactionUniqueNumber;
                                                                                    so.MerchantID = merchantPayments[i].MerchantID;
                                                                                    so.MerchantSOID = merchantPayments[i].SOID;
                                                                                    so.SOType = "RT";
                                                                                    so.XLSFilePath = filePath;
                                                                                    // Amount without tips, for example 20 - 2 = 18.
                                                                                    decimal beneficiaryAmount = decimal.Parse(merchantPayments[i].Amount) - merchantPayments[i].Tips;
                                                                                    // Commission rounded up to the cent: 18 × 1.5 / 100
                                                                                    // × 100 = 27 cents, so 0.27. A rate of 0 gives 0.
                                                                                    decimal commission = Math.Ceiling((beneficiaryAmount) * (merchantPayments[i].Commission / 100) * 100) / 100;
                                                                                    // Amount left for the merchant, for example 18 -
                                                                                    // 0.27 = 17.73.
                                                                                    decimal merchantAmount = beneficiaryAmount - commission;
                                                                                    // Tips are added back without commission, for
                                                                                    // example 17.73 + 2 = 19.73.
                                                                                    decimal total = merchantAmount + merchantPayments[i].Tips;
                                                                                    so.TotalCommission = commission;
                                                                                    so.TotalAmount = total;
                                                                                    // Always one payment per RT standing order.
                                                                                    so.TotalNbrOfRecords = 1;
                                                                                    so.SOUniqueNumber = merchantPayments[i].TransactionUniqueNumber;
                                                                                    // Only the text true counts as stored.
                                                                                    string newSO = Global.getInstance("false").pushStandingOrder(so);
                                                                                    if (newSO.Trim().ToLower().Equals("true"))
                                                                                    {
                                                                                        // Counted as completed before the two follow-up
                                                                                        // updates, whose failures only log warnings.
                                                                                        sOCompletedCounter++;
                                                                                        string lastSOUpdate = Global.getInstance("false").updateMerchantLastSODate(so.MerchantID);
                                                                                        if (string.IsNullOrEmpty(lastSOUpdate) || lastSOUpdate.Trim().ToLower().Equals("false") || lastSOUpdate.Trim().ToLower().Equals("error"))
                                                                                        {
                                                                                            Global.getInstance("false").Log("RTPROCESS", "WARNING", "Failed to update lastSODate  for merchant id : " + so.MerchantID + ". Check Why Could not update", DateTime.Now);
                                                                                        }
                                                                                        // Marks just this payment's own transaction number
                                                                                        // with status 1.
                                                                                        string isReconciled = Global.getInstance("false").updateTransactionReconciliationStatus(merchantPayments[i].TransactionUniqueNumber, 1);
                                                                                        if (string.IsNullOrEmpty(isReconciled) || isReconciled.Trim().ToLower().Equals("false") || isReconciled.Trim().ToLower().Equals("error"))
                                                                                        {
                                                                                            Global.getInstance("false").Log("RTPROCESS", "WARNING", "Failed to update isReconciled  for transaction transimid : " + merchantPayments[i].TransactionUniqueNumber + ". Check Why Could not update", DateTime.Now);
                                                                                        }

                                                                                        // Quotes the raw replies of both follow-up updates.
                                                                                        SOReport = "SO File " + fileName.TrimStart('\\') + " generated and pushed to SO History. isReconciled : " + isReconciled + ", lastSOUpdated : " + lastSOUpdate;
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        // Paid but not stored; counts toward DBFailure.
                                                                                        isAllStandingOrdersCompleted = false;
                                                                                        sOErrorsCounter++;
                                                                                        isError = true;
                                                                                        error = "SO Not Added";
                                                                                    }


                                                                                }
                                                                                else
                                                                                {
                                                                                    // The API reply becomes the error text; counts
                                                                                    // toward APIFailure.
                                                                                    isAllStandingOrdersCompleted = false;
                                                                                    isError = true;
                                                                                    error = paymentStatus;
                                                                                    sOFailedCounter++;

                                                                                }
                                                                            }
                                                                            else
                                                                            {
                                                                                // Outside the transfer hour, or on a non-business
                                                                                // day, the payment is deferred and not notified.
                                                                                isAllStandingOrdersCompleted = false;
                                                                                errorOccured = false;
                                                                                Global.getInstance("false").Log("RTPROCESS", "WARNING", "Inter Bank Transfer - Waiting for hour  : " + Global.getInstance("false").ExtTrsfTime + " and/or weekdays", DateTime.Now);
                                                                                sOFailedByTransferring++;
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            // An IXRIRIO account match is logged and skipped
                                                                            // without a notification.
                                                                            isAllStandingOrdersCompleted = false;
                                                                            errorOccured = false;
                                                                            Global.getInstance("false").Log("RTPROCESS", "ERROR", "WALLET IBAN AND NOT REGISTERED AS EOBD SO", DateTime.Now);
                                                                        }
                                                                        // Failed payments send their own back-office
                                                                        // notification; all others log success.
                                                                        if (isError)
                                                                        {
                                                                            Global.getInstance("false").Log("RTPROCESS", "ERROR", error, DateTime.Now);
                                                                            // Notification with subject RT SO and priority 1.
                                                                            Model.ModuleNotification n = new Model.ModuleNotification();
                                                                            n.subject = "RT SO";
                                                                            n.body = error;
                                                                            n.date = DateTime.Now;
                                                                            n.module_name = "Standing Order";
                                                                            n.priority = 1;
                                                                            // A failed notification is only logged.
                                                                            string isNotified = Global.getInstance("false").pushBOModuleNotification(n);
                                                                            if (isNotified.ToLower().Trim().Equals("false") || isNotified.ToLower().Equals("error"))
                                                                            {
                                                                                Global.getInstance("false").Log("RTPROCESS", "ERROR", "For Loop -NOT NOTIFIED => " + error, DateTime.Now);
                                                                            }
                                                                            else
                                                                            {
                                                                                Global.getInstance("false").Log("RTPROCESS", "ERROR", "For Loop -NOTIFIED => " + error, DateTime.Now);
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            // Logs the success line of a completed payment.
                                                                            Global.getInstance("false").Log("RTPROCESS", "SUCCESS", SOReport, DateTime.Now);

                                                                        }
                                                                    }
                                                                    // True when every payment completed, or when no
                                                                    // payment was kept.
                                                                    if (isAllStandingOrdersCompleted)
                                                                    {

                                                                        // Sent to the alert numbers loaded in this run.
                                                                        Global.getInstance("false").SendDirectSMS(Global.getInstance("false").mobileNbrsToAlert, "RT SO file : " + fileName.TrimStart('\\') + " was generated and executed");
                                                                    }
                                                                    else
                                                                    {
                                                                        // Logs the completed, DB failure, API failure and
                                                                        // deferred counts.
                                                                        Global.getInstance("false").Log("EOBDProcess", "LOG ERRORS", "RT SO file : " + fileName.TrimStart('\\') + " report : " + sOCompletedCounter + " executed, " + sOErrorsCounter + " DBFailure, " + sOFailedCounter + " APIFailure, " + sOFailedByTransferring + " PendingTrsf", DateTime.Now);
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    // Encryption failed, so no payment was made.
                                                                    errorOccured = true;
                                                                    errorMessage = "File Not Encrypted";
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // writeFile returned false, so nothing was paid.
                                                                errorOccured = true;
                                                                errorMessage = "File Not Written";
                                                            }
                                                        }

                                                    }
                                                    else
                                                    {
                                                        // Minimum amounts were missing, so no file was
                                                        // written.
                                                        errorOccured = true;
                                                        errorMessage = "Couldn't get SOMinAMounts";
                                                    }
                                                }
                                                else
                                                {
                                                    // The cumulation map was missing, so no rate could
                                                    // be worked out.
                                                    errorOccured = true;
                                                    errorMessage = "Couldn't get CommissionCumulation";
                                                }
                                            }
                                            else
                                            {
                                                // An empty payment list is only a warning; the
                                                // configured RT delay stays.
                                                errorOccured = false;
                                                Global.getInstance("false").Log("RTPROCESS", "WARNING", "Merchant Transactions list empty or null", DateTime.Now);
                                            }
                                        }
                                        else
                                        {
                                            // Missing utilities stop the run before payments are
                                            // read.
                                            errorOccured = true;
                                            errorMessage = "Couldn't get utilities from DB";
                                        }
                                    }
                                    else
                                    {
                                        // A missing production flag stops the run.
                                        errorOccured = true;
                                        errorMessage = "Couldn't check if service is on production from DB";
                                    }

                                }
                                else
                                {
                                    // A missing account list stops the run.
                                    errorOccured = true;
                                    errorMessage = "Couldn't get sys accounts from DB";
                                }
                            }
                            else
                            {
                                // A missing SMS config stops the run.
                                errorOccured = true;
                                errorMessage = "Couldn't get sms config from DB";
                            }
                        }
                        else
                        {
                            // A missing sys config stops the run at the first step.
                            errorOccured = true;
                            errorMessage = "Couldn't get sys config from DB";
                        }

                        // Any failed step switches the next wait to the default RT delay.
                        if (errorOccured)
                        {
                            Global.getInstance("false").Log("RTPROCESS", "ERROR", errorMessage, DateTime.Now);
                            // Overrides the configured RT delay set at the start of the run.
                            RTTimer.Interval = Global.getInstance("false").defaultRTTimerDelay;
                        }
                        else
                        {
                            errorOccured = false;
                        }


                    }
                    // Logged on every path past the config gate.
                    Global.getInstance("false").Log("RTPROCESS", "OUT", "isProcessON = " + isProcessON + " NEXT TICK = " + (RTTimerTick + 1) + " IN " + RTTimer.Interval + " ms", DateTime.Now);
                    // Re-enabled here; finally sets it again.
                    RTTimer.Enabled = true;
                }
                else
                {
                    // Failed config read falls back to the default delay.
                    RTTimer.Interval = Global.getInstance("false").defaultRTTimerDelay;
                    Global.getInstance("false").Log("RTPROCESS", "ERROR", "Couldnt get so configuration-Didnt Run The Service  NEXT TICK = " + (RTTimerTick + 1) + " IN " + RTTimer.Interval + " ms", DateTime.Now);
                    RTTimer.Enabled = true;
                }

            }
            catch (Exception ex)
            {

                // Any exception falls back to the default delay.
                RTTimer.Interval = Global.getInstance("false").defaultRTTimerDelay;
                Global.getInstance("false").Log("RTPROCESS", "ERROR", "Exception Message : " + ex.Message, DateTime.Now);
                RTTimer.Enabled = true;
            }
            finally
            {
                // Runs after every path, so the RT loop is always re-enabled.
                RTTimer.Enabled = true;
            }
        
        }

        /// <summary>
        /// Polls the bank API for the status of each pending standing order on every tick, with no
        /// business-day or hour gate. A recognised status is first stored through
        /// updatePaymentStatus. Executed orders are then reconciled and reported by email,
        /// cancelled or failed ones are collected into one SMS, and pending ones are only logged.
        /// Reply problems for one order are caught inside the loop, so the remaining orders are
        /// still polled.
        /// </summary>
        public void RecWorkProcess(object sender, ElapsedEventArgs e)
        {
            // Exceptions outside the inner try, for example from the settings loads, drop the rest
            // of the poll and fall back to the default Rec delay.
            try
            {
                bool errorOccured = false;
                string errorMessage = "";
                // Disabled for the whole poll, so a slow run of many API calls gets no overlapping
                // events from this timer.
                RecTimer.Enabled = false;
                RecTimerTick++;
                Global.getInstance("").Log("RecPROCESS", "IN", "CURRENT Rec TICK = " + RecTimerTick, DateTime.Now);
                // Read fresh every tick.
                Model.SOExec_Config config = Global.getInstance("").getSOConfig();
                // Only the Rec delay must be non-zero; it becomes the timer Interval.
                if (config != null && config.srv_RecMsTimeDelay != 0)
                {
                    Dictionary<string, object> dicConfig = new Dictionary<string, object>();
                    dicConfig.Add("srv_RTMsTimeDelay", config.srv_RTMsTimeDelay);
                    dicConfig.Add("srv_EOWMsTimeDelay", config.srv_EOWMsTimeDelay);
                    dicConfig.Add("srv_EOBDMsTimeDelay", config.srv_EOBDMsTimeDelay);
                    dicConfig.Add("srv_RecMsTimeDelay", config.srv_RecMsTimeDelay);
                    dicConfig.Add("srv_autoSwitch", config.srv_autoSwitch);
                    dicConfig.Add("EOWTime", config.EOWTime);
                    dicConfig.Add("EOBDTime", config.EOBDTime);
                    dicConfig.Add("EOWDay", config.EOWDay);
                    dicConfig.Add("ExtTrsfTime", config.ExtTrsfTime);
                    dicConfig.Add("srv_minutesToNotifyMaintenance", config.srv_minutesToNotifyMaintenance);
                    dicConfig.Add("ContactPhoneNumber", config.ContactPhoneNumber);


                    // Must come before the Rec delay is read back from the instance.
                    Global.getInstance("").setSOConfigUtilities(dicConfig);
                    RecTimer.Interval = Global.getInstance("").srv_RecMsTimeDelay;//always check
                    // A false result skips the poll entirely and keeps the configured Rec delay.
                    bool isProcessON = Global.getInstance("").checkSrvMaintenanceAndProcess();
                    if (isProcessON)
                    {

                        // Settings load in the same fixed order as the payment handlers.
                        Model.SysConfig sysConfig = Global.getInstance("").getSysConfig();
                        if (sysConfig != null && !string.IsNullOrEmpty(sysConfig.mobileNbrsToAlert))
                        {
                            Dictionary<string, object> utilitySysConfig = new Dictionary<string, object>();
                            utilitySysConfig.Add("mobileNbrsToAlert", sysConfig.mobileNbrsToAlert);
                            Global.getInstance("").setSysConfigUtilities(utilitySysConfig);

                            Model.SMSConfig sMSConfig = Global.getInstance("").getSMSConfig();
                            // Only SMSSender is required; the SMS is used for the failed-order
                            // alert at the end.
                            if (sMSConfig != null && !string.IsNullOrEmpty(sMSConfig.SMSSender))
                            {
                                Dictionary<string, string> utilitySMSConfig = new Dictionary<string, string>();
                                utilitySMSConfig.Add("SMSSender", sMSConfig.SMSSender);
                                utilitySMSConfig.Add("SMSSenderID", sMSConfig.SMSSenderID);
                                utilitySMSConfig.Add("SMSUsername", sMSConfig.SMSUsername);
                                utilitySMSConfig.Add("SMSPassword", sMSConfig.SMSPassword);
                                Global.getInstance("").setSMSConfigUtilities(utilitySMSConfig);


                                List<Model.SysAccount> sysAccounts = Global.getInstance("").getSysAccounts();
                                // The account list must still be non-empty for the poll to go on.
                                if (sysAccounts != null && sysAccounts.Count != 0)
                                {
                                    Dictionary<string, string> utilityAccounts = new Dictionary<string, string>();
                                    // Not used by the polling itself. A missing IXRIRIO account
                                    // still aborts the run through the outer catch.
                                    utilityAccounts.Add("IXRIRIOAccountNo", sysAccounts.Find(s => s.Description.ToUpper().Contains("IXRIRIO")).AccountNo);
                                    // Same first match as the line above; a null Description
                                    // throws inside the predicate.
                                    utilityAccounts.Add("IXRIRIODescription", sysAccounts.Find(s => s.Description.ToUpper().Contains("IXRIRIO")).Description);
                                    Global.getInstance("").setAccounts(utilityAccounts);
                                    // The flag chosen here picks the production or non-production
                                    // GET URL and client id below.
                                    string isOnProduction = Global.getInstance("").isServiceOnProduction();
                                    if (!string.IsNullOrEmpty(isOnProduction) && !isOnProduction.Equals("error"))
                                    {
                                        Dictionary<string, object> utilityService = new Dictionary<string, object>();
                                        utilityService.Add("isProduction", bool.Parse(isOnProduction));
                                        Global.getInstance("").setServiceUtilities(utilityService);
                                        // The same twenty-two rows must exist. GETPayment and
                                        // client_id in both forms are the ones this handler uses
                                        // directly.
                                        List<Model.Utility> utilities = Global.getInstance("").getAppUtilities();
                                        if (utilities != null && utilities.Count != 0)
                                        {
                                            // Every Find below throws on a missing row, ending the
                                            // poll in the catch.
                                            Dictionary<string, string> utilityApp = new Dictionary<string, string>();
                                            utilityApp.Add("astroBankApiURI", utilities.Find(u => u.utilityKey.Equals("astroBankApiURL") && u.isProduction == false).utilityValue);
                                            utilityApp.Add("PRODUCTION_astroBankApiURI", utilities.Find(u => u.utilityKey.Equals("astroBankApiURL") && u.isProduction == true).utilityValue);
                                            utilityApp.Add("client_id", utilities.Find(u => u.utilityKey.Equals("client_id") && u.isProduction == false).utilityValue);
                                            utilityApp.Add("PRODUCTION_client_id", utilities.Find(u => u.utilityKey.Equals("client_id") && u.isProduction == true).utilityValue);
                                            utilityApp.Add("client_secret", utilities.Find(u => u.utilityKey.Equals("client_secret") && u.isProduction == false).utilityValue);
                                            utilityApp.Add("PRODUCTION_client_secret", utilities.Find(u => u.utilityKey.Equals("client_secret") && u.isProduction == true).utilityValue);
                                            utilityApp.Add("grant_type", utilities.Find(u => u.utilityKey.Equals("grant_type") && u.isProduction == false).utilityValue);
                                            utilityApp.Add("PRODUCTION_grant_type", utilities.Find(u => u.utilityKey.Equals("grant_type") && u.isProduction == true).utilityValue);
                                            utilityApp.Add("scope", utilities.Find(u => u.utilityKey.Equals("scope") && u.isProduction == false).utilityValue);
                                            utilityApp.Add("PRODUCTION_scope", utilities.Find(u => u.utilityKey.Equals("scope") && u.isProduction == true).utilityValue);
                                            utilityApp.Add("username", utilities.Find(u => u.utilityKey.Equals("username") && u.isProduction == false).utilityValue);
                                            utilityApp.Add("PRODUCTION_username", utilities.Find(u => u.utilityKey.Equals("username") && u.isProduction == true).utilityValue);
                                            utilityApp.Add("password", utilities.Find(u => u.utilityKey.Equals("password") && u.isProduction == false).utilityValue);
                                            utilityApp.Add("PRODUCTION_password", utilities.Find(u => u.utilityKey.Equals("password") && u.isProduction == true).utilityValue);
                                            utilityApp.Add("POSTToken", utilities.Find(u => u.utilityKey.Equals("POSTToken") && u.isProduction == false).utilityValue);
                                            utilityApp.Add("PRODUCTION_POSTToken", utilities.Find(u => u.utilityKey.Equals("POSTToken") && u.isProduction == true).utilityValue);
                                            utilityApp.Add("POSTInitiatePayment", utilities.Find(u => u.utilityKey.Equals("POSTInitiatePayment") && u.isProduction == false).utilityValue);
                                            utilityApp.Add("PRODUCTION_POSTInitiatePayment", utilities.Find(u => u.utilityKey.Equals("POSTInitiatePayment") && u.isProduction == true).utilityValue);
                                            utilityApp.Add("POSTSubmitPayment", utilities.Find(u => u.utilityKey.Equals("POSTSubmitPayment") && u.isProduction == false).utilityValue);
                                            utilityApp.Add("PRODUCTION_POSTSubmitPayment", utilities.Find(u => u.utilityKey.Equals("POSTSubmitPayment") && u.isProduction == true).utilityValue);
                                            utilityApp.Add("GETPayment", utilities.Find(u => u.utilityKey.Equals("GETPayment") && u.isProduction == false).utilityValue);
                                            utilityApp.Add("PRODUCTION_GETPayment", utilities.Find(u => u.utilityKey.Equals("GETPayment") && u.isProduction == true).utilityValue);

                                            // Must run before the loop, which reads client_id and
                                            // GETPayment back from the instance.
                                            Global.getInstance("").setUtilities(utilityApp);
                                            if (Global.getInstance("").isTrace)
                                            {
                                                Global.getInstance("").Log("RecPROCESS", "Class member variables", Global.getInstance("").getMemberVariables(), DateTime.Now);
                                            }
                                            // Pending orders come from the store each tick, so an
                                            // order is polled again on every run until its status
                                            // leaves the pending set.
                                            List<Model.StandingOrder> standingOrders = Global.getInstance("").getPendingStandingOrders();
                                            // No pending orders is a warning, not an error.
                                            if (standingOrders != null && standingOrders.Count != 0)
                                            {
                                                // Comma-terminated list of SOUniqueNumbers whose
                                                // status came back CANCELLED or FAILED and was
                                                // stored. Two failures give U1,U2, and the SMS trims
                                                // the last comma.
                                                string SOUNsInError = ""; // can be scenarios where SOs have been in pending status for a long time and/or failed
                                                // One GET per order, in list order.
                                                for (int i = 0; i < standingOrders.Count; i++)
                                                {
                                                    // The payment id goes into the request URL and into
                                                    // updatePaymentStatus.
                                                    string payId = standingOrders[i].PaymentId;
                                                    // The token is fetched again for every order, so the
                                                    // loop does not keep its own copy.
                                                    Model.Token currentToken = Global.getInstance("").getExistingToken();
                                                    // A null token or an empty access_token skips only
                                                    // this order. A token whose access_token is null
                                                    // throws here, outside the inner try, and ends the
                                                    // whole poll.
                                                    if (currentToken != null && !currentToken.access_token.Equals(""))
                                                    {
                                                        Model.PaymentResponse webApiResponse = null;
                                                        // Request object handed to callWebService, which
                                                        // fills in its response.
                                                        Model.RestAPIRequest requestData = new Model.RestAPIRequest();
                                                        requestData.methodType = "GET";
                                                        requestData.headers = new Dictionary<string, string>();
                                                        requestData.requireAuthorization = true;
                                                        // Header value is token_type, a space, then
                                                        // access_token, for example Bearer followed by the
                                                        // token.
                                                        requestData.headers.Add("Authorization", currentToken.token_type + " " + currentToken.access_token);
                                                        // The client-id header takes the PRODUCTION_ value
                                                        // when isProduction is true, otherwise the plain
                                                        // one.
                                                        requestData.headers.Add("X-IBM-Client-Id", Global.getInstance("").isProduction ? Global.getInstance("").PRODUCTION_client_id : Global.getInstance("").client_id);
                                                        // The URL template is picked by the same production
                                                        // flag.
                                                        requestData.URL = Global.getInstance("").isProduction ? Global.getInstance("").PRODUCTION_GETPayment : Global.getInstance("").GETPayment;
                                                        // The template must contain the literal text
                                                        // PaymentID, and every occurrence is replaced with
                                                        // this order's id.
                                                        requestData.URL = requestData.URL.Replace("PaymentID", payId);
                                                        // Passed by ref; the reply is read back from
                                                        // requestData.response.
                                                        Global.getInstance("").callWebService(ref requestData);
                                                        // Catches failures per order, so a bad reply is
                                                        // logged and the next order is still polled.
                                                        try
                                                        {
                                                            // A reply that cannot be parsed, or one that parses
                                                            // to null, ends up in the inner catch.
                                                            webApiResponse = Global.getInstance("").deserializeJSON<Model.PaymentResponse>(requestData.response);
                                                            // An empty status is logged and nothing is stored.
                                                            if (!string.IsNullOrEmpty(webApiResponse.PaymentStatus))
                                                            {

                                                                // Statuses are trimmed and upper-cased, so a reply
                                                                // such as executed with spaces around it still
                                                                // matches. Only these five are stored; any other
                                                                // value is logged as unknown.
                                                                if (webApiResponse.PaymentStatus.ToUpper().Trim().Equals("EXECUTED") || webApiResponse.PaymentStatus.ToUpper().Trim().Equals("CANCELLED") || webApiResponse.PaymentStatus.ToUpper().Trim().Equals("FAILED") || webApiResponse.PaymentStatus.ToUpper().Trim().Equals("PENDING EXECUTION") || webApiResponse.PaymentStatus.ToUpper().Trim().Equals("PENDING AUTHORIZATION"))
                                                                {
                                                                    // The status is stored before any reconciliation or
                                                                    // alert, so every later action depends on it being
                                                                    // saved.
                                                                    string isStatusUpdated = Global.getInstance("").updatePaymentStatus(payId, webApiResponse.PaymentStatus);
                                                                    // If the store does not answer true, the order is
                                                                    // neither reconciled nor reported, and it is polled
                                                                    // again next tick.
                                                                    if (isStatusUpdated.Trim().ToLower().Equals("true"))
                                                                    {
                                                                        // Switches on the same trimmed, upper-cased status
                                                                        // that was tested above.
                                                                        switch (webApiResponse.PaymentStatus.Trim().ToUpper())
                                                                        {
                                                                            // Still pending: only a warning; the order is polled
                                                                            // again next run.
                                                                            case "PENDING EXECUTION":
                                                                            case "PENDING AUTHORIZATION":
                                                                                Global.getInstance("").Log("RecPROCESS", "WARNING", "SO " + standingOrders[i].PaymentId + " status is  : " + webApiResponse.PaymentStatus, DateTime.Now);
                                                                                break;
                                                                            // Executed: the transactions linked to this order
                                                                            // are reconciled.
                                                                            case "EXECUTED":
                                                                                // Uses the order's MapToTrans, the comma-joined
                                                                                // transaction list stored when the payment was made.
                                                                                string reconciliationStatus = Global.getInstance("").reconcileStandingOrder(standingOrders[i].MapToTrans);
                                                                                // Success is any reply ending in SUCCESS after
                                                                                // trimming and upper-casing.
                                                                                if (reconciliationStatus.ToUpper().Trim().EndsWith("SUCCESS"))
                                                                                {
                                                                                    //GENERATE AND SEND REPORTS
                                                                                    string reportStatus = "";
                                                                                    // Report data is fetched by payment id; none means
                                                                                    // no report.
                                                                                    List<Model.SOPaymentDetail> sOPaymentsFilterByPID = Global.getInstance("").getSOPaymentDetails(payId);
                                                                                    if (sOPaymentsFilterByPID != null && sOPaymentsFilterByPID.Count > 0)
                                                                                    {
                                                                                        // A null, empty or error path means the report could
                                                                                        // not be generated.
                                                                                        string reportFilePath = Global.getInstance("").generateRdlcReport(sOPaymentsFilterByPID);
                                                                                        if (!string.IsNullOrEmpty(reportFilePath) && !reportFilePath.ToLower().Equals("error"))
                                                                                        {
                                                                                            string SORecipient = "";
                                                                                            // sendEmailToMerchant chooses between the merchant's
                                                                                            // email from the first detail row and a fixed
                                                                                            // recipient.
                                                                                            if (Global.getInstance("").sendEmailToMerchant)
                                                                                            {
                                                                                                SORecipient = sOPaymentsFilterByPID[0].MerchantEmail;
                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                SORecipient = "so.reports@mail.example";
                                                                                            }
                                                                                            // Two attachment names built from the first row's
                                                                                            // SOReference and joined by a comma. For example,
                                                                                            // SO123 gives SO123_Report.pdf,SO123_Report.xls.
                                                                                            string reportPath = sOPaymentsFilterByPID[0].SOReference + "_Report.pdf," + sOPaymentsFilterByPID[0].SOReference + "_Report.xls";

                                                                                            // Sent with an empty body; the generated report path
                                                                                            // and the attachment names are passed separately.
                                                                                            bool isSent = Global.getInstance("").SendNewMailReport(SORecipient, "Merchant Standing Order Payment Report", "", reportFilePath, reportPath);

                                                                                            // Report problems only change reportStatus; the
                                                                                            // order stays reconciled either way.
                                                                                            if (isSent)
                                                                                            {
                                                                                                reportStatus = "Sent";

                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                reportStatus = "Report Generated but couldnt send it by email";
                                                                                            }
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            // The report file could not be produced.
                                                                                            reportStatus = "Couldnt generate rdlc Report";
                                                                                        }
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        // No payment details were found for this payment id.
                                                                                        reportStatus = "Couldnt get SOPAymentDetails";
                                                                                    }

                                                                                    // One success line per reconciled order, with the
                                                                                    // report outcome.
                                                                                    Global.getInstance("").Log("RecPROCESS", "SUCCESS", "SO " + standingOrders[i].PaymentId + " reconciled, Report Status : " + reportStatus, DateTime.Now);

                                                                                }
                                                                                else
                                                                                {
                                                                                    // A reply not ending in SUCCESS is only logged, with
                                                                                    // its text.
                                                                                    Global.getInstance("").Log("RecPROCESS", "WARNING", "SO " + standingOrders[i].PaymentId + " reconciliationStatus: " + reconciliationStatus, DateTime.Now);
                                                                                }
                                                                                break;


                                                                            // Cancelled and failed orders share one path.
                                                                            case "CANCELLED":
                                                                            case "FAILED":
                                                                                Global.getInstance("").Log("RecPROCESS", "WARNING", "SO " + standingOrders[i].PaymentId + " status is  : " + webApiResponse.PaymentStatus, DateTime.Now);
                                                                                // Adds this order's unique number to the alert list.
                                                                                SOUNsInError += (standingOrders[i].SOUniqueNumber + ",");
                                                                                break;

                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        // The status was not saved, so this order gets no
                                                                        // further handling this run.
                                                                        Global.getInstance("").Log("RecPROCESS", "ERROR", "payment Id : " + standingOrders[i].PaymentId + ", Couldnt Update Payment Status -This transaction will not be reconciled", DateTime.Now);
                                                                    }

                                                                }
                                                                else
                                                                {
                                                                    // Logs the raw status the API returned.
                                                                    Global.getInstance("").Log("RecPROCESS", "ERROR", "payment Id : " + standingOrders[i].PaymentId + ",GETPaymentByID API returned unknown status : " + webApiResponse.PaymentStatus, DateTime.Now);
                                                                }

                                                            }
                                                            else
                                                            {
                                                                // The status is logged even though it is empty.
                                                                Global.getInstance("").Log("RecPROCESS", "ERROR", "payment Id : " + standingOrders[i].PaymentId + ",GETPaymentByID API returned empty payment status : " + webApiResponse.PaymentStatus, DateTime.Now);
                                                            }
                                                        }
                                                        catch (Exception ex1)
                                                        {
                                                            // Parse failures and null replies are logged per
                                                            // order with the payment id.
                                                            Global.getInstance("").Log("RecPROCESS", "ERROR", "GetPayment response not parsable, payment Id : " + standingOrders[i].PaymentId + ", Exception Message: " + ex1.Message, DateTime.Now);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // This order is skipped for lack of a token and
                                                        // polled again next tick.
                                                        Global.getInstance("").Log("RecPROCESS", "ERROR", "Token Null - SO  : " + standingOrders[i].PaymentId, DateTime.Now);
                                                    }
                                                }
                                                // One SMS per poll covers all cancelled or failed
                                                // orders.
                                                if (!string.IsNullOrEmpty(SOUNsInError))
                                                {
                                                    // The trailing comma is trimmed before sending, so
                                                    // the message lists the unique numbers cleanly.
                                                    Global.getInstance("").SendDirectSMS(Global.getInstance("").mobileNbrsToAlert, "SOUN : " + SOUNsInError.TrimEnd(',') + " failed execution");
                                                }

                                            }
                                            else
                                            {
                                                // No pending orders is a normal outcome; the
                                                // configured Rec delay stays.
                                                errorOccured = false;
                                                Global.getInstance("").Log("RecPROCESS", "WARNING", "StandingOrders list empty or null", DateTime.Now);
                                            }
                                        }
                                        else
                                        {
                                            // Missing utilities stop the poll before any order is
                                            // read.
                                            errorOccured = true;
                                            errorMessage = "Couldn't get utilities from DB";
                                        }
                                    }
                                    else {
                                        // A missing production flag stops the poll.
                                        errorOccured = true;
                                        errorMessage = "Couldn't check if service is on production from DB";
                                    }

                                }
                                else{
                                    // A missing account list stops the poll.
                                    errorOccured = true;
                                    errorMessage = "Couldn't get sys accounts from DB";
                                    }                                
                            }
                            else{
                                // A missing SMS config stops the poll.
                                errorOccured = true;
                                errorMessage = "Couldn't get sms config from DB";
                            }
                        }
                        else
                        {
                            // A missing sys config stops the poll at the first step.
                            errorOccured = true;
                            errorMessage = "Couldn't get sys config from DB";
                        }
                        // Any failed settings step switches the next wait to the default Rec
                        // delay.
                        if (errorOccured)
                        {
                            Global.getInstance("").Log("RecPROCESS", "ERROR", errorMessage, DateTime.Now);
                            // Overrides the configured Rec delay set at the start of the run.
                            RecTimer.Interval = Global.getInstance("").defaultRecTimerDelay;
                        }
                        else
                        {
                            errorOccured = false;
                        }


                    }
                    // Logged on every path past the config gate.
                    Global.getInstance("").Log("RecPROCESS", "OUT", "isProcessON = " + isProcessON + " NEXT TICK = " + (RecTimerTick + 1) + " IN " + RecTimer.Interval + " ms", DateTime.Now);
                    // Re-enabled here; finally sets it again.
                    RecTimer.Enabled = true;
                }
                else
                {
                    // Failed config read falls back to the default delay.
                    RecTimer.Interval = Global.getInstance("").defaultRecTimerDelay;
                    Global.getInstance("").Log("RecPROCESS", "ERROR", "Couldnt get so configuration-Didnt Run The Service  NEXT TICK = " + (RecTimerTick + 1) + " IN " + RecTimer.Interval + " ms", DateTime.Now);
                    RecTimer.Enabled = true;
                }

            }
            catch (Exception ex)
            {

                // Any exception outside the inner try falls back to the default delay.
                RecTimer.Interval = Global.getInstance("").defaultRecTimerDelay;
                Global.getInstance("").Log("RecPROCESS", "ERROR", "Exception Message : " + ex.Message, DateTime.Now);
                RecTimer.Enabled = true;
            }
            finally
            {
                // Runs after every path, so the reconciliation loop is always re-enabled.
                RecTimer.Enabled = true;
            }

        }

        /// <summary>
        /// Logs the starting delays, then enables the four timers; each first run comes one default
        /// delay later. The timers are enabled only after the log calls inside the same try, so an
        /// exception from any log call leaves every timer disabled and is only logged.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {            
                // One start line per loop, each logged through that loop's own key.
                Global.getInstance("true").Log("START", "EOBDSTART", "initialEOBDTimerDelay = " + Global.getInstance("true").defaultEOBDTimerDelay, DateTime.Now);
                Global.getInstance("false").Log("START", "RTSTART", "initialRTTimerDelay = " + Global.getInstance("false").defaultRTTimerDelay, DateTime.Now);
                Global.getInstance("").Log("START", "RecSTART", "initialRecTimerDelay = " + Global.getInstance("").defaultRecTimerDelay, DateTime.Now);
                Global.getInstance("EOW").Log("START", "EOWSTART", "initialEOWTimerDelay = " + Global.getInstance("").defaultEOWTimerDelay, DateTime.Now);
                // Enabling starts each timer's countdown from its default delay.
                EOBDTimer.Enabled = true;
                RTTimer.Enabled = true;
                RecTimer.Enabled = true;
                EOWTimer.Enabled = true;

            }
            catch (Exception ex)
            {
                Global.getInstance("").Log("Error", "error", "Description : " + ex.Message, DateTime.Now);

            }
        }

        /// <summary>
        /// Logs how many runs each loop made, then disables the four timers so no further Elapsed
        /// events are raised.
        /// </summary>
        protected override void OnStop()
        {
            // The tick counts come from the per-loop counters incremented at the start of each
            // run.
            Global.getInstance("true").Log("STOP", "EOBDSTOP", "EOBDTicks = " + EOBDTimerTick, DateTime.Now);
            Global.getInstance("false").Log("STOP", "RTSTOP", "RTTicks = " + RTTimerTick, DateTime.Now);
            Global.getInstance("").Log("STOP", "RecSTOP", "RecTicks = " + RecTimerTick, DateTime.Now);
            Global.getInstance("EOW").Log("STOP", "EOWSTOP", "EOWTicks = " + EOWTimerTick, DateTime.Now);

            // Only new events are stopped.
            EOBDTimer.Enabled = false;
            RTTimer.Enabled = false;
            RecTimer.Enabled = false;
            EOWTimer.Enabled = false;
        }

        /// <summary>
        /// Standard dispose pattern: managed components are released only when disposing is true,
        /// then the base class cleans up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components is null only if InitializeComponent never ran.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Always called, whichever branch ran above.
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the component container and sets the service name, which must match the name the
        /// service is installed under.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "elriDor";
        }

    }
}
