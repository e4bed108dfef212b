// A plain stand-in for the helper program that the launcher starts. The real helper is another
// program's build and can't be had, so this one only shows a window that says what it is.
using System;
using System.Windows.Forms;
internal static class Helper {
    [STAThread]
    private static void Main() {
        Form window = new Form { Text = "blue-star-helper", Width = 480, Height = 160 };
        window.Controls.Add(new Label { Text = "This window stands in for the helper program that the launcher starts.", Dock = DockStyle.Fill });
        // The program ends when the window is closed.
        Application.Run(window);
    }
}
