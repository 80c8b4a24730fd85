using System.Diagnostics;

namespace RhinoCLI.Grasshopper
{
    internal static class RhinoCliComponent
    {
        /// <summary>
        /// Starts the RhinoCLI assistant, the program rhinocli on PATH, as a process of its own.
        /// Without the shell, a console program started from Rhino gets a console of its own.
        /// </summary>
        internal static void OpenAssistant()
        {
            Process.Start(new ProcessStartInfo("rhinocli") { UseShellExecute = false });
        }
    }
}
