using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;

namespace RhinoCLI.Grasshopper.Example
{
    /// <summary>
    /// Does Grasshopper's part in loading the plug-in: a window with one canvas, then PriorityLoad.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            using (Form form = new Form { Text = new RhinoCliAssemblyInfo().Name, ClientSize = new Size(900, 600) })
            {
                // The form disposes the canvas when it closes.
                form.Controls.Add(new GH_Canvas { Dock = DockStyle.Fill, BackColor = Color.FromArgb(212, 212, 212) });
                new RhinoCliAssemblyPriority().PriorityLoad();
                Application.Run(form);
            }
        }
    }
}
