/*
 * Entry point: runs a QuetzalWindow under the STA threading Windows Forms needs.
 */
using System;
using System.Windows.Forms;

static class Start
{
    [STAThread]
    static void Main()
    {
        Application.Run(new QuetzalWindow(null));
    }
}
