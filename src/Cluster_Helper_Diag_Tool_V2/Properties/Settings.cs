namespace Cluster_Helper_Diag_Tool_V2.Properties {
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11.0.0.0")]
    internal sealed partial class Settings {
        
        /// <summary>
        /// Parameterless constructor kept so the generated Settings partial can create its
        /// synchronized default instance.
        /// </summary>
        public Settings() {
        }
    }
}
