// Stand-in for the IDE's new-project wizard assembly (UFProjectWizard): the interface a wizard
// plug-in implements, as the wizard plug-in implements it.
using System;
using System.Windows;

namespace UFProjectWizard.ComponentService
{
    /// <summary>
    /// A plug-in of the IDE's new-project wizard. CreateNewProject returns the project to open,
    /// or null when the user cancelled or the plug-in failed.
    /// </summary>
    public interface IUFProjectWizardPlugin
    {
        Uri CreateNewProject(Uri current, Window parent, object projectview);

        bool IsStartable { get; }
    }
}
