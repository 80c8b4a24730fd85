/*
 * Defines the pet's states and triggers, the picture, tooltip and minimum duration shown for each
 * state, and the rule that maps a state and a trigger to the next state. Next is a pure function
 * with no side effects. VisualFor reads a fixed table, and AssetPathForAssetFile places a picture
 * file beside the loaded assembly. The four mouse triggers get their own cases in Next. The
 * assistant triggers reach their state through a shared name, so a trigger and its state must be
 * spelled alike. No state is kept here beyond the read-only table.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RhinoCLI.Grasshopper
{
    /// <summary>
    /// Each value needs an entry in Visuals, because VisualFor indexes the table directly and
    /// throws KeyNotFoundException for a state that is missing; the table now has all sixteen.
    /// </summary>
    internal enum RhinoCliPetState
    {
        InitialSpawn,
        Idle,
        Hover,
        WaveWelcome,
        Opening,
        Thinking,
        ContinueReasoning,
        ToolCall,
        Success,
        Error,
        Happy,
        Dance,
        Sleeping,
        Hiding,
        Hidden,
        Minimized
    }

    /// <summary>
    /// Next's default case turns a trigger into the state with the same name, and the bridge
    /// matches the file's text against these names ignoring case, so renaming an assistant trigger
    /// changes both the mapping and what the assistant must write.
    /// </summary>
    internal enum RhinoCliPetTrigger
    {
        WelcomeMouseEnter,
        MouseEnter,
        MouseLeave,
        LeftClick,
        // The assistant's activity, read by RhinoCliPetRuntimeBridge. Each names the state it shows.
        Thinking,
        ContinueReasoning,
        ToolCall,
        Success,
        Error,
        Happy,
        Dance
    }

    /// <summary>
    /// Immutable: the three values are set once by the constructor and only read afterwards.
    /// </summary>
    internal sealed class RhinoCliPetVisual
    {
        public RhinoCliPetVisual(string assetFile, string tooltip, int minDurationMs)
        {
            AssetFile = assetFile;
            Tooltip = tooltip;
            MinDurationMs = minDurationMs;
        }

        public string AssetFile { get; }
        public string Tooltip { get; }
        public int MinDurationMs { get; }
    }

    internal static class RhinoCliPetStateMachine
    {
        // A positive MinDurationMs is how long a timed state plays before AdvanceTimedState moves on.
        private static readonly Dictionary<RhinoCliPetState, RhinoCliPetVisual> Visuals = new Dictionary<RhinoCliPetState, RhinoCliPetVisual>
        {
            { RhinoCliPetState.InitialSpawn, new RhinoCliPetVisual("spawn.png", "", 900) },
            { RhinoCliPetState.Idle, new RhinoCliPetVisual("idle.png", "Click to open RhinoCLI", 0) },
            { RhinoCliPetState.Hover, new RhinoCliPetVisual("hover.png", "Click to open RhinoCLI", 0) },
            { RhinoCliPetState.WaveWelcome, new RhinoCliPetVisual("wave.png", "Hi! Click to open RhinoCLI", 1600) },
            { RhinoCliPetState.Opening, new RhinoCliPetVisual("opening.png", "Opening RhinoCLI...", 1200) },
            { RhinoCliPetState.Thinking, new RhinoCliPetVisual("thinking.png", "Thinking...", 0) },
            { RhinoCliPetState.ContinueReasoning, new RhinoCliPetVisual("reasoning.png", "Still reasoning...", 1500) },
            { RhinoCliPetState.ToolCall, new RhinoCliPetVisual("tool-call.png", "Running a tool...", 0) },
            { RhinoCliPetState.Success, new RhinoCliPetVisual("success.png", "Done!", 1800) },
            { RhinoCliPetState.Error, new RhinoCliPetVisual("error.png", "Something went wrong", 0) },
            { RhinoCliPetState.Happy, new RhinoCliPetVisual("happy.png", "Happy to help!", 1500) },
            { RhinoCliPetState.Dance, new RhinoCliPetVisual("dance.png", "Dancing!", 2000) },
            { RhinoCliPetState.Sleeping, new RhinoCliPetVisual("sleeping.png", "Sleeping - double-click to wake", 0) },
            { RhinoCliPetState.Hiding, new RhinoCliPetVisual("hiding.png", "", 600) },
            { RhinoCliPetState.Hidden, new RhinoCliPetVisual("hidden.png", "", 0) },
            { RhinoCliPetState.Minimized, new RhinoCliPetVisual("minimized.png", "", 0) }
        };

        /// <summary>
        /// The held states are tested first, so even LeftClick and the assistant triggers cannot
        /// move them; for example, Next(Sleeping, Thinking) gives Sleeping.
        /// </summary>
        internal static RhinoCliPetState Next(RhinoCliPetState state, RhinoCliPetTrigger trigger)
        {
            // Only the menu, the double-click, the click on the mini pet and the timed exits leave these.
            if (state == RhinoCliPetState.Sleeping
                || state == RhinoCliPetState.Hiding
                || state == RhinoCliPetState.Hidden
                || state == RhinoCliPetState.Minimized)
            {
                return state;
            }

            switch (trigger)
            {
                case RhinoCliPetTrigger.WelcomeMouseEnter:
                    // Only InitialSpawn, Idle and Hover start the wave; a pet already showing
                    // Thinking or WaveWelcome keeps that state.
                    return state == RhinoCliPetState.InitialSpawn || state == RhinoCliPetState.Idle || state == RhinoCliPetState.Hover
                        ? RhinoCliPetState.WaveWelcome
                        : state;
                case RhinoCliPetTrigger.MouseEnter:
                    // Enter and leave only swap Idle and Hover; for example, MouseLeave during
                    // WaveWelcome leaves the wave running.
                    return state == RhinoCliPetState.Idle ? RhinoCliPetState.Hover : state;
                case RhinoCliPetTrigger.MouseLeave:
                    return state == RhinoCliPetState.Hover ? RhinoCliPetState.Idle : state;
                case RhinoCliPetTrigger.LeftClick:
                    // Any state that is not held goes to Opening, including Error and Opening
                    // itself.
                    return RhinoCliPetState.Opening;
                default:
                    // Example: ToolCall gives the text "ToolCall", which parses to
                    // RhinoCliPetState.ToolCall. The match is case-sensitive. A trigger value
                    // outside the enum has a numeric name, and Enum.Parse accepts it as that
                    // number without checking that it is defined.
                    return (RhinoCliPetState)Enum.Parse(typeof(RhinoCliPetState), trigger.ToString());
            }
        }

        internal static RhinoCliPetVisual VisualFor(RhinoCliPetState state)
        {
            // Returns the shared instance held in the table; a state with no entry, such as a
            // numeric value outside the enum, throws KeyNotFoundException.
            return Visuals[state];
        }

        internal static string AssetPathForAssetFile(string assetFile)
        {
            string folder = Path.GetDirectoryName(typeof(RhinoCliPetStateMachine).Assembly.Location);
            // Example: "idle.png" becomes Assets/idle.png inside the assembly's folder. Nothing
            // checks that the file exists.
            return Path.Combine(folder, "Assets", assetFile);
        }
    }
}
