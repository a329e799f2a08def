// Stand-in for the IDE's message box service assembly (UIMsgBoxAlertService): the answer and icon
// values of its dialogs that the wizard plug-in uses.
namespace UIMsgBoxAlertService.ComponentService
{
    public enum CustomDialogResults
    {
        Yes,
        No
    }

    public enum CustomDialogIcons
    {
        Question,
        Help
    }
}
