/*
 * Carries scheduling settings: four integer delays, a minutes value and an auto-switch flag, plus
 * the EOW, EOBD and external-transfer times, the EOW day and a contact number, all kept as
 * unparsed strings.
 */
namespace elriDor.Model
{
    public class SOExec_Config
    {
        public int srv_RTMsTimeDelay { get; set; }
        public int srv_EOWMsTimeDelay { get; set; }
        public int srv_EOBDMsTimeDelay { get; set; }
        public int srv_RecMsTimeDelay { get; set; }
        public int srv_minutesToNotifyMaintenance { get; set; }
        public bool srv_autoSwitch { get; set; }
        public string EOWTime { get; set; }
        public string EOBDTime { get; set; }
        public string EOWDay { get; set; }
        public string ExtTrsfTime { get; set; }
        public string ContactPhoneNumber { get; set; }
    }
}
