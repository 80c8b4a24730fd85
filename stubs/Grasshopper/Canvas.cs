// Stand-in for Grasshopper: the canvas, its widgets and the events that announce canvases.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Widgets;

namespace Grasshopper
{
    public static class Instances
    {
        public static event Action<GH_Canvas> CanvasCreated;
        public static event Action<GH_Canvas> CanvasDestroyed;

        public static GH_Canvas ActiveCanvas { get; private set; }

        internal static void OnCanvasCreated(GH_Canvas canvas)
        {
            ActiveCanvas = canvas;
            CanvasCreated?.Invoke(canvas);
        }

        internal static void OnCanvasDestroyed(GH_Canvas canvas)
        {
            if (ActiveCanvas == canvas)
            {
                ActiveCanvas = null;
            }

            CanvasDestroyed?.Invoke(canvas);
        }
    }
}

namespace Grasshopper.GUI
{
    public sealed class GH_CanvasMouseEvent
    {
        public GH_CanvasMouseEvent(Point controlLocation, MouseButtons button)
        {
            ControlLocation = controlLocation;
            Button = button;
        }

        public Point ControlLocation { get; }
        public MouseButtons Button { get; }
    }
}

namespace Grasshopper.GUI.Canvas
{
    public enum GH_ObjectResponse
    {
        Ignore,
        Handled,
        Capture,
        Release
    }

    /// <summary>
    /// A control that paints its widgets and hands them the mouse. The canvas has no pan or zoom
    /// here, so canvas points are control points.
    /// </summary>
    public class GH_Canvas : Control
    {
        private GH_Widget _captured;

        public GH_Canvas()
        {
            DoubleBuffered = true;
            Instances.OnCanvasCreated(this);
        }

        public List<GH_Widget> Widgets { get; } = new List<GH_Widget>();

        /// <summary>The graphics of the paint in progress, else null.</summary>
        public Graphics Graphics { get; private set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics = e.Graphics;
            try
            {
                foreach (GH_Widget widget in Widgets.ToArray())
                {
                    if (widget.Visible)
                    {
                        widget.Render(this);
                    }
                }
            }
            finally
            {
                Graphics = null;
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Press(e, (widget, args) => widget.RespondToMouseDown(this, args));
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            Press(e, (widget, args) => widget.RespondToMouseDoubleClick(this, args));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            GH_CanvasMouseEvent args = new GH_CanvasMouseEvent(e.Location, e.Button);
            if (_captured != null)
            {
                Track(_captured, _captured.RespondToMouseMove(this, args));
                return;
            }

            foreach (GH_Widget widget in Widgets.ToArray())
            {
                widget.RespondToMouseMove(this, args);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_captured != null)
            {
                Track(_captured, _captured.RespondToMouseUp(this, new GH_CanvasMouseEvent(e.Location, e.Button)));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Instances.OnCanvasDestroyed(this);
            }

            base.Dispose(disposing);
        }

        private void Press(MouseEventArgs e, Func<GH_Widget, GH_CanvasMouseEvent, GH_ObjectResponse> respond)
        {
            foreach (GH_Widget widget in Widgets.ToArray())
            {
                if (widget.Visible && widget.Contains(e.Location, e.Location))
                {
                    Track(widget, respond(widget, new GH_CanvasMouseEvent(e.Location, e.Button)));
                    return;
                }
            }
        }

        private void Track(GH_Widget widget, GH_ObjectResponse response)
        {
            if (response == GH_ObjectResponse.Capture)
            {
                _captured = widget;
            }
            else if (response == GH_ObjectResponse.Release)
            {
                _captured = null;
            }
        }
    }
}

namespace Grasshopper.GUI.Widgets
{
    public abstract class GH_Widget
    {
        public GH_Canvas Owner { get; set; }
        public virtual bool Visible { get; set; } = true;
        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract Bitmap Icon_24x24 { get; }

        public abstract bool Contains(Point pt_control, PointF pt_canvas);
        public abstract void Render(GH_Canvas canvas);
        public abstract GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e);
        public abstract GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e);
        public abstract GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e);
        public abstract GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e);
    }
}
