/*
 * Checks the pure rules without any window. One test covers the transitions Next gives for the
 * mouse triggers, another that no trigger leaves the four held states, and another that each
 * assistant trigger lands on its same-named state. A fourth checks that every timed state has a
 * positive duration in the visual table. The bridge test works on the same temp file as
 * PetJobTests, and the assembly-wide switch that stops parallel runs keeps the two classes from
 * racing on it.
 */
using System;
using System.IO;
using Xunit;

namespace RhinoCLI.Grasshopper.Tests
{
    public sealed class PetRuleTests
    {
        [Fact]
        public void MouseTriggersWaveEnterLeaveAndClick()
        {
            // WelcomeMouseEnter waves from both InitialSpawn and Hover.
            Assert.Equal(RhinoCliPetState.WaveWelcome, RhinoCliPetStateMachine.Next(RhinoCliPetState.InitialSpawn, RhinoCliPetTrigger.WelcomeMouseEnter));
            Assert.Equal(RhinoCliPetState.WaveWelcome, RhinoCliPetStateMachine.Next(RhinoCliPetState.Hover, RhinoCliPetTrigger.WelcomeMouseEnter));
            // Thinking is not a wave state, so WelcomeMouseEnter leaves it unchanged.
            Assert.Equal(RhinoCliPetState.Thinking, RhinoCliPetStateMachine.Next(RhinoCliPetState.Thinking, RhinoCliPetTrigger.WelcomeMouseEnter));
            Assert.Equal(RhinoCliPetState.Hover, RhinoCliPetStateMachine.Next(RhinoCliPetState.Idle, RhinoCliPetTrigger.MouseEnter));
            Assert.Equal(RhinoCliPetState.Thinking, RhinoCliPetStateMachine.Next(RhinoCliPetState.Thinking, RhinoCliPetTrigger.MouseEnter));
            Assert.Equal(RhinoCliPetState.Idle, RhinoCliPetStateMachine.Next(RhinoCliPetState.Hover, RhinoCliPetTrigger.MouseLeave));
            // MouseLeave only undoes Hover, so a running wave continues.
            Assert.Equal(RhinoCliPetState.WaveWelcome, RhinoCliPetStateMachine.Next(RhinoCliPetState.WaveWelcome, RhinoCliPetTrigger.MouseLeave));
            // A click opens from any state that is not held, here Error.
            Assert.Equal(RhinoCliPetState.Opening, RhinoCliPetStateMachine.Next(RhinoCliPetState.Error, RhinoCliPetTrigger.LeftClick));
        }

        [Fact]
        public void NoTriggerChangesSleepingHidingHiddenOrMinimized()
        {
            foreach (RhinoCliPetState state in new[] { RhinoCliPetState.Sleeping, RhinoCliPetState.Hiding, RhinoCliPetState.Hidden, RhinoCliPetState.Minimized })
            {
                // Crosses all four held states with all eleven triggers, 44 cases in all.
                foreach (RhinoCliPetTrigger trigger in Enum.GetValues(typeof(RhinoCliPetTrigger)))
                {
                    Assert.Equal(state, RhinoCliPetStateMachine.Next(state, trigger));
                }
            }
        }

        [Fact]
        public void AssistantTriggersGoToTheirOwnState()
        {
            // Each assistant trigger lands on its same-named state whatever the current state, for
            // example from Hover, Opening or Success.
            Assert.Equal(RhinoCliPetState.Thinking, RhinoCliPetStateMachine.Next(RhinoCliPetState.Hover, RhinoCliPetTrigger.Thinking));
            Assert.Equal(RhinoCliPetState.ContinueReasoning, RhinoCliPetStateMachine.Next(RhinoCliPetState.Thinking, RhinoCliPetTrigger.ContinueReasoning));
            Assert.Equal(RhinoCliPetState.ToolCall, RhinoCliPetStateMachine.Next(RhinoCliPetState.Idle, RhinoCliPetTrigger.ToolCall));
            Assert.Equal(RhinoCliPetState.Success, RhinoCliPetStateMachine.Next(RhinoCliPetState.ToolCall, RhinoCliPetTrigger.Success));
            Assert.Equal(RhinoCliPetState.Error, RhinoCliPetStateMachine.Next(RhinoCliPetState.Opening, RhinoCliPetTrigger.Error));
            Assert.Equal(RhinoCliPetState.Happy, RhinoCliPetStateMachine.Next(RhinoCliPetState.Idle, RhinoCliPetTrigger.Happy));
            Assert.Equal(RhinoCliPetState.Dance, RhinoCliPetStateMachine.Next(RhinoCliPetState.Success, RhinoCliPetTrigger.Dance));
        }

        [Fact]
        public void EveryTimedStateHasAPositiveMinimumDuration()
        {
            // The states listed must all carry a positive duration; Idle, Thinking, Sleeping and
            // the other untimed states are left out because their table entry is 0.
            RhinoCliPetState[] timed =
            {
                RhinoCliPetState.InitialSpawn, RhinoCliPetState.Hiding, RhinoCliPetState.Opening, RhinoCliPetState.Success,
                RhinoCliPetState.Happy, RhinoCliPetState.Dance, RhinoCliPetState.WaveWelcome, RhinoCliPetState.ContinueReasoning
            };
            foreach (RhinoCliPetState state in timed)
            {
                Assert.True(RhinoCliPetStateMachine.VisualFor(state).MinDurationMs > 0, state.ToString());
            }
        }

        [Fact]
        public void BridgeReadsOnlyAnExistingFileThatNamesATrigger()
        {
            // The constructor creates the RhinoCLI temp folder, so the writes below cannot fail on
            // a missing directory.
            RhinoCliPetRuntimeBridge bridge = new RhinoCliPetRuntimeBridge();
            string file = PetJobTests.TriggerFile;
            // File.Delete does nothing when the file is absent, so the test can start from a known
            // absent state.
            File.Delete(file);
            Assert.False(bridge.TryReadTrigger(out _));

            // "3" fails because the bridge compares names, not numbers, even though 3 is
            // LeftClick's value; "" is the empty name.
            foreach (string text in new[] { "", "nonsense", "3" })
            {
                File.WriteAllText(file, text);
                Assert.False(bridge.TryReadTrigger(out _));
                // The file is deleted even when its text names no trigger.
                Assert.False(File.Exists(file));
            }

            // Whitespace is trimmed and case is ignored, so " toolcall\n" reads as ToolCall.
            File.WriteAllText(file, " toolcall\n");
            Assert.True(bridge.TryReadTrigger(out RhinoCliPetTrigger trigger));
            Assert.Equal(RhinoCliPetTrigger.ToolCall, trigger);
        }
    }
}
