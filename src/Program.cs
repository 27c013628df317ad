/*
 * Runs the Windows Forms message loop with a PelneZa form as main window.
 */
using System;
using System.Windows.Forms;

namespace DDC_Extented
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new PelneZa());
        }
    }
}
