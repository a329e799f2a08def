namespace ProEnergyWizardPlugin
{
    /// <summary>
    /// One row of step6's week grid: Day names the day and TS0 to TS23 hold the name of the time
    /// slot in force in each hour of the day, numbered from 0.
    /// </summary>
    public class Calendar
    {
        /// <summary>
        /// slots holds the 24 hours' slot names in hour order.
        /// </summary>
        public Calendar(string day, string[] slots)
        {
            Day = day;
            TS0 = slots[0]; TS1 = slots[1]; TS2 = slots[2]; TS3 = slots[3]; TS4 = slots[4]; TS5 = slots[5];
            TS6 = slots[6]; TS7 = slots[7]; TS8 = slots[8]; TS9 = slots[9]; TS10 = slots[10]; TS11 = slots[11];
            TS12 = slots[12]; TS13 = slots[13]; TS14 = slots[14]; TS15 = slots[15]; TS16 = slots[16]; TS17 = slots[17];
            TS18 = slots[18]; TS19 = slots[19]; TS20 = slots[20]; TS21 = slots[21]; TS22 = slots[22]; TS23 = slots[23];
        }

        public string Day { get; set; }
        public string TS0 { get; set; }
        public string TS1 { get; set; }
        public string TS2 { get; set; }
        public string TS3 { get; set; }
        public string TS4 { get; set; }
        public string TS5 { get; set; }
        public string TS6 { get; set; }
        public string TS7 { get; set; }
        public string TS8 { get; set; }
        public string TS9 { get; set; }
        public string TS10 { get; set; }
        public string TS11 { get; set; }
        public string TS12 { get; set; }
        public string TS13 { get; set; }
        public string TS14 { get; set; }
        public string TS15 { get; set; }
        public string TS16 { get; set; }
        public string TS17 { get; set; }
        public string TS18 { get; set; }
        public string TS19 { get; set; }
        public string TS20 { get; set; }
        public string TS21 { get; set; }
        public string TS22 { get; set; }
        public string TS23 { get; set; }
    }
}
