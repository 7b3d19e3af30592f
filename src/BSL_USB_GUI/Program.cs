/*
 * Entry point that runs the DownloadView window on a single-threaded apartment thread.
 */
using System;
using System.Windows.Forms;

namespace BSL_USB_GUI {

    static class Program {

        [STAThread]
        static void Main() {
            Application.Run(new DownloadView());
        }

    }

}
