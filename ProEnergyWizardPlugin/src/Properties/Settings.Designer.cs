namespace ProEnergyWizardPlugin.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.1.0.0")]
    public sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.SettingsBase.Synchronized(new Settings())));
        private Settings() : 
                base(((global::System.ComponentModel.IComponent)(new Utilities.ApplicationSettingsHelper.ConfigurationFileApplicationSettings(global::System.Reflection.Assembly.GetExecutingAssembly(), typeof(Settings))))) {
        }
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Driver Section")]
        public string DriverSection {
            get {
                return ((string)(this["DriverSection"]));
            }
            set {
                this["DriverSection"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Alarm Section")]
        public string AlarmSection {
            get {
                return ((string)(this["AlarmSection"]));
            }
            set {
                this["AlarmSection"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Screen Section")]
        public string ScreenSection {
            get {
                return ((string)(this["ScreenSection"]));
            }
            set {
                this["ScreenSection"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Screen Number")]
        public string ScreenNumber {
            get {
                return ((string)(this["ScreenNumber"]));
            }
            set {
                this["ScreenNumber"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("900")]
        public int DBTimeOut {
            get {
                return ((int)(this["DBTimeOut"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("EnergyResources")]
        public string ResourceFilesRootFolder {
            get {
                return ((string)(this["ResourceFilesRootFolder"]));
            }
            set {
                this["ResourceFilesRootFolder"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("EnergyResources\\\\Images")]
        public string ImagesRootFolder {
            get {
                return ((string)(this["ImagesRootFolder"]));
            }
            set {
                this["ImagesRootFolder"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(".compiled.Settings,.compiled.Settings.bin,.compiled.baml,.compiled")]
        public string ExtensionsToDelete {
            get {
                return ((string)(this["ExtensionsToDelete"]));
            }
            set {
                this["ExtensionsToDelete"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0.07")]
        public float BytePerRecord {
            get {
                return ((float)(this["BytePerRecord"]));
            }
            set {
                this["BytePerRecord"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0.35")]
        public float HistorianBytePerRecord {
            get {
                return ((float)(this["HistorianBytePerRecord"]));
            }
            set {
                this["HistorianBytePerRecord"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("ScriptEnergy.txt")]
        public string ScriptName {
            get {
                return ((string)(this["ScriptName"]));
            }
            set {
                this["ScriptName"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("ScriptCalc.txt")]
        public string ScriptCalcName {
            get {
                return ((string)(this["ScriptCalcName"]));
            }
            set {
                this["ScriptCalcName"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("EnergyResources\\\\Scripts")]
        public string ScriptFolder {
            get {
                return ((string)(this["ScriptFolder"]));
            }
            set {
                this["ScriptFolder"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("EnergyResources\\\\Strings")]
        public string StringsFolder {
            get {
                return ((string)(this["StringsFolder"]));
            }
            set {
                this["StringsFolder"] = value;
            }
        }
    }
}
