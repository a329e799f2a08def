/*
 * Runs the project wizard: a DevExpress NavBar holds the step pages in its groups, a header shows
 * the step titles, and a footer raises Next, Prev, Cancel, Finish and Help events. Each footer
 * move first saves the active page's dirty data, then sets the header, the footer and the selected
 * group to the same index. Cancel and Finish close the hosting window by setting its DialogResult.
 * The active group's content is always cast to StepBase, whose CanExecuteNext and CanCancel flags
 * decide whether Next moves and whether Cancel closes. ButtonCommand wraps a delegate as an
 * ICommand, and MyCommands uses it to close a window passed as the parameter.
 */
using DevExpress.Xpf.NavBar;
using Utilities;
using Utilities.WPF;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace ProEnergyWizardPlugin
{
    /// <summary>
    /// Interaction logic for ProjectWizardUI.xaml
    /// </summary>
    public partial class ProjectWizardUI
    {
        public Uri ProjectUri;
        public WizardSettings.ProjectViewModel ProjectView;
        public ProjectWizardUI()
        {
            InitializeComponent();
            // Setup runs once per load: bLoaded stops a repeated Loaded event from redoing it, and
            // the Unloaded handler clears the flag so a later load applies the skin and header
            // again.
            Loaded += (o, e) =>
            {
                if (!bLoaded)
                {
                    bLoaded = true;
                    // Set the current skin
                    var skin = ApplicationPropertiesHelper.GetProperty<string>("CurrentSkin");
                    WPFUtilities.ThemeHelper.SetTheme(this, skin);


                    // Set headerControl properties
                    headerControl.HeaderTitle = Properties.Resources.PluginTitle + " " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
                    // The same title list also serves as the header tooltips.
                    headerControl.StepTitles = StepTitles;
                    headerControl.StepTooltips = StepTitles;
                    headerControl.MinWidth = 650;
                    headerControl.MinHeight = 85;
                    headerControl.Image = SharedResources.Helpers.ResourceManager.GetCommonImage("WizardPlugins", "WPProEnergyWizardPlugin", false);
                    // Both controls get the last index as StepNumber, so nine titles give 8.
                    footerControl.StepNumber = headerControl.StepNumber = StepTitles.Count - 1;


                }

            };
            Unloaded += (o, e) =>
            {
                if (bLoaded)
                {
                    bLoaded = false;
                }
            };
        }
        private bool bLoaded = false;

        /// <summary>
        /// Reads the flag from the page in the active group, so each page decides whether the
        /// wizard can be cancelled.
        /// </summary>
        public bool CanCancel { get => ((StepBase)wizardControl.ActiveGroup.Content).CanCancel; }

        /// <summary>
        /// Called by CreateNewProject once the dialog has closed and the pages have run: the pages
        /// leave their groups, the connection Step2 shares is closed, and the idle pooled
        /// connections to the wizard's database are dropped.
        /// </summary>
        public void Dispose()
        {
            foreach (NavBarGroup group in wizardControl.Groups)
                group.Content = null;
            Step2.sqlConn?.Dispose();
            // ClearPool only needs a connection object with the same string to find its pool; this
            // one is never opened and is disposed straight after.
            if (!string.IsNullOrEmpty(Step2.connectionString))
                using (var pooled = new System.Data.SqlClient.SqlConnection(Step2.connectionString))
                    System.Data.SqlClient.SqlConnection.ClearPool(pooled);
        }

        /// <summary>
        /// Header and footer steps are set from the NavBar group index, so a title's position in
        /// this list is what ties it to a page; the resource names do not follow that order, and
        /// Step6 comes fourth.
        /// </summary>
        List<string> StepTitles = new List<string>() {  Properties.Resources.Step1
                                                                , Properties.Resources.Step2
                                                                , Properties.Resources.Step3
                                                                , Properties.Resources.Step6
                                                                , Properties.Resources.Step4
                                                                , Properties.Resources.Step4_5
                                                                , Properties.Resources.Step5
                                                                , Properties.Resources.Step6_5
                                                                , Properties.Resources.End};
        #region Events of the main control (Header, Footer)
        private void footerControl_Next(object sender, System.EventArgs e)
        {
            // The save result is not checked. Setting HasDirtyData to true also clears
            // CanExecuteNext, so a dirty page only advances if CanExecuteNext has been set true
            // again since then.
            if (((StepBase)wizardControl.ActiveGroup.Content).HasDirtyData)
            {
                ((StepBase)wizardControl.ActiveGroup.Content).SaveDirtyData();
            }

            if (((StepBase)wizardControl.ActiveGroup.Content).CanExecuteNext)
            {
                try
                {
                    int index = wizardControl.Groups.IndexOf(wizardControl.ActiveGroup);
                    // Clamped to the last group: with nine groups, Next on index 8 stays on 8 and
                    // just reselects it.
                    int nextindex = ((index + 1) < wizardControl.Groups.Count) ? index + 1 : wizardControl.Groups.Count - 1;
                    NavBarGroup nextstep = wizardControl.Groups[nextindex];

                    // Set header and footer properties
                    headerControl.SelectedStep = nextindex;
                    footerControl.SelectedStep =nextindex;
                    wizardControl.SelectedGroup = nextstep;
                }
                catch (System.Exception ex)
                {
                    // Any exception during the move is shown as an error and is not rethrown.
                    ProEnergyWizardPlugin.ComponentService.ProEnergyWizardPluginComponent.ShowError(ex.Message);
                }
            }
        }
        private void footerControl_Prev(object sender, System.EventArgs e)
        {
            // Prev saves dirty data in the same way as Next but checks no page flag before moving.
            if (((StepBase)wizardControl.ActiveGroup.Content).HasDirtyData)
            {
                ((StepBase)wizardControl.ActiveGroup.Content).SaveDirtyData();
            }

            try
            {

                var index = wizardControl.Groups.IndexOf(wizardControl.ActiveGroup);
                // Clamped at zero, so Prev on the first page reselects index 0.
                var prevIndex = (index - 1 >= 0) ? index - 1 : 0;
                var prevstep = wizardControl.Groups[prevIndex];

                // Set header and footer properties
                headerControl.SelectedStep = prevIndex;
                footerControl.SelectedStep = prevIndex;
                wizardControl.SelectedGroup = prevstep;
            }
            catch (System.Exception ex)
            {
                ProEnergyWizardPlugin.ComponentService.ProEnergyWizardPluginComponent.ShowError(ex.Message);
            }
        }
        private void footerControl_Cancel(object sender, System.EventArgs e)
        {
            // Cancel only closes when the active page allows it; if there is no parent Window,
            // nothing happens.
            if (((StepBase)wizardControl.ActiveGroup.Content).CanCancel)
            {
                var win = this.FindParent<Window>();
                if (null == win)
                    return;
                // Setting DialogResult on a window shown with ShowDialog closes it and returns the
                // value to the caller.
                win.DialogResult = false;
            }
        }
        private void footerControl_Finish(object sender, System.EventArgs e)
        {
            // Finish closes with true whatever the active page's flags are.
            var win = this.FindParent<Window>();
            if (null == win)
                return;
            win.DialogResult = true;
        }
        private void footerControl_Help(object sender, System.EventArgs e)
        {
            // Without a ProjectView or a help provider, Help does nothing.
            HelpProvider.ComponentService.IHelpProvider helpProvider = ProEnergyWizardPlugin.ComponentService.ProEnergyWizardPluginComponent.ProjectView?.helpProvider;
            helpProvider?.OpenDialogHelpPage("ProEnergyWizard", true, true);            
        }

        #endregion


        private void finishButton_Click(object sender, RoutedEventArgs e)
        {
            var win = this.FindParent<Window>();
            if (null == win)
                return;
            win.DialogResult = true; //set to true always to close the wizard
        }
        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Unlike footerControl_Cancel, this button closes without asking the active page's
            // CanCancel.
            var win = this.FindParent<Window>();
            if (null == win)
                return;
            win.DialogResult = false;
        }
    }
    public class MyCommands
    {

        /// <summary>
        /// The command parameter must be the Window to close; any other object fails the cast.
        /// </summary>
        public static readonly ICommand CloseCommand = new ButtonCommand(o => ((Window)o).Close());
    }

    /// <summary>
    /// Wraps a required execute delegate and an optional predicate as an ICommand.
    /// </summary>
    public class ButtonCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public ButtonCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        public ButtonCommand(Action<object> execute, Predicate<object> canExecute)
        {
            if (execute == null)
                throw new ArgumentException("execute");

            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            // With no predicate, the command is always enabled.
            return _canExecute == null || _canExecute(parameter);
        }

        //Event should be hooked up to CommandManager.RequerySuggested, but in this 
        //case using CommandManager would be overkill for no reason.
        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

    }

}
