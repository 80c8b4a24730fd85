using System;
using System.IO;

namespace RhinoCLI.Grasshopper
{
    /// <summary>
    /// Reads the assistant's activity: the assistant writes the name of one RhinoCliPetTrigger
    /// into RhinoCLI/pet-trigger.txt under the temp folder.
    /// </summary>
    internal sealed class RhinoCliPetRuntimeBridge
    {
        private static readonly string TriggerPath = Path.Combine(Path.GetTempPath(), "RhinoCLI", "pet-trigger.txt");

        internal RhinoCliPetRuntimeBridge()
        {
            // Makes the folder, so that the assistant only has to write the file.
            Directory.CreateDirectory(Path.GetDirectoryName(TriggerPath));
        }

        internal bool TryReadTrigger(out RhinoCliPetTrigger trigger)
        {
            trigger = default(RhinoCliPetTrigger);
            if (!File.Exists(TriggerPath))
            {
                return false;
            }

            string text;
            try
            {
                // The file is deleted once read, so each report is applied once. A file still
                // being written fails here and is read on a later poll.
                text = File.ReadAllText(TriggerPath).Trim();
                File.Delete(TriggerPath);
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }

            foreach (RhinoCliPetTrigger value in Enum.GetValues(typeof(RhinoCliPetTrigger)))
            {
                if (string.Equals(value.ToString(), text, StringComparison.OrdinalIgnoreCase))
                {
                    trigger = value;
                    return true;
                }
            }

            return false;
        }
    }
}
