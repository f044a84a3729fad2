using System.CodeDom.Compiler;
using System.Windows.Forms;
using System.Configuration;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Project_Veldevex.Properties
{
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.14.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DownloadPath
        {
            get
            {
                return ((string)(this["DownloadPath"]));
            }
            set
            {
                this["DownloadPath"] = value;
            }
        }
    }
}
