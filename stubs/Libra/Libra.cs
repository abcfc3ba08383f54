// Stand-in for the game libra.exe, which Play starts: a window that says so and shows its folder.
using System;
using System.Drawing;
using System.Windows.Forms;

static class Libra {
    [STAThread]
    static void Main() {
        Form form = new Form { Text = "Libra", ClientSize = new Size(480, 80), StartPosition = FormStartPosition.CenterScreen };
        form.Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
            Text = "Aici ar rula jocul Libra (inlocuitor).\nPornit din: " + Environment.CurrentDirectory });
        Application.Run(form);
    }
}
