/*
 * Pairs a status message with a WKStsTg value; the constructor sets both, and they stay open to
 * change as public fields.
 */
using System.Windows.Controls;

namespace ProEnergyWizardPlugin
{
    public class WorkerStatusTag
    {
        public string StatusMessage;
        public WKStsTg Status;
        public WorkerStatusTag(string statusMessage, WKStsTg status)
        {
            this.StatusMessage = statusMessage;
            this.Status = status;
        }
    }
}  
