/*
 * Hosts the overlay objects on top of the page view and turns mouse and keyboard input into
 * selection, moving and resizing. The list order is also the paint order, so later objects paint
 * on top and are hit first. Pressing on a handle or an object body pushes an undo snapshot, and
 * each mouse move then applies the new bounds. On release the snapshot is kept only if the bounds
 * actually changed. Snapshots store each object with its normalized bounds, so undo and redo
 * restore list membership and positions but no other properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SyreVik
{
    /// <summary>
    /// Transparant canvas bovenop de PDF-viewer.
    /// Beheert overlay-objecten en ondersteunt selectie, versleping, resize en toetsenbord.
    /// </summary>
    public class OverlayCanvas : Control
    {
        // ── State ─────────────────────────────────────────────────────
        private List<PdfOverlayObject> _objects = new List<PdfOverlayObject>();
        /// <summary>
        /// The object that handles, arrow keys and delete act on; DoSelect keeps its IsSelected
        /// flag in step.
        /// </summary>
        private PdfOverlayObject _selected = null;
        /// <summary>
        /// None means no drag is running. Body marks a move started inside an object, and any other
        /// value comes from HitTest on the selected object's handles.
        /// </summary>
        private ResizeHandle _activeHandle = ResizeHandle.None;
        /// <summary>
        /// Both values are captured at mouse-down, so every move is computed from the original
        /// point and rectangle rather than by adding up deltas. _preDragNorm lets mouse-up tell
        /// whether anything changed.
        /// </summary>
        private Point _dragStart;
        private RectangleF _dragOrigScreen;
        private RectangleF _preDragNorm;

        // Undo/redo: sla posities op als genormaliseerde rects
        private Stack<List<(PdfOverlayObject obj, RectangleF norm)>> _undoStack
            = new Stack<List<(PdfOverlayObject, RectangleF)>>();
        /// <summary>
        /// Each entry is a full list of objects with their bounds. Redo moves a state back onto
        /// _undoStack, and every new edit empties this stack.
        /// </summary>
        private Stack<List<(PdfOverlayObject obj, RectangleF norm)>> _redoStack
            = new Stack<List<(PdfOverlayObject, RectangleF)>>();

        public PdfOverlayObject SelectedObject => _selected;
        public event EventHandler SelectionChanged;
        /// <summary>Tijdens het slepen of schalen, bij elke muisbeweging.</summary>
        public event Action<PdfOverlayObject> ObjectManipulating;
        /// <summary>Na een sleep, schaal of pijltoets die het object verplaatste.</summary>
        public event Action<PdfOverlayObject> ObjectManipulated;
        /// <summary>Verhouding altijd vast bij het schalen (anders alleen met Shift).</summary>
        public bool LockAspect { get; set; }

        // ── Constructor ───────────────────────────────────────────────

        public OverlayCanvas()
        {
            // A transparent back color requires UserPaint together with
            // SupportsTransparentBackColor; double buffering keeps dragging free of flicker.
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.SupportsTransparentBackColor |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            BackColor   = Color.Transparent;
            Cursor       = Cursors.Cross;
            // Lets the canvas take focus, so arrow and delete keys reach OnKeyDown.
            TabStop      = true;
        }

        // ═══ OBJECTBEHEER ═════════════════════════════════════════════

        public void SetObjects(List<PdfOverlayObject> objects)
        {
            // Replacing the list clears the selection and both stacks, since the old snapshots
            // refer to the previous objects. The caller's list is kept, not copied, and null
            // becomes an empty list.
            if (_selected != null) { _selected.IsSelected = false; _selected = null; }
            _objects = objects ?? new List<PdfOverlayObject>();
            foreach (var o in _objects) o.IsSelected = false;
            _undoStack.Clear(); _redoStack.Clear();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            Invalidate();
        }

        /// <summary>
        /// Returns the live list, so callers can change the canvas contents directly. After Undo or
        /// Redo, a new list instance replaces it.
        /// </summary>
        public List<PdfOverlayObject> GetObjects() => _objects;

        public void AddObject(PdfOverlayObject obj)
        {
            // The snapshot is taken before the add, so Undo takes the new object out again.
            PushUndo();
            _objects.Add(obj);
            DoSelect(obj);
        }

        /// <summary>Verwijdert het gemarkeerde object.</summary>
        public void RemoveSelected()
        {
            if (_selected == null) return;
            // The snapshot still contains the object, so Undo puts it back at its old place in the
            // list.
            PushUndo();
            _objects.Remove(_selected);
            _selected = null;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            Invalidate();
        }

        public void Undo()
        {
            if (_undoStack.Count == 0) return;
            // The current state goes onto the opposite stack before restoring, so Undo and Redo
            // mirror each other.
            _redoStack.Push(TakeSnapshot());
            RestoreSnapshot(_undoStack.Pop());
        }

        public void Redo()
        {
            if (_redoStack.Count == 0) return;
            _undoStack.Push(TakeSnapshot());
            RestoreSnapshot(_redoStack.Pop());
        }

        /// <summary>Selecteert een object dat al op het canvas staat.</summary>
        public void Select(PdfOverlayObject obj)
        {
            // Objects that are not in the list are ignored, so the selection can never point
            // outside _objects.
            if (obj != null && _objects.Contains(obj)) DoSelect(obj);
        }

        /// <summary>Ontmarkeert huidig selectie.</summary>
        public void Deselect()
        {
            if (_selected == null) return;
            _selected.IsSelected = false;
            _selected = null;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            Invalidate();
        }

        /// <summary>
        /// Tekent alleen de overlay-objecten zonder opnieuw een PDF-pagina te renderen.
        /// Gebruikt voor live-preview tijdens eigenschapstekstbox-wijzigingen.
        /// skipDetected=true slaat gedetecteerde afbeeldingen/tekstblokken over (voor bewerk-rendering).
        /// </summary>
        public void PaintObjectsOnly(Graphics g, bool skipDetected = false)
        {
            // Uses the same size-based bounds as OnPaint, but draws no selection handles.
            SizeF cs = new SizeF(Width, Height);
            foreach (var obj in _objects)
            {
                if (skipDetected && (obj is DetectedImageObject || obj is DetectedTextBlockObject)) continue;
                obj.DrawContent(g, obj.GetScreenBounds(cs));
            }
        }

        // ═══ TEKENEN ══════════════════════════════════════════════════

        protected override void OnPaint(PaintEventArgs e)
        {
            SizeF cs = new SizeF(Width, Height);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

            // The last object paints on top, which matches the back-to-front hit test in
            // OnMouseDown.
            foreach (var obj in _objects)
            {
                RectangleF bounds = obj.GetScreenBounds(cs);
                obj.DrawContent(e.Graphics, bounds);
                if (obj.IsSelected)
                    obj.DrawSelectionHandles(e.Graphics, bounds);
            }
        }

        // ═══ MUIS ═════════════════════════════════════════════════════

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Focus is taken so that later key presses arrive here.
            Focus();
            SizeF cs = new SizeF(Width, Height);
            PointF pt = e.Location;

            // Controleer of actieve selectie een handle wordt aangeklikt
            if (_selected != null)
            {
                // Handles of the current selection win over any object underneath, so a handle
                // overlapping another object still resizes.
                ResizeHandle h = _selected.HitTest(pt, cs);
                if (h != ResizeHandle.None)
                {
                    // The snapshot is pushed before anything changes, and OnMouseUp pops it again
                    // if the bounds stay the same. Redo is only cleared once a real change is
                    // known.
                    _undoStack.Push(TakeSnapshot());
                    _preDragNorm  = _selected.NormalizedBounds;
                    _activeHandle = h;
                    _dragStart    = e.Location;
                    _dragOrigScreen = _selected.GetScreenBounds(cs);
                    return;
                }
            }

            // Zoek erop geklikt object (van bovenliggende laag → van einde lijst)
            for (int i = _objects.Count - 1; i >= 0; i--)
            {
                // Searching from the end picks the topmost object when several overlap.
                if (_objects[i].GetScreenBounds(cs).Contains(pt))
                {
                    // Selecting and starting a move happen in one step, so press-and-drag works
                    // without clicking first.
                    DoSelect(_objects[i]);
                    _undoStack.Push(TakeSnapshot());
                    _preDragNorm    = _selected.NormalizedBounds;
                    _activeHandle   = ResizeHandle.Body;
                    _dragStart      = e.Location;
                    _dragOrigScreen = _selected.GetScreenBounds(cs);
                    return;
                }
            }

            // Klik op lege ruimte → deselecteer
            Deselect();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            SizeF cs = new SizeF(Width, Height);

            if (e.Button == MouseButtons.Left && _selected != null
                && _activeHandle != ResizeHandle.None)
            {
                // Aspect lock alleen bij resize-handles actief (niet bij Body)
                float aspect = 0;
                // The ratio is locked only for resize handles, never for Body. For example, a
                // 200x100 start rectangle gives 2; otherwise 0 is passed. The height check avoids
                // dividing by zero.
                if ((LockAspect || (ModifierKeys & Keys.Shift) != 0) && _activeHandle != ResizeHandle.Body
                    && _dragOrigScreen.Height > 0)
                    aspect = _dragOrigScreen.Width / _dragOrigScreen.Height;

                RectangleF ns = PdfOverlayObject.ApplyResize(
                    _activeHandle, _dragStart, e.Location, _dragOrigScreen, aspect);

                // The left and top edges are clamped to 0 first; then the rectangle is shifted
                // back if its right or bottom edge passes the control. For example, on an 800-wide
                // control, X 750 with width 100 becomes X 700.
                ns.X = Math.Max(0, ns.X);
                ns.Y = Math.Max(0, ns.Y);
                if (ns.Right  > Width)  ns.X = Width  - ns.Width;
                if (ns.Bottom > Height) ns.Y = Height - ns.Height;

                // ObjectManipulating listeners receive every intermediate step, while
                // ObjectManipulated fires only once on release.
                _selected.SetFromScreenBounds(ns, cs);
                ObjectManipulating?.Invoke(_selected);
                Invalidate();
            }
            else
            {
                // Hover-cursor
                ResizeHandle h = ResizeHandle.None;
                // With no drag running, the cursor previews what a press would do: a handle of the
                // selection first, otherwise Body over any object.
                if (_selected != null)
                    h = _selected.HitTest(e.Location, cs);
                if (h == ResizeHandle.None)
                    for (int i = _objects.Count - 1; i >= 0; i--)
                        if (_objects[i].GetScreenBounds(cs).Contains(e.Location))
                        { h = ResizeHandle.Body; break; }

                Cursor = PdfOverlayObject.GetCursor(h);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Verwijder undo-state als er niets gewijzigd is (gewoon klik zonder sleep)
            if (_activeHandle != ResizeHandle.None && _selected != null)
            {
                // A changed rectangle keeps the snapshot and clears redo, as every new edit does.
                // An unchanged one, such as a plain click, pops the snapshot pushed at mouse-down,
                // so clicks leave no undo steps.
                if (_selected.NormalizedBounds != _preDragNorm) { _redoStack.Clear(); ObjectManipulated?.Invoke(_selected); }
                else if (_undoStack.Count > 0) _undoStack.Pop();
            }
            // The drag always ends on release, even when nothing was selected.
            _activeHandle = ResizeHandle.None;
        }

        // ═══ TOETSENBORD ══════════════════════════════════════════════

        protected override bool IsInputKey(Keys keyData)
        {
            // Arrow keys are claimed as input keys so that WinForms delivers them to OnKeyDown
            // instead of using them to move focus.
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Left: case Keys.Right:
                case Keys.Up:   case Keys.Down:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (_selected == null) return;

            SizeF cs = new SizeF(Width, Height);
            RectangleF sb = _selected.GetScreenBounds(cs);
            // Holding Shift moves 10 pixels per press; otherwise the step is 1 pixel.
            float step = e.Shift ? 10f : 1f;

            switch (e.KeyCode)
            {
                // Verwijder geselecteerd overlay-object
                case Keys.Back:
                case Keys.Delete:
                    RemoveSelected();
                    e.Handled = true;
                    return;

                case Keys.Left:  sb.X -= step; break;
                case Keys.Right: sb.X += step; break;
                case Keys.Up:    sb.Y -= step; break;
                case Keys.Down:  sb.Y += step; break;
                // Any other key leaves the state and the undo stacks untouched.
                default: return;
            }

            // The snapshot is pushed only once a movement key is known. The new position is then
            // clamped inside the control: for example, X 3 with Shift+Left gives -7, which becomes
            // 0. An object wider than the control ends up at 0.
            PushUndo();
            sb.X = Math.Max(0f, Math.Min(Width  - sb.Width,  sb.X));
            sb.Y = Math.Max(0f, Math.Min(Height - sb.Height, sb.Y));
            _selected.SetFromScreenBounds(sb, cs);
            ObjectManipulated?.Invoke(_selected);
            e.Handled = true;
            Invalidate();
        }

        // ═══ UNDO / REDO (interne helpers) ════════════════════════════

        /// <summary>Selecteert een object en meldt de selectiewijziging.</summary>
        private void DoSelect(PdfOverlayObject obj)
        {
            // Always raises SelectionChanged and repaints, even when obj is already selected.
            if (_selected != null) _selected.IsSelected = false;
            _selected = obj;
            if (_selected != null) _selected.IsSelected = true;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            Invalidate();
        }

        /// <summary>
        /// Stores object references with a copy of their bounds; the objects themselves are not
        /// cloned, so restoring rewrites the bounds on the same instances.
        /// </summary>
        private List<(PdfOverlayObject, RectangleF)> TakeSnapshot()
            => _objects.Select(o => (o, o.NormalizedBounds)).ToList();

        private void PushUndo()
        {
            _undoStack.Push(TakeSnapshot());
            _redoStack.Clear();
        }

        private void RestoreSnapshot(List<(PdfOverlayObject obj, RectangleF norm)> snap)
        {
            // Flags are cleared on the current objects first, so objects missing from the snapshot
            // don't keep a selection mark.
            foreach (var o in _objects) o.IsSelected = false;
            // A fresh list is built, so a list obtained earlier from GetObjects no longer reflects
            // the canvas.
            _objects = new List<PdfOverlayObject>();
            foreach (var (obj, norm) in snap)
            {
                obj.NormalizedBounds = norm;
                obj.IsSelected       = false;
                _objects.Add(obj);
            }
            // Herstel selectie na undo/redo
            if (_selected != null && _objects.Contains(_selected))
                _selected.IsSelected = true;
            else
            {
                // The selected object is absent from the restored state, for example after undoing
                // its AddObject, so the selection is dropped and SelectionChanged fires. A
                // selection that survives raises no event.
                _selected = null;
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
            Invalidate();
        }
    }
}
