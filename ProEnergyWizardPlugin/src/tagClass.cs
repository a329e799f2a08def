/*
 * Settable data record for a tag, holding several name strings, its folder both as a name and as a
 * UFUAFolder object, an oID number and a useShared flag.
 */
using UFUAModel;

namespace ProEnergyWizardPlugin
{
    public class tagClass
    {
        public string tagFullName { get; set; }
        public string tagName { get; set; }
        public string prototypeName { get; set; }
        public string folderName { get; set; }
        public UFUAFolder folder { get; set; }
        public int oID { get; set; }
        public bool useShared { get; set; }
    }
}
