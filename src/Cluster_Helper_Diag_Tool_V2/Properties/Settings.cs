/*
 * Gives the application settings class an empty public constructor.
 */
namespace Cluster_Helper_Diag_Tool_V2.Properties {
    internal sealed partial class Settings {
        
        public Settings() {
        }
    }
}
