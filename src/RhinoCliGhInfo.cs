/*
 * Supplies Grasshopper with this assembly's display metadata and, during priority loading,
 * installs the canvas button before returning the instruction that lets loading go on.
 */
using Grasshopper.Kernel;
using System.Drawing;

namespace RhinoCLI.Grasshopper
{
    public sealed class RhinoCliAssemblyInfo : GH_AssemblyInfo
    {
        public override string Name => "RhinoCLI";
        public override string Description => "AI assistant entrypoint for Rhino and Grasshopper.";
        public override string AuthorName => "RhinoCLI";
        public override string AuthorContact => "";
        public override Bitmap Icon => null;
    }

    public sealed class RhinoCliAssemblyPriority : GH_AssemblyPriority
    {
        public override GH_LoadingInstruction PriorityLoad()
        {
            // The button is installed here, in the priority-load hook, and Proceed is returned
            // afterwards so Grasshopper keeps loading this assembly.
            RhinoCliCanvasButton.Install();
            return GH_LoadingInstruction.Proceed;
        }
    }
}
