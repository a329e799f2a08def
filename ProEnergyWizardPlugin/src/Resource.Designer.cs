namespace ProEnergyWizardPlugin
{
    [System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    public class Resource
    {
        private static System.Resources.ResourceManager resourceMan;
        private static System.Globalization.CultureInfo resourceCulture;

        internal Resource()
        {
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    System.Resources.ResourceManager manager = new System.Resources.ResourceManager("ProEnergyWizardPlugin.Resource", typeof(Resource).Assembly);
                    resourceMan = manager;
                }
                return resourceMan;
            }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        public static string CancelBtn
        {
            get { return ResourceManager.GetString("CancelBtn", resourceCulture); }
        }

        public static string FinishBtn
        {
            get { return ResourceManager.GetString("FinishBtn", resourceCulture); }
        }

        public static string NextBtn
        {
            get { return ResourceManager.GetString("NextBtn", resourceCulture); }
        }

        public static string PluginTitle
        {
            get { return ResourceManager.GetString("PluginTitle", resourceCulture); }
        }

        public static string PreviousBtn
        {
            get { return ResourceManager.GetString("PreviousBtn", resourceCulture); }
        }

        public static string Step1
        {
            get { return ResourceManager.GetString("Step1", resourceCulture); }
        }

        public static string Step1Comment
        {
            get { return ResourceManager.GetString("Step1Comment", resourceCulture); }
        }

        public static string Step1Title
        {
            get { return ResourceManager.GetString("Step1Title", resourceCulture); }
        }

        public static string Step2
        {
            get { return ResourceManager.GetString("Step2", resourceCulture); }
        }

        public static string Step2Comment
        {
            get { return ResourceManager.GetString("Step2Comment", resourceCulture); }
        }

        public static string ToCancel
        {
            get { return ResourceManager.GetString("ToCancel", resourceCulture); }
        }

        public static string ToFinish
        {
            get { return ResourceManager.GetString("ToFinish", resourceCulture); }
        }
    }
}
