/*
 * Declares a plain record of entry fields and starts the Windows Forms application, running
 * MainForm until that window closes.
 */
using System.Windows.Forms;

namespace ClipSyncProApp {
    public sealed class ClipEntry {
        public string Id, Content, Category, CreatedAt;
        public bool Encrypted;
        public string CipherPayload;
    }

    public static class Program {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for COM-based features such as the
        /// clipboard and drag-and-drop.
        /// </summary>
        [System.STAThread]
        public static void Main() {
            Application.EnableVisualStyles();
            // Must run before any window is created, or the call throws.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
