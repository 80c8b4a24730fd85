/*
 * Runs each pet job end to end on real WinForms canvases docked in a form that each test creates
 * fresh. A test builds canvases and calls PriorityLoad so that each canvas gets its pet widget. It
 * then sends mouse calls, menu commands, assistant triggers or the trigger file, and checks the
 * resulting state. State and Menu reach RhinoCliCanvasButton's private Runtimes map and
 * ExecuteMenuCommand method through reflection, so renaming those members breaks these tests only
 * when they run. Parallel runs are turned off for the assembly because the tests share the real
 * cursor, PATH, the trigger file and static plug-in state. Timed states are waited out with
 * Thread.Sleep followed by a paint, so the sleeps must exceed the durations in
 * RhinoCliPetStateMachine.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Widgets;
using Grasshopper.Kernel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RhinoCLI.Grasshopper.Tests
{
    /// <summary>
    /// Each job through the plug-in as Grasshopper joins it: a 300 x 200 canvas, then PriorityLoad.
    /// The default pet bounds there are 102..198 by 78..174.
    /// </summary>
    public sealed class PetJobTests : IDisposable
    {
        /// <summary>
        /// Must equal the bridge's TriggerPath; PetRuleTests uses this same file too.
        /// </summary>
        internal static readonly string TriggerFile = Path.Combine(Path.GetTempPath(), "RhinoCLI", "pet-trigger.txt");
        private readonly Form _form = new Form { StartPosition = FormStartPosition.Manual, Location = Point.Empty };

        public void Dispose()
        {
            // Parks the real cursor far outside the 300 x 200 form at the screen origin, so the
            // next test does not start with the pointer over its pet.
            Cursor.Position = new Point(1000, 700);
            // Disposing the form disposes every canvas added to it, and each canvas then raises
            // CanvasDestroyed.
            _form.Dispose();
        }

        [Fact]
        public void LoadPutsOnePetOnEveryCanvasAndDisposeRemovesIt()
        {
            GH_Canvas first = new GH_Canvas();
            Assert.Equal(GH_LoadingInstruction.Proceed, new RhinoCliAssemblyPriority().PriorityLoad());
            GH_Canvas second = new GH_Canvas();
            // A second PriorityLoad must not add another pet to the first canvas, and it must
            // still give the second canvas one.
            new RhinoCliAssemblyPriority().PriorityLoad();

            Assert.IsAssignableFrom<GH_Widget>(Assert.Single(first.Widgets));
            Assert.Single(second.Widgets);
            second.Dispose();
            // The pet is taken off a canvas as soon as that canvas is disposed.
            Assert.Empty(second.Widgets);
            first.Dispose();
        }

        [Fact]
        public void DrawPaintsThePetInsideItsDefaultBoundsOnly()
        {
            using (Bitmap bitmap = Paint(Canvas()))
            {
                // 102 = (300 - 96) / 2 centres the 96-pixel pet horizontally, and its bottom edge
                // at 174 sits 26 pixels above the canvas bottom.
                Rectangle pet = new Rectangle(102, 78, 96, 96);
                // The outline's antialiasing and the glow ring under the pet reach a few pixels past it.
                Rectangle antialiased = Rectangle.Inflate(pet, 4, 4);
                // (150, 100) lies inside the pet, so a white pixel there would mean nothing was
                // drawn.
                Assert.NotEqual(Color.White.ToArgb(), bitmap.GetPixel(150, 100).ToArgb());
                for (int x = 0; x < bitmap.Width; x++)
                {
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        // Checks every pixel outside 98..202 by 74..178, which is 60,000 GetPixel
                        // calls on the 300 x 200 bitmap.
                        if (!antialiased.Contains(x, y))
                        {
                            Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(x, y).ToArgb());
                        }
                    }
                }
            }
        }

        [Fact]
        public void HoverWavesOnTheFirstCrossingThenHoversAndLeavesToIdle()
        {
            GH_Canvas canvas = Canvas();
            // (150, 126) is the pet's centre, 102 + 48 by 78 + 48. The first crossing waves
            // instead of hovering.
            MovePointer(canvas, 150, 126);
            Assert.Equal(RhinoCliPetState.WaveWelcome, State(canvas));
            MovePointer(canvas, 10, 10);
            // Leaving keeps WaveWelcome. The 1,700 ms sleep passes the wave's 1,600 ms, and the
            // paint that follows lets the pet move on to Idle.
            Thread.Sleep(1700);
            Paint(canvas).Dispose();
            Assert.Equal(RhinoCliPetState.Idle, State(canvas));

            MovePointer(canvas, 150, 126);
            Assert.Equal(RhinoCliPetState.Hover, State(canvas));
            MovePointer(canvas, 10, 10);
            Assert.Equal(RhinoCliPetState.Idle, State(canvas));
        }

        [Fact]
        public void ClickPlaysOpeningAndStartsRhinocliFromPath()
        {
            string folder = Path.Combine(Path.GetTempPath(), "rhinocli-test-" + Guid.NewGuid().ToString("N"));
            string script = Path.Combine(folder, "rhinocli");
            string mark = Path.Combine(folder, "started");
            Directory.CreateDirectory(folder);
            // The script only creates the marker file. The test needs /bin/sh and chmod to run as
            // written.
            File.WriteAllText(script, "#!/bin/sh\ntouch '" + mark + "'\n");
            Process.Start("chmod", "+x " + script).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // The folder is put first on PATH so this rhinocli is found before any other; the
            // finally block restores PATH.
            Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + path);
            try
            {
                GH_Canvas canvas = Canvas();
                GH_Widget pet = Assert.Single(canvas.Widgets);
                Assert.Equal(GH_ObjectResponse.Capture, pet.RespondToMouseDown(canvas, Mouse(150, 126)));
                // The release lands one pixel from the press, which still counts as a click rather
                // than a drag.
                Assert.Equal(GH_ObjectResponse.Release, pet.RespondToMouseUp(canvas, Mouse(151, 127)));

                Assert.Equal(RhinoCliPetState.Opening, State(canvas));
                // Waits up to 5 s for the started process to create the marker file.
                Assert.True(SpinWait.SpinUntil(() => File.Exists(mark), 5000));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void DragMovesThePetWithThePointerInsideTheCanvasAndIsNoClick()
        {
            GH_Canvas canvas = Canvas();
            GH_Widget pet = Assert.Single(canvas.Widgets);
            pet.RespondToMouseDown(canvas, Mouse(150, 126));
            // The pointer moves above the canvas; only the vertical position is clamped, as the
            // next comment traces.
            pet.RespondToMouseMove(canvas, Mouse(100, -100));
            pet.RespondToMouseUp(canvas, Mouse(100, -100));

            // Grabbed 48 px from the pet's left edge, so it now spans 52..148, with its top held at 0.
            Assert.True(pet.Contains(new Point(53, 1), new PointF(53, 1)));
            Assert.False(pet.Contains(new Point(150, 126), new PointF(150, 126)));
            // A drag opens nothing, and with no time elapsed the pet is still in its 900 ms spawn.
            Assert.Equal(RhinoCliPetState.InitialSpawn, State(canvas));
        }

        [Fact]
        public void DoubleClickWakesAndSleepsThePet()
        {
            GH_Canvas canvas = Canvas();
            GH_Widget pet = Assert.Single(canvas.Widgets);
            // ToggleSleep puts the pet to sleep, so the double-click that follows wakes it to
            // InitialSpawn.
            Menu(canvas, "ToggleSleep");
            pet.RespondToMouseDoubleClick(canvas, Mouse(150, 126));
            Assert.Equal(RhinoCliPetState.InitialSpawn, State(canvas));
            // Waking this way ends the menu's hold, so the assistant's activity shows again.
            RhinoCliCanvasButton.ApplyPetTrigger(RhinoCliPetTrigger.Thinking);
            Assert.Equal(RhinoCliPetState.Thinking, State(canvas));

            pet.RespondToMouseDoubleClick(canvas, Mouse(150, 126));
            // A double-click on an awake pet sends it to sleep.
            Assert.Equal(RhinoCliPetState.Sleeping, State(canvas));
        }

        [Fact]
        public void MenuHidesToMiniAClickRestoresAndPreviewsHoldOffTriggers()
        {
            GH_Canvas canvas = Canvas();
            GH_Widget pet = Assert.Single(canvas.Widgets);
            Menu(canvas, "HideToMini");
            // Hiding lasts 600 ms, so after 700 ms the paint moves the pet on to Minimized.
            Thread.Sleep(700);
            Paint(canvas).Dispose();
            Assert.Equal(RhinoCliPetState.Minimized, State(canvas));
            // The mini pet spans 127..173 by 128..174.
            Assert.False(pet.Contains(new Point(110, 100), new PointF(110, 100)));

            // (150, 150) lies inside the mini pet, and a press there restores the full pet.
            pet.RespondToMouseDown(canvas, Mouse(150, 150));
            Assert.Equal(RhinoCliPetState.InitialSpawn, State(canvas));
            RhinoCliCanvasButton.ApplyPetTrigger(RhinoCliPetTrigger.Thinking);
            Assert.Equal(RhinoCliPetState.Thinking, State(canvas));

            Menu(canvas, "PreviewToolCall");
            RhinoCliCanvasButton.ApplyPetTrigger(RhinoCliPetTrigger.Success);
            // After a preview, the assistant's Success is held off and the previewed ToolCall
            // stays.
            Assert.Equal(RhinoCliPetState.ToolCall, State(canvas));
        }

        [Fact]
        public void BridgeTriggerReachesEveryAwakePetOnce()
        {
            GH_Canvas first = Canvas();
            GH_Canvas second = Canvas();
            GH_Canvas asleep = Canvas();
            // A double-click on the freshly spawned pet puts only this third pet to sleep.
            Assert.Single(asleep.Widgets).RespondToMouseDoubleClick(asleep, Mouse(150, 126));
            File.WriteAllText(TriggerFile, "Thinking");

            // Application.DoEvents lets queued window messages run on this thread during the wait.
            // The file vanishing shows that one read consumed it for every pet.
            Assert.True(SpinWait.SpinUntil(() => { Application.DoEvents(); return !File.Exists(TriggerFile); }, 3000));
            Assert.Equal(RhinoCliPetState.Thinking, State(first));
            Assert.Equal(RhinoCliPetState.Thinking, State(second));
            // A sleeping pet ignores the assistant's trigger, as Next holds Sleeping.
            Assert.Equal(RhinoCliPetState.Sleeping, State(asleep));
        }

        [Fact]
        public void PreviewPetStateShowsOnEveryCanvas()
        {
            GH_Canvas first = Canvas();
            GH_Canvas second = Canvas();
            RhinoCliCanvasButton.PreviewPetState(RhinoCliPetState.Error);
            Assert.Equal(RhinoCliPetState.Error, State(first));
            Assert.Equal(RhinoCliPetState.Error, State(second));
        }

        private GH_Canvas Canvas()
        {
            // Each call docks another 300 x 200 canvas in the same form. The form is shown and its
            // messages pumped before PriorityLoad, so the pet is placed on a laid-out canvas.
            GH_Canvas canvas = new GH_Canvas { Dock = DockStyle.Fill, BackColor = Color.White };
            _form.ClientSize = new Size(300, 200);
            _form.Controls.Add(canvas);
            _form.Show();
            Application.DoEvents();
            new RhinoCliAssemblyPriority().PriorityLoad();
            return canvas;
        }

        private static Bitmap Paint(GH_Canvas canvas)
        {
            Bitmap bitmap = new Bitmap(canvas.Width, canvas.Height);
            // DrawToBitmap runs OnPaint, so the widgets render exactly as in a real paint.
            canvas.DrawToBitmap(bitmap, new Rectangle(Point.Empty, canvas.Size));
            return bitmap;
        }

        private static void MovePointer(GH_Canvas canvas, int x, int y)
        {
            Cursor.Position = canvas.PointToScreen(new Point(x, y));
            // The widget call is made directly as well as moving the real cursor, so the pet gets
            // the move without waiting for a window message.
            Assert.Single(canvas.Widgets).RespondToMouseMove(canvas, Mouse(x, y));
        }

        private static GH_CanvasMouseEvent Mouse(int x, int y)
        {
            return new GH_CanvasMouseEvent(new Point(x, y), MouseButtons.Left);
        }

        private static RhinoCliPetState State(GH_Canvas canvas)
        {
            // The map is read through the non-generic IDictionary, so a canvas with no runtime
            // gives null here and GetType then throws NullReferenceException.
            IDictionary runtimes = (IDictionary)typeof(RhinoCliCanvasButton).GetField("Runtimes", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            object runtime = runtimes[canvas];
            return (RhinoCliPetState)runtime.GetType().GetProperty("State").GetValue(runtime);
        }

        private static void Menu(GH_Canvas canvas, string command)
        {
            Type commands = typeof(RhinoCliCanvasButton).GetNestedType("PetMenuCommand", BindingFlags.NonPublic);
            // The menu item's Tag carries the parsed PetMenuCommand value, standing for the item
            // the user clicked.
            ToolStripMenuItem item = new ToolStripMenuItem { Tag = Enum.Parse(commands, command) };
            typeof(RhinoCliCanvasButton).GetMethod("ExecuteMenuCommand", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { canvas, item });
        }
    }
}
