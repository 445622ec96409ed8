/*
 * Starts the Windows Forms message loop on an STA thread with visual styles enabled, showing
 * GuiForm until it closes.
 */
using System;
using System.Windows.Forms;

namespace Cluster_Helper_Diag_Tool_V2 {
    static class Program {
        /// <summary>
        /// Point d'entrée principal de l'application.
        /// </summary>
        [STAThread]
        static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new GuiForm());
        }
    }
}
