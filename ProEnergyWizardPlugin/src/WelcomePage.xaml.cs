/*
 * WPF user control whose constructor only builds its XAML-defined content.
 */
namespace ProEnergyWizardPlugin {
    
    
    /// <summary>
    /// WelcomePage
    /// </summary>
    public partial class WelcomePage : System.Windows.Controls.UserControl {

        public WelcomePage() {
            // Loads the paired XAML markup; named elements exist only afterward.
            InitializeComponent();
        }
    }
}
