/*
 * Holds the name of a measure unit in one read-write property backed by a private field.
 */
namespace ProEnergyWizardPlugin
{
    public class MeasureUnit
    {
        private string _muName;
        public string MUName
        {
            get
            {
                return _muName;
            }
            set
            {
                _muName = value;
            }
        }
    }
}
