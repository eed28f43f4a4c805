// Stand-in for the hotel client (CalviTor.exe) and its uninstaller (uninstall.exe): separate programs that the
// installer only carries. It opens a small window that says so and shows the file it runs as and its arguments.
using System;
using System.Windows.Forms;

internal static class StandIn
{
    [STAThread]
    static void Main(string[] argv)
    {
        Application.Run(new Form {
            Text = "Stand-in",
            Controls = { new Label { Dock = DockStyle.Fill, Text = "Stand-in for the program installed as:\n"
                + Application.ExecutablePath + "\nArguments: " + string.Join(" ", argv) } }
        });
    }
}
