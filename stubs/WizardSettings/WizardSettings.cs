// Stand-in for the IDE's wizard settings assembly (WizardSettings): the project view the IDE hands
// to a wizard plug-in, with its message and help services, and the wizard's data model.
using System.Windows;
using HelpProvider.ComponentService;
using UIMsgBoxAlertService.ComponentService;
using WizardSettings.WizardService;

namespace WizardSettings
{
    /// <summary>
    /// What the IDE passes as the project view to CreateNewProject.
    /// </summary>
    public class ProjectViewModel
    {
        public IWizardUIService UIInterface { get; set; }

        public IHelpProvider helpProvider { get; set; }
    }

    /// <summary>
    /// Data context of a wizard's root control.
    /// </summary>
    public class ProjectWizardModel
    {
    }
}

namespace WizardSettings.WizardService
{
    /// <summary>
    /// The IDE's message boxes, shown over its main window.
    /// </summary>
    public interface IWizardUIService
    {
        void ShowError(string text);

        void ShowWarning(string text);

        void ShowInformation(string text);

        CustomDialogResults ShowYesNo(string text, CustomDialogIcons icon, Window owner);
    }
}
