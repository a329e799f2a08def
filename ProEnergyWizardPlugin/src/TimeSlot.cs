/*
 * Settable data record for a time slot, holding its current cost and threshold beside a new cost,
 * that cost's start date kept as a string, and a flag for whether the new cost may be edited.
 */
namespace ProEnergyWizardPlugin
{
    public class TimeSlot
    {
        public int TimeSlotID { get; set; }
        public string TimeSlotName { get; set; }
        public double TimeSlotCost { get; set;  }
        public string TimeSlotUMis { get; set; }
        public double TimeSlotThreshold { get; set; }
        public double TimeSlotNewCost { get; set; }
        public string TimeSlotNewCostStartDate { get; set; }
        public bool NewCostEditable { get; set; }
    }
}
