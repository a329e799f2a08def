using System.Windows.Controls;

namespace ProEnergyWizardPlugin
{
    /// <summary>
    /// Pairs a progress message with a WKSts value so a background worker can report both in one
    /// object.
    /// </summary>
    public class WorkerStatus
    {
        public string StatusMessage;
        public WKSts wS;
        public WorkerStatus(string nstsm, WKSts nws)
        {
            this.StatusMessage = nstsm;
            this.wS = nws;
        }
    }
}  
