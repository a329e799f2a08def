/*
 * Pairs a status message with a WKSts value; the constructor sets both, and they stay open to
 * change as public fields.
 */
using System.Windows.Controls;

namespace ProEnergyWizardPlugin
{
    public class WorkerStatus
    {
        public string StatusMessage;
        public WKSts Status;
        public WorkerStatus(string statusMessage, WKSts status)
        {
            this.StatusMessage = statusMessage;
            this.Status = status;
        }
    }
}  
