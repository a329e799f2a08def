/*
 * Holds a day label and twenty-four boolean flags indexed 0 to 23, with no logic of its own; any
 * meaning comes from the code that fills and reads it.
 */
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows;
using System.Data.SqlClient;

namespace ProEnergyWizardPlugin
{
    public class WorkDay
    {
        /// <summary>
        /// Free text; the class puts no rule on its value.
        /// </summary>
        public string WHDay { get; set; }
        /// <summary>
        /// First of the flags WH0 to WH23, each false on a new instance.
        /// </summary>
        public bool WH0 { get; set; }
        public bool WH1 { get; set; }
        public bool WH2 { get; set; }
        public bool WH3 { get; set; }
        public bool WH4 { get; set; }
        public bool WH5 { get; set; }
        public bool WH6 { get; set; }
        public bool WH7 { get; set; }
        public bool WH8 { get; set; }
        public bool WH9 { get; set; }
        public bool WH10 { get; set; }
        public bool WH11 { get; set; }
        public bool WH12 { get; set; }
        public bool WH13 { get; set; }
        public bool WH14 { get; set; }
        public bool WH15 { get; set; }
        public bool WH16 { get; set; }
        public bool WH17 { get; set; }
        public bool WH18 { get; set; }
        public bool WH19 { get; set; }
        public bool WH20 { get; set; }
        public bool WH21 { get; set; }
        public bool WH22 { get; set; }
        public bool WH23 { get; set; }
    }
}
