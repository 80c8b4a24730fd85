// Stand-in for Grasshopper: the loading types that a plug-in assembly overrides.
using System.Drawing;

namespace Grasshopper.Kernel
{
    public enum GH_LoadingInstruction
    {
        Proceed,
        Abort
    }

    public abstract class GH_AssemblyInfo
    {
        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract string AuthorName { get; }
        public abstract string AuthorContact { get; }
        public abstract Bitmap Icon { get; }
    }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }
}
