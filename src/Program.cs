/*
 * Starts the desktop program with visual styles turned on and runs the main window until it
 * closes.
 */
using System;
using System.Windows.Forms;

namespace WelnoRio.Form6252
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainWindow());
        }
    }
}
