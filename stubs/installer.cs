// Stand-in for the Radio Go installer that Help, Check for updates downloads: stubs/server.py serves
// it as the newer version's setup file. Under Mono, Radio Go starts it like any program; it only
// says where it was started from, in a window and on its output.
using System;
using System.Windows.Forms;

class Installer
{
    static void Main()
    {
        string text = "Radio Go setup (stand-in).\n\nThe update was downloaded to\n" + typeof(Installer).Assembly.Location +
                      "\nand started. The real installer would now replace Radio Go and open it again.";
        Console.WriteLine(text);
        MessageBox.Show(text, "Radio Go setup");
    }
}
