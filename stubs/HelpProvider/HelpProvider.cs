// Stand-in for the IDE's help assembly (HelpProvider): the help service the wizard plug-in calls.
namespace HelpProvider.ComponentService
{
    /// <summary>
    /// Opens the IDE's help on the page with the given name.
    /// </summary>
    public interface IHelpProvider
    {
        void OpenDialogHelpPage(string pageName, bool modal, bool showIndex);
    }
}
