/*
 * Draws an interactive companion on every Grasshopper canvas and turns mouse input on it into
 * state changes, dragging, a context menu and opening the assistant. Install hooks canvas creation
 * and destruction so each canvas gets one RhinoCliPetWidget and, lazily, one PetCanvasRuntime,
 * both kept in static dictionaries keyed by canvas. A single shared Windows Forms timer polls
 * RhinoCliPetRuntimeBridge at most every 250 ms, broadcasts any trigger it reads, then advances
 * timed states, re-checks hover and repaints each attached canvas. Drawing happens in the widget's
 * Render in control pixel coordinates. States set from the menu, clicks or previews can carry a
 * hold that makes bridge triggers skip that canvas until it expires.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Widgets;

namespace RhinoCLI.Grasshopper
{
    /// <summary>
    /// All state is static and shared by every canvas; the per-canvas part lives in the
    /// dictionaries keyed by GH_Canvas.
    /// </summary>
    internal static class RhinoCliCanvasButton
    {
        /// <summary>
        /// Stored in each menu item's Tag and mapped to actions in ExecuteMenuCommand.
        /// </summary>
        private enum PetMenuCommand
        {
            Open,
            ToggleSleep,
            HideToMini,
            Restore,
            PreviewThinking,
            PreviewToolCall,
            PreviewSuccess,
            PreviewError
        }
        /// <summary>
        /// Side length in control pixels of the square pet in every state except Minimized.
        /// </summary>
        private const float PetSize = 96f;
        private const float MinimizedPetSize = 46f;
        private const float BottomMargin = 26f;
        /// <summary>
        /// Time the pointer must stay over the pet before ShouldShowTooltip allows the tooltip.
        /// </summary>
        private const float TooltipDelayMs = 300f;
        /// <summary>
        /// Distance in pixels from the press point that the pointer must reach before a left press
        /// becomes a drag.
        /// </summary>
        private const float DragThreshold = 4f;
        private const int AnimationIntervalMs = 55;
        /// <summary>
        /// Bridge polling is throttled to this interval even though the timer fires every 55 ms.
        /// </summary>
        private const int RuntimeBridgePollMs = 250;
        /// <summary>
        /// Canvases currently carrying a pet; Attach and Detach keep it in step with the
        /// Grasshopper canvas events.
        /// </summary>
        private static readonly HashSet<GH_Canvas> AttachedCanvases = new HashSet<GH_Canvas>();
        /// <summary>
        /// Filled lazily by Runtime, so any canvas passed to it gets an entry, attached or not;
        /// Detach drops the entry.
        /// </summary>
        private static readonly Dictionary<GH_Canvas, PetCanvasRuntime> Runtimes = new Dictionary<GH_Canvas, PetCanvasRuntime>();
        private static readonly Dictionary<GH_Canvas, RhinoCliPetWidget> Widgets = new Dictionary<GH_Canvas, RhinoCliPetWidget>();
        /// <summary>
        /// Decoded images keyed case-insensitively by asset file name and shared across canvases;
        /// entries are only ever added.
        /// </summary>
        private static readonly Dictionary<string, Image> ImageCache = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        private static readonly RhinoCliPetRuntimeBridge RuntimeBridge = new RhinoCliPetRuntimeBridge();
        private static readonly Timer AnimationTimer = new Timer { Interval = AnimationIntervalMs };
        /// <summary>
        /// Starting at MinValue makes the first tick poll the bridge at once.
        /// </summary>
        private static DateTime LastRuntimeBridgePollUtc = DateTime.MinValue;

        /// <summary>
        /// The tick handler is wired once here; Install only starts the timer.
        /// </summary>
        static RhinoCliCanvasButton()
        {
            AnimationTimer.Tick += (sender, args) => TickAllCanvases();
        }

        /// <summary>
        /// Removing before adding keeps each handler subscribed once however often Install runs.
        /// The active canvas is attached directly because it may exist before the subscription;
        /// Attach ignores null and repeats.
        /// </summary>
        internal static void Install()
        {
            global::Grasshopper.Instances.CanvasCreated -= Attach;
            global::Grasshopper.Instances.CanvasDestroyed -= Detach;
            global::Grasshopper.Instances.CanvasCreated += Attach;
            global::Grasshopper.Instances.CanvasDestroyed += Detach;

            Attach(global::Grasshopper.Instances.ActiveCanvas);
            if (!AnimationTimer.Enabled)
            {
                AnimationTimer.Start();
            }
        }

        /// <summary>
        /// Broadcasts a trigger to every attached canvas, skipping runtimes that are sleeping,
        /// minimized, hidden or inside a manual hold, so those keep their state.
        /// </summary>
        internal static void ApplyPetTrigger(RhinoCliPetTrigger trigger)
        {
            foreach (GH_Canvas canvas in AttachedCanvases)
            {
                PetCanvasRuntime runtime = Runtime(canvas);
                if (runtime.BlocksRuntimeTriggers)
                {
                    continue;
                }

                runtime.Apply(trigger);
                canvas?.Invalidate();
            }
        }

        /// <summary>
        /// Unlike ApplyPetTrigger, this sets the state on every canvas regardless of holds or
        /// blocking states, and adds no hold of its own.
        /// </summary>
        internal static void PreviewPetState(RhinoCliPetState state)
        {
            foreach (GH_Canvas canvas in AttachedCanvases)
            {
                PetCanvasRuntime runtime = Runtime(canvas);
                runtime.SetState(state);
                canvas?.Invalidate();
            }
        }

        /// <summary>
        /// Returns early for null or an already attached canvas, so one canvas never gets two pets.
        /// </summary>
        private static void Attach(GH_Canvas canvas)
        {
            if (canvas == null || AttachedCanvases.Contains(canvas))
            {
                return;
            }

            AttachedCanvases.Add(canvas);
            // The runtime starts in InitialSpawn, which AdvanceTimedState later moves on to Idle.
            Runtime(canvas).SetState(RhinoCliPetState.InitialSpawn);
            // Clears any pet widget already on the canvas before adding the new one.
            RemovePetWidget(canvas);

            RhinoCliPetWidget widget = new RhinoCliPetWidget { Owner = canvas };
            canvas.Widgets.Add(widget);
            Widgets[canvas] = widget;
            canvas.Invalidate();
        }

        /// <summary>
        /// Remove returns false for a canvas that was never attached, so the cleanup runs once per
        /// attach.
        /// </summary>
        private static void Detach(GH_Canvas canvas)
        {
            if (canvas == null || !AttachedCanvases.Remove(canvas))
            {
                return;
            }

            // Dropping the runtime means a reattached canvas starts over, with default position
            // and the welcome greeting again.
            Runtimes.Remove(canvas);
            RemovePetWidget(canvas);

            canvas.Invalidate();
        }

        /// <summary>
        /// Runs on each timer tick. The bridge is read first so a new trigger is applied before
        /// timed states advance and the frame is repainted.
        /// </summary>
        private static void TickAllCanvases()
        {
            PollRuntimeBridgeIfNeeded();
            foreach (GH_Canvas canvas in AttachedCanvases)
            {
                if (canvas == null)
                {
                    continue;
                }

                Runtime(canvas).AdvanceTimedState();
                RefreshHover(canvas);
                canvas.Invalidate();
            }
        }

        /// <summary>
        /// Removes the tracked widget, then sweeps the canvas list for any other RhinoCliPetWidget
        /// not held in the dictionary.
        /// </summary>
        private static void RemovePetWidget(GH_Canvas canvas)
        {
            if (Widgets.TryGetValue(canvas, out RhinoCliPetWidget existing))
            {
                canvas.Widgets.Remove(existing);
                Widgets.Remove(canvas);
            }

            // Iterating backwards keeps RemoveAt from shifting items that have not been checked
            // yet.
            for (int i = canvas.Widgets.Count - 1; i >= 0; i--)
            {
                if (canvas.Widgets[i] is RhinoCliPetWidget)
                {
                    canvas.Widgets.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Uses the global cursor position rather than a mouse event, so the timer can notice the
        /// pointer leaving or entering the pet even when the canvas gets no move events.
        /// </summary>
        private static void RefreshHover(GH_Canvas canvas)
        {
            if (canvas == null || !canvas.IsHandleCreated)
            {
                return;
            }
            PetCanvasRuntime runtime = Runtime(canvas);
            // While a left or right press is active, hover is frozen so a drag or context press
            // does not fire enter or leave triggers.
            if (runtime.Pressing || runtime.ContextPressing)
            {
                return;
            }

            Point client = canvas.PointToClient(Control.MousePosition);
            // The pointer counts as inside only when it is within both the client area and the pet
            // bounds.
            bool inside = canvas.ClientRectangle.Contains(client) && PetBounds(canvas, runtime).Contains(client);
            // Triggers fire only on a change, not on every tick the pointer stays put.
            if (inside == runtime.Hovering)
            {
                return;
            }

            runtime.Hovering = inside;
            if (inside)
            {
                canvas.Cursor = Cursors.Hand;
                runtime.HoverStartedUtc = DateTime.UtcNow;
                // The first enter for a runtime sends WelcomeMouseEnter; later enters send
                // MouseEnter, because HasWelcomed stays true until the runtime is dropped.
                runtime.Apply(runtime.HasWelcomed ? RhinoCliPetTrigger.MouseEnter : RhinoCliPetTrigger.WelcomeMouseEnter);
                runtime.HasWelcomed = true;
            }
            else
            {
                // Only cursors the pet itself sets are reset, so a cursor chosen elsewhere on the
                // canvas is left alone.
                if (canvas.Cursor == Cursors.Hand || canvas.Cursor == Cursors.SizeAll)
                {
                    canvas.Cursor = Cursors.Default;
                }

                runtime.Apply(RhinoCliPetTrigger.MouseLeave);
            }

            canvas.Invalidate();
        }

        /// <summary>
        /// With the 55 ms timer, ticks at 55, 110, 165 and 220 ms are under 250 and return, so the
        /// bridge is read about every fifth tick, at 275 ms.
        /// </summary>
        private static void PollRuntimeBridgeIfNeeded()
        {
            DateTime now = DateTime.UtcNow;
            if ((now - LastRuntimeBridgePollUtc).TotalMilliseconds < RuntimeBridgePollMs)
            {
                return;
            }

            // The timestamp is updated before reading, so a failed read also waits a full
            // interval.
            LastRuntimeBridgePollUtc = now;
            if (!RuntimeBridge.TryReadTrigger(out RhinoCliPetTrigger trigger))
            {
                return;
            }

            ApplyPetTrigger(trigger);
        }

        /// <summary>
        /// Gets the canvas runtime, creating and storing one on first use.
        /// </summary>
        private static PetCanvasRuntime Runtime(GH_Canvas canvas)
        {
            if (!Runtimes.TryGetValue(canvas, out PetCanvasRuntime runtime))
            {
                runtime = new PetCanvasRuntime();
                Runtimes[canvas] = runtime;
            }

            return runtime;
        }

        /// <summary>
        /// Called from the widget's Render. Timed states advance here as well as on ticks, so an
        /// expired state is replaced before it is drawn; Hidden draws nothing.
        /// </summary>
        private static void Render(GH_Canvas canvas)
        {
            if (canvas?.Graphics == null)
            {
                return;
            }

            PetCanvasRuntime runtime = Runtime(canvas);
            runtime.AdvanceTimedState();
            if (runtime.State == RhinoCliPetState.Hidden)
            {
                return;
            }

            Graphics graphics = canvas.Graphics;
            // Saving and resetting the transform makes the pet draw in control pixels, unaffected
            // by the canvas pan and zoom; Restore puts the transform back.
            GraphicsState originalState = graphics.Save();
            graphics.ResetTransform();

            // The quality settings are put back explicitly after drawing, then the saved state is
            // restored as well.
            SmoothingMode oldSmoothing = graphics.SmoothingMode;
            InterpolationMode oldInterpolation = graphics.InterpolationMode;
            CompositingQuality oldQuality = graphics.CompositingQuality;
            PixelOffsetMode oldPixelOffset = graphics.PixelOffsetMode;

            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

            // Order sets layering: shadow under the image, glow ring over it, then tooltip and the
            // minimized badge on top.
            RectangleF bounds = PetBounds(canvas, runtime);
            DrawPetShadow(graphics, bounds, runtime);
            DrawPetImage(graphics, bounds, runtime);
            DrawStatusGlow(graphics, bounds, runtime);
            if (ShouldShowTooltip(runtime))
            {
                DrawTooltip(graphics, canvas, bounds, RhinoCliPetStateMachine.VisualFor(runtime.State).Tooltip, runtime);
            }

            if (runtime.State == RhinoCliPetState.Minimized)
            {
                DrawMinimizedBadge(graphics, bounds);
            }

            graphics.SmoothingMode = oldSmoothing;
            graphics.InterpolationMode = oldInterpolation;
            graphics.CompositingQuality = oldQuality;
            graphics.PixelOffsetMode = oldPixelOffset;
            graphics.Restore(originalState);
        }

        /// <summary>
        /// Shown only while hovering and not minimized, after at least 300 ms of hover, and only
        /// when the state's tooltip text is not blank.
        /// </summary>
        private static bool ShouldShowTooltip(PetCanvasRuntime runtime)
        {
            if (!runtime.Hovering || runtime.State == RhinoCliPetState.Minimized)
            {
                return false;
            }

            if ((DateTime.UtcNow - runtime.HoverStartedUtc).TotalMilliseconds < TooltipDelayMs)
            {
                return false;
            }

            return !string.IsNullOrWhiteSpace(RhinoCliPetStateMachine.VisualFor(runtime.State).Tooltip);
        }

        /// <summary>
        /// The image is stretched to the square bounds; a missing or unreadable asset falls back to
        /// the drawn placeholder.
        /// </summary>
        private static void DrawPetImage(Graphics graphics, RectangleF bounds, PetCanvasRuntime runtime)
        {
            RhinoCliPetVisual visual = RhinoCliPetStateMachine.VisualFor(runtime.State);
            Image image = LoadImage(visual.AssetFile);
            if (image == null)
            {
                DrawFallbackPet(graphics, bounds, runtime);
                return;
            }

            graphics.DrawImage(image, bounds);
        }

        /// <summary>
        /// Blank names, missing files and decoding failures return null and are not cached, so they
        /// are tried again on every frame.
        /// </summary>
        private static Image LoadImage(string assetFile)
        {
            if (string.IsNullOrWhiteSpace(assetFile))
            {
                return null;
            }

            if (ImageCache.TryGetValue(assetFile, out Image cached))
            {
                return cached;
            }

            string path = RhinoCliPetStateMachine.AssetPathForAssetFile(assetFile);
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
            {
                return null;
            }

            try
            {
                // Copying into a new Bitmap and disposing the source releases the file, which
                // Image.FromFile keeps open while that image lives.
                using (Image source = Image.FromFile(path))
                {
                    cached = new Bitmap(source);
                }

                ImageCache[assetFile] = cached;
                return cached;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// An ellipse across the bottom of the pet with equal 16 percent side margins: at 96 px it
        /// starts 15.36 px in, is 65.28 px wide and 17.28 px tall.
        /// </summary>
        private static void DrawPetShadow(Graphics graphics, RectangleF bounds, PetCanvasRuntime runtime)
        {
            RectangleF shadow = new RectangleF(
                bounds.Left + bounds.Width * 0.16f,
                bounds.Bottom - bounds.Height * 0.18f,
                bounds.Width * 0.68f,
                bounds.Height * 0.18f);

            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddEllipse(shadow);
                using (PathGradientBrush brush = new PathGradientBrush(path))
                {
                    // The centre is more opaque while hovering, 72 against 48, and the gradient
                    // fades to fully transparent at the ellipse edge.
                    brush.CenterColor = Color.FromArgb(runtime.Hovering ? 72 : 48, 20, 170, 210);
                    brush.SurroundColors = new[] { Color.FromArgb(0, 20, 170, 210) };
                    graphics.FillPath(brush, path);
                }
            }
        }

        /// <summary>
        /// Draws a ring close to the shadow, except while sleeping or minimized; it starts 0.16 of
        /// the height above the bottom with height 0.18, so at 96 px it reaches 1.92 px below the
        /// bounds.
        /// </summary>
        private static void DrawStatusGlow(Graphics graphics, RectangleF bounds, PetCanvasRuntime runtime)
        {
            if (runtime.State == RhinoCliPetState.Sleeping || runtime.State == RhinoCliPetState.Minimized)
            {
                return;
            }

            int alpha = runtime.Hovering ? 100 : 58;
            // Error overrides the hover-based alpha with 118 and uses an orange color instead of
            // cyan.
            if (runtime.State == RhinoCliPetState.Error)
            {
                alpha = 118;
            }

            Color glowColor = runtime.State == RhinoCliPetState.Error
                ? Color.FromArgb(alpha, 255, 158, 44)
                : Color.FromArgb(alpha, 0, 210, 255);

            RectangleF glow = new RectangleF(
                bounds.Left + bounds.Width * 0.17f,
                bounds.Bottom - bounds.Height * 0.16f,
                bounds.Width * 0.66f,
                bounds.Height * 0.18f);

            using (Pen pen = new Pen(glowColor, runtime.Hovering ? 2.2f : 1.4f))
            {
                graphics.DrawEllipse(pen, glow);
            }
        }

        /// <summary>
        /// Places a rounded label next to the pet, keeping it on screen.
        /// </summary>
        private static void DrawTooltip(Graphics graphics, GH_Canvas canvas, RectangleF petBounds, string text, PetCanvasRuntime runtime)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            using (Font font = new Font(SystemFonts.MessageBoxFont.FontFamily, 9f, FontStyle.Bold))
            {
                SizeF textSize = graphics.MeasureString(text, font);
                // Width is text width plus 28, clamped to 150 to 260: text measuring 90 gives 150,
                // text measuring 250 gives 260.
                float width = Math.Min(Math.Max(150f, textSize.Width + 28f), 260f);
                float height = 32f;
                float x = petBounds.Right + 10f;
                float y = petBounds.Top + 10f;

                // If the label would cross the right edge minus 10 px, it moves to the pet's left
                // side; x is then kept at least 8 px, and y is pulled up to stay 8 px above the
                // bottom.
                if (x + width > canvas.ClientSize.Width - 10f)
                {
                    x = petBounds.Left - width - 10f;
                }
                if (x < 8f)
                {
                    x = 8f;
                }
                if (y + height > canvas.ClientSize.Height - 8f)
                {
                    y = canvas.ClientSize.Height - height - 8f;
                }

                RectangleF rect = new RectangleF(x, y, width, height);
                using (GraphicsPath path = RoundedRectangle(rect, 12f))
                using (LinearGradientBrush brush = new LinearGradientBrush(rect, Color.FromArgb(246, 22, 25, 30), Color.FromArgb(238, 8, 11, 16), LinearGradientMode.Vertical))
                using (Pen pen = new Pen(runtime.State == RhinoCliPetState.Error ? Color.FromArgb(220, 255, 174, 72) : Color.FromArgb(190, 76, 222, 255), 1.25f))
                using (SolidBrush textBrush = new SolidBrush(Color.White))
                using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    graphics.FillPath(brush, path);
                    graphics.DrawPath(pen, path);
                    graphics.DrawString(text, font, textBrush, rect, format);
                }
            }
        }

        /// <summary>
        /// An 18 px circle with a plus at the top-right corner, extending 1 px past the right edge,
        /// marking the minimized pet.
        /// </summary>
        private static void DrawMinimizedBadge(Graphics graphics, RectangleF bounds)
        {
            RectangleF badge = new RectangleF(bounds.Right - 17f, bounds.Top + 4f, 18f, 18f);
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(235, 20, 24, 28)))
            using (Pen pen = new Pen(Color.FromArgb(190, 76, 222, 255), 1.2f))
            using (Font font = new Font(SystemFonts.MessageBoxFont.FontFamily, 8f, FontStyle.Bold))
            using (SolidBrush textBrush = new SolidBrush(Color.FromArgb(235, 230, 250, 255)))
            using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                graphics.FillEllipse(brush, badge);
                graphics.DrawEllipse(pen, badge);
                graphics.DrawString("+", font, textBrush, badge, format);
            }
        }

        /// <summary>
        /// Placeholder drawn when no asset image loads: a rounded dark tile with a terminal-style
        /// prompt.
        /// </summary>
        private static void DrawFallbackPet(Graphics graphics, RectangleF bounds, PetCanvasRuntime runtime)
        {
            using (GraphicsPath path = RoundedRectangle(bounds, bounds.Width * 0.30f))
            using (LinearGradientBrush brush = new LinearGradientBrush(bounds, Color.FromArgb(238, 36, 42, 48), Color.FromArgb(246, 8, 11, 15), LinearGradientMode.Vertical))
            using (Pen pen = new Pen(Color.FromArgb(180, 50, 220, 255), 1.5f))
            using (Font font = new Font(SystemFonts.MessageBoxFont.FontFamily, Math.Max(9f, bounds.Width * 0.16f), FontStyle.Bold))
            using (SolidBrush textBrush = new SolidBrush(Color.White))
            using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                graphics.FillPath(brush, path);
                graphics.DrawPath(pen, path);
                graphics.DrawString(">_", font, textBrush, bounds, format);
            }
        }

        /// <summary>
        /// Queues the menu with BeginInvoke so it opens after the current mouse-up handling
        /// returns; disposal is checked again because the canvas can be disposed before the queued
        /// call runs.
        /// </summary>
        private static void ShowContextMenuDeferred(GH_Canvas canvas, Point location)
        {
            if (canvas == null || canvas.IsDisposed)
            {
                return;
            }

            canvas.BeginInvoke((MethodInvoker)(() =>
            {
                if (!canvas.IsDisposed)
                {
                    ShowContextMenu(canvas, location);
                }
            }));
        }

        /// <summary>
        /// Builds a fresh menu each time, labeled from the state at open time: Wake or Sleep, and
        /// Restore only when minimized.
        /// </summary>
        private static void ShowContextMenu(GH_Canvas canvas, Point location)
        {
            PetCanvasRuntime runtime = Runtime(canvas);
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.ItemClicked += (sender, args) => ExecuteMenuCommand(canvas, args.ClickedItem);
            // Disposal is queued rather than done inside the Closed handler, so the menu is not
            // disposed while still raising its own event.
            menu.Closed += (sender, args) =>
            {
                canvas.BeginInvoke((MethodInvoker)(() => menu.Dispose()));
            };
            menu.Items.Add(MenuItem("Open RhinoCLI", PetMenuCommand.Open));
            menu.Items.Add(MenuItem(runtime.State == RhinoCliPetState.Sleeping ? "Wake" : "Sleep", PetMenuCommand.ToggleSleep));
            menu.Items.Add(MenuItem("Hide to mini", PetMenuCommand.HideToMini));
            if (runtime.State == RhinoCliPetState.Minimized)
            {
                menu.Items.Add(MenuItem("Restore", PetMenuCommand.Restore));
            }

            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(MenuItem("Preview thinking", PetMenuCommand.PreviewThinking));
            menu.Items.Add(MenuItem("Preview tool call", PetMenuCommand.PreviewToolCall));
            menu.Items.Add(MenuItem("Preview success", PetMenuCommand.PreviewSuccess));
            menu.Items.Add(MenuItem("Preview error", PetMenuCommand.PreviewError));
            menu.Show(canvas, location);
        }

        private static ToolStripMenuItem MenuItem(string text, PetMenuCommand command)
        {
            return new ToolStripMenuItem(text) { Tag = command };
        }

        /// <summary>
        /// Items without a PetMenuCommand tag are ignored. Preview states are held for 10000 ms,
        /// blocking bridge triggers for ten seconds; Restore uses 0, which clears any hold.
        /// </summary>
        private static void ExecuteMenuCommand(GH_Canvas canvas, ToolStripItem item)
        {
            if (!(item?.Tag is PetMenuCommand command))
            {
                return;
            }

            switch (command)
            {
                case PetMenuCommand.Open:
                    OpenAssistantFromMenu(canvas);
                    break;
                case PetMenuCommand.ToggleSleep:
                    ToggleSleepFromMenu(canvas);
                    break;
                case PetMenuCommand.HideToMini:
                    HideToMiniFromMenu(canvas);
                    break;
                case PetMenuCommand.Restore:
                    SetStateFromMenu(canvas, RhinoCliPetState.InitialSpawn, 0);
                    break;
                case PetMenuCommand.PreviewThinking:
                    SetStateFromMenu(canvas, RhinoCliPetState.Thinking, 10000);
                    break;
                case PetMenuCommand.PreviewToolCall:
                    SetStateFromMenu(canvas, RhinoCliPetState.ToolCall, 10000);
                    break;
                case PetMenuCommand.PreviewSuccess:
                    SetStateFromMenu(canvas, RhinoCliPetState.Success, 10000);
                    break;
                case PetMenuCommand.PreviewError:
                    SetStateFromMenu(canvas, RhinoCliPetState.Error, 10000);
                    break;
            }
        }

        /// <summary>
        /// Switches to Opening with no hold before opening the assistant.
        /// </summary>
        private static void OpenAssistantFromMenu(GH_Canvas canvas)
        {
            SetStateFromMenu(canvas, RhinoCliPetState.Opening, 0);
            RhinoCliComponent.OpenAssistant();
        }

        /// <summary>
        /// Sleep is held for 86400000 ms, one day; waking clears the hold with 0 and returns to
        /// InitialSpawn.
        /// </summary>
        private static void ToggleSleepFromMenu(GH_Canvas canvas)
        {
            PetCanvasRuntime runtime = Runtime(canvas);
            if (runtime.State == RhinoCliPetState.Sleeping)
            {
                runtime.SetManualState(RhinoCliPetState.InitialSpawn, 0);
            }
            else
            {
                runtime.SetManualState(RhinoCliPetState.Sleeping, 86400000);
            }

            canvas?.Invalidate();
        }

        /// <summary>
        /// AfterHidingState makes Hiding end in Minimized instead of Hidden. The one-day hold does
        /// not stop that move, because AdvanceTimedState exempts Hiding from holds.
        /// </summary>
        private static void HideToMiniFromMenu(GH_Canvas canvas)
        {
            PetCanvasRuntime runtime = Runtime(canvas);
            runtime.AfterHidingState = RhinoCliPetState.Minimized;
            runtime.SetManualState(RhinoCliPetState.Hiding, 86400000);
            canvas?.Invalidate();
        }

        private static void SetStateFromMenu(GH_Canvas canvas, RhinoCliPetState state, int holdMs)
        {
            PetCanvasRuntime runtime = Runtime(canvas);
            runtime.SetManualState(state, holdMs);
            canvas?.Invalidate();
        }

        /// <summary>
        /// Defaults to bottom centre, 26 px above the bottom edge, unless a drag has set a custom
        /// top-left. On an 800 by 600 client area a full pet sits at (352, 478). Both coordinates
        /// are clamped into the client area; the inner Math.Max keeps the upper limit at 0 or more,
        /// so a canvas smaller than the pet pins it at 0.
        /// </summary>
        private static RectangleF PetBounds(GH_Canvas canvas, PetCanvasRuntime runtime)
        {
            Size size = canvas.ClientSize;
            // A custom position stays as the top-left, so minimizing shrinks the pet toward that
            // corner.
            float visualSize = runtime.State == RhinoCliPetState.Minimized ? MinimizedPetSize : PetSize;
            float left = runtime.HasCustomPosition ? runtime.CustomTopLeft.X : (size.Width - visualSize) / 2f;
            float top = runtime.HasCustomPosition ? runtime.CustomTopLeft.Y : size.Height - visualSize - BottomMargin;
            left = Math.Max(0f, Math.Min(left, Math.Max(0f, size.Width - visualSize)));
            top = Math.Max(0f, Math.Min(top, Math.Max(0f, size.Height - visualSize)));
            return new RectangleF(left, top, visualSize, visualSize);
        }

        /// <summary>
        /// Builds the outline from four 90 degree corner arcs going clockwise from the top-left;
        /// the caller owns and disposes the returned path.
        /// </summary>
        private static GraphicsPath RoundedRectangle(RectangleF bounds, float radius)
        {
            float diameter = radius * 2f;
            GraphicsPath path = new GraphicsPath();
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180f, 90f);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270f, 90f);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Canvas widget that routes drawing and mouse events for one pet to the static methods;
        /// Owner identifies its canvas.
        /// </summary>
        private sealed class RhinoCliPetWidget : GH_Widget
        {
            /// <summary>
            /// Always reports visible and ignores the setter, so the widget cannot be switched off
            /// through this property.
            /// </summary>
            public override bool Visible
            {
                get { return true; }
                set { }
            }

            public override string Name
            {
                get { return "RhinoCLI Pet"; }
            }

            public override string Description
            {
                get { return "RhinoCLI canvas companion"; }
            }

            public override Bitmap Icon_24x24
            {
                get { return null; }
            }

            /// <summary>
            /// Hit testing uses the control-space point, matching PetBounds, and a Hidden pet is
            /// never hit.
            /// </summary>
            public override bool Contains(Point pt_control, PointF pt_canvas)
            {
                if (Owner == null)
                {
                    return false;
                }

                PetCanvasRuntime runtime = Runtime(Owner);
                return runtime.State != RhinoCliPetState.Hidden
                    && PetBounds(Owner, runtime).Contains(pt_control);
            }

            public override void Render(GH_Canvas canvas)
            {
                RhinoCliCanvasButton.Render(canvas);
            }

            /// <summary>
            /// Presses outside the pet are ignored so the canvas handles them. A right press is
            /// captured so its mouse-up reaches this widget; buttons other than left and right are
            /// consumed without action.
            /// </summary>
            public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                PetCanvasRuntime runtime = Runtime(sender);
                RectangleF bounds = PetBounds(sender, runtime);
                if (!bounds.Contains(e.ControlLocation))
                {
                    return GH_ObjectResponse.Ignore;
                }

                if (e.Button == MouseButtons.Right)
                {
                    runtime.BeginContextPress();
                    return GH_ObjectResponse.Capture;
                }

                if (e.Button != MouseButtons.Left)
                {
                    return GH_ObjectResponse.Handled;
                }

                // Clicking a minimized or hidden pet restores it, clearing the menu's hold as
                // Restore does, and does not start a press or drag.
                if (runtime.State == RhinoCliPetState.Minimized || runtime.State == RhinoCliPetState.Hidden)
                {
                    runtime.SetManualState(RhinoCliPetState.InitialSpawn, 0);
                    sender.Invalidate();
                    return GH_ObjectResponse.Handled;
                }

                // The press records the pointer offset inside the pet; Capture keeps move and up
                // events coming here for dragging.
                runtime.BeginPress(e.ControlLocation, bounds);
                sender.Cursor = Cursors.SizeAll;
                sender.Invalidate();
                return GH_ObjectResponse.Capture;
            }

            /// <summary>
            /// While a left press is active each move updates the drag position; otherwise the move
            /// only refreshes hover.
            /// </summary>
            public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                PetCanvasRuntime runtime = Runtime(sender);
                if (runtime.Pressing)
                {
                    runtime.UpdateDrag(e.ControlLocation, sender.ClientSize);
                    sender.Cursor = Cursors.SizeAll;
                    sender.Invalidate();
                    return GH_ObjectResponse.Capture;
                }

                RefreshHover(sender);
                return GH_ObjectResponse.Handled;
            }

            /// <summary>
            /// A right release opens the menu only if the pointer is still over the pet; either way
            /// the context press ends. Other buttons, or a left release with no press, just release
            /// capture.
            /// </summary>
            public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                PetCanvasRuntime runtime = Runtime(sender);
                if (e.Button == MouseButtons.Right && runtime.ContextPressing)
                {
                    runtime.EndContextPress();
                    if (PetBounds(sender, runtime).Contains(e.ControlLocation))
                    {
                        ShowContextMenuDeferred(sender, e.ControlLocation);
                    }

                    sender.Invalidate();
                    return GH_ObjectResponse.Release;
                }

                if (e.Button != MouseButtons.Left || !runtime.Pressing)
                {
                    return GH_ObjectResponse.Release;
                }

                // Read before EndPress, which clears Dragging.
                bool wasDragged = runtime.Dragging;
                runtime.EndPress();
                sender.Cursor = Cursors.Hand;
                sender.Invalidate();

                // A left press that never passed the drag threshold and ends over the pet counts
                // as a click: it fires LeftClick and opens the assistant.
                if (!wasDragged && PetBounds(sender, runtime).Contains(e.ControlLocation))
                {
                    runtime.Apply(RhinoCliPetTrigger.LeftClick);
                    RhinoCliComponent.OpenAssistant();
                }

                return GH_ObjectResponse.Release;
            }

            /// <summary>
            /// A left double-click over the pet toggles sleep with no hold; EndPress first cancels
            /// any press left from the preceding mouse down.
            /// </summary>
            public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                if (e.Button != MouseButtons.Left)
                {
                    return GH_ObjectResponse.Ignore;
                }

                PetCanvasRuntime runtime = Runtime(sender);
                if (!PetBounds(sender, runtime).Contains(e.ControlLocation))
                {
                    return GH_ObjectResponse.Ignore;
                }

                runtime.EndPress();
                runtime.SetManualState(runtime.State == RhinoCliPetState.Sleeping ? RhinoCliPetState.InitialSpawn : RhinoCliPetState.Sleeping, 0);
                sender.Invalidate();
                return GH_ObjectResponse.Handled;
            }
        }

        /// <summary>
        /// Per-canvas state: current pet state and timing, hover and welcome flags, press and drag
        /// tracking, and the dragged position. State changes only through SetState, SetManualState
        /// or Apply.
        /// </summary>
        private sealed class PetCanvasRuntime
        {
            public RhinoCliPetState State { get; private set; }
            public bool Hovering { get; set; }
            public bool HasWelcomed { get; set; }
            public bool Pressing { get; private set; }
            public bool Dragging { get; private set; }
            public bool ContextPressing { get; private set; }
            public bool HasCustomPosition { get; private set; }
            public PointF CustomTopLeft { get; private set; }
            public DateTime HoverStartedUtc { get; set; } = DateTime.UtcNow;
            public float Phase { get; private set; }
            public DateTime StateStartedUtc { get; private set; } = DateTime.UtcNow;
            public RhinoCliPetState AfterHidingState { get; set; } = RhinoCliPetState.Hidden;
            /// <summary>
            /// True while sleeping, minimized, hidden or before the manual hold expires;
            /// ApplyPetTrigger skips runtimes for which this holds.
            /// </summary>
            public bool BlocksRuntimeTriggers
            {
                get
                {
                    return State == RhinoCliPetState.Sleeping
                        || State == RhinoCliPetState.Minimized
                        || State == RhinoCliPetState.Hidden
                        || DateTime.UtcNow < _manualHoldUntilUtc;
                }
            }
            /// <summary>
            /// MinValue means no hold.
            /// </summary>
            private DateTime _manualHoldUntilUtc = DateTime.MinValue;
            private Point _pressPoint;
            private PointF _dragOffset;

            /// <summary>
            /// Setting the current state again is a no-op, so its start time and Phase are not
            /// reset and its timed duration is not extended.
            /// </summary>
            public void SetState(RhinoCliPetState state)
            {
                if (State == state)
                {
                    return;
                }

                State = state;
                StateStartedUtc = DateTime.UtcNow;
                Phase = 0f;
            }

            /// <summary>
            /// Always sets the hold, even when the state is unchanged; holdMs of 0 or less clears
            /// it instead.
            /// </summary>
            public void SetManualState(RhinoCliPetState state, int holdMs)
            {
                SetState(state);
                _manualHoldUntilUtc = holdMs <= 0
                    ? DateTime.MinValue
                    : DateTime.UtcNow.AddMilliseconds(holdMs);
            }

            /// <summary>
            /// The next state comes from RhinoCliPetStateMachine.Next for the current state and
            /// trigger.
            /// </summary>
            public void Apply(RhinoCliPetTrigger trigger)
            {
                SetState(RhinoCliPetStateMachine.Next(State, trigger));
            }

            /// <summary>
            /// Stores the pointer offset from the pet's top-left so the pet does not jump under the
            /// cursor: pressing at (370, 500) on a pet at (352, 478) gives offset (18, 22).
            /// </summary>
            public void BeginPress(Point point, RectangleF bounds)
            {
                Pressing = true;
                Dragging = false;
                _pressPoint = point;
                _dragOffset = new PointF(point.X - bounds.Left, point.Y - bounds.Top);
            }

            public void BeginContextPress()
            {
                ContextPressing = true;
            }

            public void EndContextPress()
            {
                ContextPressing = false;
            }

            /// <summary>
            /// Nothing moves until the pointer is 4 px from the press point: dx 3, dy 2 gives 3.61
            /// and is ignored, dx 3, dy 3 gives 4.24 and starts the drag. Once Dragging is set it
            /// stays until EndPress.
            /// </summary>
            public void UpdateDrag(Point point, Size canvasSize)
            {
                if (!Pressing)
                {
                    return;
                }

                int dx = point.X - _pressPoint.X;
                int dy = point.Y - _pressPoint.Y;
                if (!Dragging && Math.Sqrt(dx * dx + dy * dy) < DragThreshold)
                {
                    return;
                }

                Dragging = true;
                float size = State == RhinoCliPetState.Minimized ? MinimizedPetSize : PetSize;
                // Clamped the same way as PetBounds, using the size of the current state.
                float left = Math.Max(0f, Math.Min(point.X - _dragOffset.X, Math.Max(0f, canvasSize.Width - size)));
                float top = Math.Max(0f, Math.Min(point.Y - _dragOffset.Y, Math.Max(0f, canvasSize.Height - size)));
                CustomTopLeft = new PointF(left, top);
                HasCustomPosition = true;
            }

            /// <summary>
            /// Ends the press but keeps any custom position set by the drag.
            /// </summary>
            public void EndPress()
            {
                Pressing = false;
                Dragging = false;
            }

            /// <summary>
            /// Phase grows by 0.055 on every call, from ticks and from renders, and restarts at 0
            /// on each state change.
            /// </summary>
            public void AdvanceTimedState()
            {
                Phase += 0.055f;

                // An active hold freezes the current state, except Hiding and InitialSpawn, which
                // still move on when their time is up.
                if (DateTime.UtcNow < _manualHoldUntilUtc && State != RhinoCliPetState.Hiding && State != RhinoCliPetState.InitialSpawn)
                {
                    return;
                }

                RhinoCliPetVisual visual = RhinoCliPetStateMachine.VisualFor(State);
                // States whose visual has no positive minimum duration stay until something else
                // changes them.
                if (visual.MinDurationMs <= 0)
                {
                    return;
                }

                if ((DateTime.UtcNow - StateStartedUtc).TotalMilliseconds < visual.MinDurationMs)
                {
                    return;
                }

                // Hiding moves to the chosen follow-up state, and the follow-up resets to Hidden
                // so a later Hiding ends hidden unless set again.
                if (State == RhinoCliPetState.Hiding)
                {
                    SetState(AfterHidingState);
                    AfterHidingState = RhinoCliPetState.Hidden;
                }
                else if (State == RhinoCliPetState.InitialSpawn)
                {
                    SetState(RhinoCliPetState.Idle);
                }
                else if (State == RhinoCliPetState.Opening
                    || State == RhinoCliPetState.Success
                    || State == RhinoCliPetState.Happy
                    || State == RhinoCliPetState.Dance)
                {
                    // Short-lived reaction states return to Hover if the pointer is still over the
                    // pet, otherwise to Idle.
                    SetState(Hovering ? RhinoCliPetState.Hover : RhinoCliPetState.Idle);
                }
                else if (State == RhinoCliPetState.WaveWelcome)
                {
                    SetState(Hovering ? RhinoCliPetState.Hover : RhinoCliPetState.Idle);
                }
                else if (State == RhinoCliPetState.ContinueReasoning)
                {
                    SetState(RhinoCliPetState.Thinking);
                }
            }
        }
    }
}
