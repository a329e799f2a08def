/*
 * Declares the completion contract for wizard pages and two status-code enums.
 */
namespace ProEnergyWizardPlugin
{
    internal interface IWizardElement
    {
        bool Execute();
    }

    public enum WKSts
    {
        wk_OK, wk_Err, wk_tabName
    }

    public enum WKStsTg
    {
        wk_OK, wk_Err
    }
}
