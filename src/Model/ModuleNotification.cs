/*
 * Carries one notification: subject, body, module name, a DateTime and an integer priority, all
 * settable.
 */
using System;

namespace elriDor.Model
{
    public class ModuleNotification
    {
        public string subject { get; set; }
        public string body { get; set; }
        public string module_name { get; set; }
        public DateTime date { get; set; }
        public int priority { get; set; }
    }
}
