using System.Windows.Controls;

namespace ProEnergyWizardPlugin
{
    /// <summary>
    /// Pairs a progress message with a WKStsTg value for tag-processing progress reports.
    /// </summary>
    public class WorkerStatusTag
    {
        public string StatusMessage;
        public WKStsTg wS;
        public WorkerStatusTag(string nstsm, WKStsTg nws)
        {
            this.StatusMessage = nstsm;
            this.wS = nws;
        }
    }
}  
