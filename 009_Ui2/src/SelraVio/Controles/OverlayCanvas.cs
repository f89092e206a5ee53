/*
 * A transparent WinForms control that draws a list of overlay objects over a page. It lets the
 * user select, move, resize, nudge and delete these objects, and keeps undo/redo as snapshots of
 * every object's state. List order is z-order: painting runs from first to last, so later objects
 * cover earlier ones, and hit tests run backwards, so the topmost object wins. Each edit pushes a
 * snapshot first, and ToonPagina swaps in both the list and the stacks of a History, so each page
 * regime keeps its own steps. A colour-pick mode takes over mouse input and reports sampled
 * colours through events instead of selecting anything.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PDFixer
{
    public class OverlayCanvas : Control
    {
        /// <summary>
        /// The live list being shown and edited; SetObjects and ToonPagina store the caller's list
        /// itself, so edits here are visible to whoever passed it in.
        /// </summary>
        private List<PdfOverlayObject> _objects = new List<PdfOverlayObject>();
        private PdfOverlayObject _selected;
        /// <summary>
        /// None means no drag is running; OnMouseDown sets a grip or Body and OnMouseUp resets it.
        /// </summary>
        private ResizeHandle _activeHandle = ResizeHandle.None;
        private Point _dragStart;
        /// <summary>
        /// Screen bounds at press time; every mouse move is computed from these and the offset from
        /// _dragStart, not from the previous move.
        /// </summary>
        private RectangleF _dragOrigScreen;
        /// <summary>
        /// Normalized bounds at press time; OnMouseUp compares against them to tell a plain click
        /// from a real change.
        /// </summary>
        private RectangleF _preDragNorm;
        /// <summary>
        /// Stays true until a mouse press, undo, redo or another edit resets it, so separate arrow
        /// presses in a row still share one undo step.
        /// </summary>
        private bool _nudgeUndoPushed;     // pijltjes: één snapshot per reeks
        /// <summary>
        /// Updated only in the plain hover branch of OnMouseMove and cleared on mouse leave.
        /// </summary>
        private PdfOverlayObject _hoverObj;
        // Undo: elke stap bewaart de state van élk object.
        private Stack<List<(PdfOverlayObject, object)>> _undoStack = new Stack<List<(PdfOverlayObject, object)>>();
        /// <summary>
        /// Each entry pairs an object reference with its captured state, so restoring reuses the
        /// same instances.
        /// </summary>
        private Stack<List<(PdfOverlayObject, object)>> _redoStack = new Stack<List<(PdfOverlayObject, object)>>();

        /// <summary>Extra tekenlaag die na de objecten over het canvas wordt getekend.</summary>
        public Action<Graphics, Size> BovenlaagTekenen;

        public PdfOverlayObject SelectedObject => _selected;
        /// <summary>
        /// Passed to DrawContent when painting and used as the arrow-key step size.
        /// </summary>
        public float PageScale { get; set; } = 1.3333334f;

        public event EventHandler SelectionChanged;
        /// <summary>
        /// Raised after a drag that changed bounds and on each arrow-key release with a selection.
        /// </summary>
        public event Action<PdfOverlayObject> ObjectManipulated;
        /// <summary>
        /// De inhoud van het canvas is gewijzigd (object toegevoegd, verwijderd,
        /// verplaatst, vervangen) — ook met Ctrl+Z/Y. Een tabblad toont hierop een
        /// indicator dat 'Opslaan' openstaande wijzigingen heeft.
        /// </summary>
        public event EventHandler ContentChanged;
        /// <summary>
        /// Raised after content edits, undo, redo and arrow releases, not on selection changes
        /// alone.
        /// </summary>
        private void NotifyChanged() => ContentChanged?.Invoke(this, EventArgs.Empty);

        // ---------- Kleurpipet ----------
        /// <summary>
        /// In kleurpipet-modus telt een linkerklik als kleurkeuze en wordt er niet
        /// geselecteerd.
        /// </summary>
        public bool ColorPickMode { get; private set; }
        public event EventHandler<Color> ColorPicked;
        public event EventHandler<Color> ColorHovered;
        public event EventHandler ColorPickEnded;

        /// <summary>
        /// Geklikt en vastgezet: de kleur blijft staan, ook na loslaten. Een tweede
        /// klik geeft de pipet weer vrij.
        /// </summary>
        public bool ColorPickLocked { get; private set; }
        public event EventHandler ColorPickLockChanged;

        /// <summary>Leest de kleur van de WYSIWYG-laag op een scherm-punt.</summary>
        public Func<Point, Color?> ColorSampler { get; set; }

        /// <summary>
        /// Standaard-muisaanwijzer op het canvas; gebruikt waar geen eigen
        /// aanwijzer geldt (geen randgreep, pipet uit).
        /// </summary>
        public Cursor RustCursor
        {
            get => _rustCursor;
            // Null falls back to the cross; while the pipette runs the new cursor is only stored
            // and takes effect at CancelColorPick.
            set { _rustCursor = value ?? Cursors.Cross; if (!ColorPickMode) Cursor = _rustCursor; }
        }
        private Cursor _rustCursor = Cursors.Cross;

        /// <summary>Kleurpipet starten (knop).</summary>
        public void BeginColorPick()
        {
            ColorPickMode = true;
            // A new pick always starts unlocked, even if an earlier one ended locked.
            ColorPickLocked = false;
            Cursor = Cursors.Hand;
        }

        /// <summary>Kleurpipet afbreken (Escape), zonder kleurkeuze.</summary>
        public void CancelColorPick()
        {
            // So ColorPickEnded is raised only when a pick was actually running.
            if (!ColorPickMode) return;
            ColorPickMode = false;
            ColorPickLocked = false;
            Cursor = _rustCursor;
            ColorPickEnded?.Invoke(this, EventArgs.Empty);
        }

        public OverlayCanvas()
        {
            // User painting with a transparent back colour lets what lies behind the control show
            // through; double buffering avoids flicker while dragging.
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = _rustCursor; // standaardaanwijzer (Instellingen)
            TabStop = true;     // ontvangt focus → toetsaanslagen (delete, pijltjes)
        }

        /// <summary>
        /// Replaces the list and empties both stacks in place: when they belong to a bound History,
        /// that History loses its steps too, and _gebonden keeps pointing to it.
        /// </summary>
        public void SetObjects(List<PdfOverlayObject> objects)
        {
            if (_selected != null) { _selected.IsSelected = false; _selected = null; }
            _objects = objects ?? new List<PdfOverlayObject>();
            foreach (var o in _objects) o.IsSelected = false;
            _undoStack.Clear(); _redoStack.Clear();
            _nudgeUndoPushed = false;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            Invalidate();
        }

        /// <summary>Geschiedenis van het HUIDIGE paginaregime.</summary>
        public History Geschiedenis => _gebonden;

        /// <summary>
        /// Een undo-stap is toegevoegd (+1) of weer weggenomen (-1).
        /// </summary>
        public event Action<History, int> UndoStap;
        /// <summary>
        /// Set only by ToonPagina and sent with UndoStap so listeners know which regime's step
        /// count changed.
        /// </summary>
        private History _gebonden; // regime waarnaar de stapels nu wijzen

        /// <summary>
        /// Toont objects en koppelt de undo/redo-stapels van h aan het canvas;
        /// de selectie wordt opgeheven.
        /// </summary>
        public void ToonPagina(List<PdfOverlayObject> objects, History h)
        {
            if (objects == null) objects = new List<PdfOverlayObject>();
            // Showing the same list with the same bound History again does nothing, so the current
            // selection survives a redisplay.
            if (ReferenceEquals(objects, _objects) && ReferenceEquals(h, _gebonden) && h != null) return;

            if (_selected != null) { _selected.IsSelected = false; _selected = null; }
            _objects = objects;
            foreach (var o in _objects) o.IsSelected = false;

            // Without a History the page gets fresh empty stacks, so _gebonden is never null after
            // this call.
            if (h == null) h = History.Nieuw();
            _gebonden = h;
            // The stacks are shared by reference: every push, pop and clear on the canvas is
            // visible in h without copying back.
            _undoStack = h.Undo;
            _redoStack = h.Redo;
            _nudgeUndoPushed = false;

            SelectionChanged?.Invoke(this, EventArgs.Empty);
            Invalidate();
        }

        /// <summary>
        /// Geeft de huidige stapels mee en begint zelf met lege stapels.
        /// </summary>
        public History CaptureHistory()
        {
            // The returned History keeps the stacks the canvas had; the canvas continues on new
            // empty ones, while _gebonden still names the History bound earlier.
            var h = new History { Undo = _undoStack, Redo = _redoStack };
            _undoStack = new Stack<List<(PdfOverlayObject, object)>>();
            _redoStack = new Stack<List<(PdfOverlayObject, object)>>();
            return h;
        }
        public void RestoreHistory(History h)
        {
            if (h == null) return;
            // Null stacks in h become fresh empty ones; the object list, selection and _gebonden
            // are left as they are.
            _undoStack = h.Undo ?? new Stack<List<(PdfOverlayObject, object)>>();
            _redoStack = h.Redo ?? new Stack<List<(PdfOverlayObject, object)>>();
            _nudgeUndoPushed = false;
        }

        public List<PdfOverlayObject> GetObjects()
        {
            // Returns the live list; adding or removing through it bypasses undo, selection and
            // change events.
            return _objects;
        }

        public void AddObject(PdfOverlayObject obj)
        {
            // Snapshot first, so undo brings back the list without obj.
            PushUndo();
            _objects.Add(obj);
            // The new object becomes the selection, which raises SelectionChanged and repaints.
            DoSelect(obj);
            _nudgeUndoPushed = false;
            NotifyChanged();
        }

        public void RemoveSelected()
        {
            if (_selected != null)
            {
                PushUndo();
                _objects.Remove(_selected);
                _selected = null;
                _nudgeUndoPushed = false;
                // Selectie is weg: de toolbar moet dit ook mee-ontvangen.
                SelectionChanged?.Invoke(this, EventArgs.Empty);
                Invalidate();
                NotifyChanged();
            }
        }

        // Vervangt in één undo-stap het geselecteerde object door één of meer andere.
        public void ReplaceSelectedWith(params PdfOverlayObject[] newObjects)
        {
            if (_selected == null) return;
            PushUndo();
            _objects.Remove(_selected);
            _selected = null;
            // New objects go to the end of the list, so they are drawn above all others.
            foreach (var o in newObjects) _objects.Add(o);
            // With several new objects the last one is selected; an empty array leaves nothing
            // selected.
            DoSelect(newObjects.Length > 0 ? newObjects[newObjects.Length - 1] : null);
            _nudgeUndoPushed = false;
            Invalidate();
            NotifyChanged();
        }

        public bool KanUndo => _undoStack.Count > 0;
        public bool KanRedo => _redoStack.Count > 0;

        public void Undo()
        {
            // The current state goes onto redo before the popped snapshot is restored, so Redo can
            // return to it.
            if (_undoStack.Count == 0) return;
            _redoStack.Push(TakeSnapshot());
            RestoreSnapshot(_undoStack.Pop());
            _nudgeUndoPushed = false;
            NotifyChanged();
        }

        public void Redo()
        {
            if (_redoStack.Count == 0) return;
            _undoStack.Push(TakeSnapshot());
            RestoreSnapshot(_redoStack.Pop());
            _nudgeUndoPushed = false;
            NotifyChanged();
        }

        /// <summary>Selecteer een vooraf bepaald object (bijv. na toevoegen item)</summary>
        public void Select(PdfOverlayObject obj)
        {
            // Objects not in the current list are ignored, so a stale reference cannot become the
            // selection.
            if (obj != null && _objects.Contains(obj)) DoSelect(obj);
        }

        /// <summary>
        /// Verwijdert de gegeven objecten in één undo-stap.
        /// </summary>
        public void RemoveObjects(IEnumerable<PdfOverlayObject> weg)
        {
            // Only objects present in the list count; with null or no match nothing changes and no
            // undo step is pushed.
            var lijst = weg == null
                ? new List<PdfOverlayObject>()
                : weg.Where(o => _objects.Contains(o)).ToList();
            if (lijst.Count == 0) return;

            PushUndo();
            foreach (var o in lijst) _objects.Remove(o);
            // The selection is cleared, with an event, only when it was among the removed objects.
            if (_selected != null && !_objects.Contains(_selected))
            {
                _selected = null;
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
            _nudgeUndoPushed = false;
            Invalidate();
            NotifyChanged();
        }

        /// <summary>
        /// Laat de lopende muisklik overslaan; wordt gezet tijdens de afhandeling
        /// van MouseDown.
        /// </summary>
        public bool MuisOverslaan { get; set; }

        public void Deselect()
        {
            // Raises no event when nothing is selected.
            if (_selected != null)
            {
                _selected.IsSelected = false;
                _selected = null;
                SelectionChanged?.Invoke(this, EventArgs.Empty);
                Invalidate();
            }
        }

        /// <summary>
        /// Tekent alleen de objecten, zonder selectie of hover; skipDetected slaat
        /// gedetecteerde afbeeldingen en tekstblokken over.
        /// </summary>
        public void PaintObjectsOnly(Graphics g, bool skipDetected = false)
        {
            // Uses the control size as page size, the same mapping OnPaint uses; unlike OnPaint it
            // does not paint the page over images marked Achter.
            var pageSize = new SizeF(Width, Height);
            foreach (var obj in _objects)
            {
                if (skipDetected && (obj is DetectedImageObject || obj is DetectedTextBlockObject)) continue;
                var b = obj.GetScreenBounds(pageSize);
                obj.DrawContent(g, b, PageScale);
            }
        }

        /// <summary>Levert het gerasterde paginabeeld.</summary>
        public Func<System.Drawing.Bitmap> PaginaBeeld { get; set; }
        private void PaginaErover(Graphics g, RectangleF b)
        {
            // Without a PaginaBeeld source or bitmap nothing is drawn, because the static overload
            // returns on a null image.
            var bm = PaginaBeeld?.Invoke();
            PaginaErover(g, bm, new RectangleF(0, 0, Width, Height), b);
        }

        /// <summary>
        /// Tekent de gerasterde pagina binnen b over een object heen.
        /// </summary>
        public static void PaginaErover(Graphics g, System.Drawing.Image pagina, RectangleF paginaVak, RectangleF b)
        {
            // A zero-size page area would divide by zero below, so it draws nothing.
            if (pagina == null || paginaVak.Width <= 0f || paginaVak.Height <= 0f) return;
            // Bitmap pixels per screen unit. Example: an 800×1000 area with a 1600×2000 bitmap
            // gives 2 on both axes.
            float scaleX = pagina.Width / paginaVak.Width;
            float scaleY = pagina.Height / paginaVak.Height;
            var oldInterp = g.InterpolationMode;
            var oldOffset = g.PixelOffsetMode;
            using (var attr = new System.Drawing.Imaging.ImageAttributes())
            {
                // Colours from (235,235,235) up to white become transparent, so the pale page
                // background is dropped and only darker page content covers the object.
                attr.SetColorKey(System.Drawing.Color.FromArgb(235, 235, 235), System.Drawing.Color.White);
                // Mirrored tiling keeps sampling at the bitmap border from pulling in transparent
                // pixels outside the image.
                attr.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                // Floor and ceiling plus one pixel on each side cover partial edge pixels.
                // Example: b = (10.4, 20.6, 50×30) gives a box from (9,19) to (62,52), 53×33
                // pixels; at scale 2 the source starts at (18,38) and is 106×66 pixels.
                var destRect = Rectangle.FromLTRB((int)Math.Floor(b.Left) - 1, (int)Math.Floor(b.Top) - 1,
                                                  (int)Math.Ceiling(b.Right) + 1, (int)Math.Ceiling(b.Bottom) + 1);
                // At about 1:1, nearest-neighbour with half-pixel offset copies pixels exactly
                // instead of blurring them; both modes are restored after drawing.
                if (Math.Abs(scaleX - 1f) < 0.01f && Math.Abs(scaleY - 1f) < 0.01f)
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                }
                // The source rectangle is destRect shifted by the page area's origin and scaled
                // into bitmap pixels.
                g.DrawImage(pagina, destRect,
                    (destRect.X - paginaVak.X) * scaleX, (destRect.Y - paginaVak.Y) * scaleY,
                    destRect.Width * scaleX, destRect.Height * scaleY, GraphicsUnit.Pixel, attr);
            }
            g.InterpolationMode = oldInterp;
            g.PixelOffsetMode = oldOffset;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var pageSize = new SizeF(Width, Height);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // List order is z-order: later objects are painted over earlier ones.
            foreach (var obj in _objects)
            {
                var b = obj.GetScreenBounds(pageSize);
                obj.DrawContent(e.Graphics, b, PageScale);
                // Images marked Achter get the page painted over them, so page content appears in
                // front of the image.
                if (obj is ImageOverlayObject io && io.Achter) PaginaErover(e.Graphics, b);
                // A selected object shows its grips instead of the hover border.
                if (obj.IsSelected) obj.DrawSelectionHandles(e.Graphics, b);
                else if (obj == _hoverObj)
                {
                    // Hover: gestippelde rand rond het object onder de muis.
                    var r = RectangleF.Inflate(b, 2f, 2f);
                    using (var pen = new Pen(Color.FromArgb(150, 90, 84, 200), 1f))
                    {
                        pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                        e.Graphics.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                    }
                }
            }
            // Extra tekenlaag van buitenaf.
            var overlay = BovenlaagTekenen;
            // Exceptions from the outside layer are swallowed so it cannot break painting of the
            // canvas.
            if (overlay != null) { try { overlay(e.Graphics, ClientSize); } catch { } }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hoverObj != null)
            {
                _hoverObj = null;
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Reset before base.OnMouseDown raises MouseDown, so only a handler of this very click
            // can set it.
            MuisOverslaan = false;
            base.OnMouseDown(e);
            // Een handler van MouseDown kan deze klik laten overslaan.
            if (MuisOverslaan) { MuisOverslaan = false; _activeHandle = ResizeHandle.None; return; }

            // Focus lets the canvas receive Delete and arrow keys after a click.
            Focus();
            // A mouse press ends any arrow-key run, so the next nudge gets its own undo step.
            _nudgeUndoPushed = false;

            // Kleurpipet: nooit selecteren.
            if (ColorPickMode && e.Button == MouseButtons.Left)
            {
                // If the sampler is missing, throws or gives no colour, the pick stays unlocked
                // and nothing is raised.
                if (!ColorPickLocked)
                {
                    // Eerste klik: kleurkeuze vasthouden.
                    Color? k = null; try { k = ColorSampler?.Invoke(e.Location); } catch { }
                    if (k.HasValue) { ColorPicked?.Invoke(this, k.Value); ColorPickLocked = true; ColorPickLockChanged?.Invoke(this, EventArgs.Empty); }
                }
                else
                {
                    // Tweede klik: vergrendeling vrijgeven.
                    ColorPickLocked = false; ColorPickLockChanged?.Invoke(this, EventArgs.Empty);
                    // After unlocking, the colour under the mouse is reported as hover so the
                    // preview follows the mouse again at once.
                    Color? k = null; try { k = ColorSampler?.Invoke(e.Location); } catch { }
                    if (k.HasValue) ColorHovered?.Invoke(this, k.Value);
                }
                return;
            }
            // Rechtsklik breekt de kleurpipet af.
            if (ColorPickMode && e.Button == MouseButtons.Right)
            {
                CancelColorPick();
                return;
            }
            var pageSize = new SizeF(Width, Height);
            var pt = (PointF)e.Location;

            // Eerst een greep van het geselecteerde object.
            if (_selected != null)
            {
                // Grips of the selection are tested before any body, so a grip wins even where
                // another object lies on top.
                var handle = _selected.HitTest(pt, pageSize);
                if (handle != ResizeHandle.None)
                {
                    // Pushed directly instead of through PushUndo: redo is cleared and UndoStap
                    // raised only in OnMouseUp, once the drag has changed something.
                    _undoStack.Push(TakeSnapshot());
                    _preDragNorm = _selected.NormalizedBounds;
                    _activeHandle = handle;
                    _dragStart = e.Location;
                    _dragOrigScreen = _selected.GetScreenBounds(pageSize);
                    return;
                }
            }

            // Anders het bovenste object onder de muis selecteren en verplaatsen.
            for (int i = _objects.Count - 1; i >= 0; i--)
            {
                // Walks from the end, so the topmost object is hit first.
                if (_objects[i].GetScreenBounds(pageSize).Contains(pt))
                {
                    DoSelect(_objects[i]);
                    _undoStack.Push(TakeSnapshot());
                    _preDragNorm = _selected.NormalizedBounds;
                    _activeHandle = ResizeHandle.Body;
                    _dragStart = e.Location;
                    _dragOrigScreen = _selected.GetScreenBounds(pageSize);
                    return;
                }
            }

            // A click on empty canvas clears the selection.
            Deselect();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            var pageSize = new SizeF(Width, Height);
            // Drag branch: only while the left button is down and OnMouseDown started a grip or
            // body drag.
            if (e.Button == MouseButtons.Left && _selected != null && _activeHandle != ResizeHandle.None)
            {
                float lockedRatio = 0f;
                // Shift keert het standaard behoud van verhouding om.
                bool shiftHeld = (ModifierKeys & Keys.Shift) != 0;
                // The ratio is locked when exactly one of the object's default and Shift is true;
                // body moves never lock, and a zero-height start box is skipped to avoid dividing
                // by zero.
                if (_selected.KeepAspectByDefault != shiftHeld && _activeHandle != ResizeHandle.Body && _dragOrigScreen.Height > 0)
                    lockedRatio = _dragOrigScreen.Width / _dragOrigScreen.Height;

                var newBounds = PdfOverlayObject.ApplyResize(_activeHandle, _dragStart, e.Location, _dragOrigScreen, lockedRatio);
                // Binnen het canvas houden.
                float lo = Math.Min(0f, Width - newBounds.Width), hi = Math.Max(0f, Width - newBounds.Width);
                float lo2 = Math.Min(0f, Height - newBounds.Height), hi2 = Math.Max(0f, Height - newBounds.Height);
                newBounds.X = Math.Max(lo, Math.Min(hi, newBounds.X));
                newBounds.Y = Math.Max(lo2, Math.Min(hi2, newBounds.Y));
                _selected.SetFromScreenBounds(newBounds, pageSize);
                Invalidate();
            }
            else if (ColorPickMode)
            {
                Cursor = Cursors.Hand;
                // Vastgezette kleur: geen hover-voorbeeld.
                if (!ColorPickLocked && ColorHovered != null)
                {
                    Color? hc = null; try { hc = ColorSampler?.Invoke(e.Location); } catch { }
                    if (hc.HasValue) { ColorHovered(this, hc.Value); }
                }
            }
            else
            {
                // Hover en greepcursors.
                var hitHandle = ResizeHandle.None;
                if (_selected != null) hitHandle = _selected.HitTest((PointF)e.Location, pageSize);

                PdfOverlayObject newHover = null;
                // The same topmost-first search as OnMouseDown; a grip hit above takes precedence,
                // otherwise an object body gives the Body cursor.
                for (int i = _objects.Count - 1; i >= 0; i--)
                {
                    if (_objects[i].GetScreenBounds(pageSize).Contains(e.Location))
                    {
                        newHover = _objects[i];
                        break;
                    }
                }
                if (hitHandle == ResizeHandle.None && newHover != null)
                {
                    hitHandle = ResizeHandle.Body; 
                }
                // Repaints only when the hovered object changes, not on every move.
                if (newHover != _hoverObj)
                {
                    _hoverObj = newHover;
                    Invalidate(); 
                }
                Cursor = hitHandle == ResizeHandle.None ? _rustCursor : PdfOverlayObject.GetCursor(hitHandle);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Only a press that started a drag pushed a snapshot, so only then is there one to
            // keep or drop.
            if (_activeHandle != ResizeHandle.None && _selected != null)
            {
                // Compared in normalized form against the bounds saved by OnMouseDown.
                if (_selected.NormalizedBounds == _preDragNorm)
                {
                    // Een klik zonder sleep: de undo-stap weer weghalen.
                    if (_undoStack.Count > 0) _undoStack.Pop();
                }
                else { _redoStack.Clear(); UndoStap?.Invoke(_gebonden, +1); ObjectManipulated?.Invoke(_selected); NotifyChanged(); }
            }
                
            // Cleared on every release, which ends any drag.
            _activeHandle = ResizeHandle.None;
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            // Each arrow release reports the selection as manipulated and the content as changed,
            // whether or not the press moved it.
            if ((e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.Up || e.KeyCode == Keys.Down) && _selected != null)
            {
                ObjectManipulated?.Invoke(_selected);
                NotifyChanged();
            }
        }

        protected override bool IsInputKey(Keys keyData)
        {
            var k = keyData & Keys.KeyCode;
            // Arrows are marked as input keys; otherwise WinForms uses them for focus navigation
            // and OnKeyDown never sees them.
            if (k == Keys.Left || k == Keys.Right || k == Keys.Up || k == Keys.Down) return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            // Esc breekt de kleurpipet af.
            if (e.KeyCode == Keys.Escape && ColorPickMode)
            {
                CancelColorPick();
                e.Handled = true;
                return;
            }

            // Nudging and deleting need a selection.
            if (_selected == null) return;
            
            var pageSize = new SizeF(Width, Height);
            var b = _selected.GetScreenBounds(pageSize);
            // Step in screen pixels: PageScale, or 1 when PageScale is at most 0.01. Example: at
            // 1.3333334 one press moves about 1.33 pixels, with Shift about 13.33.
            float delicFein = PageScale > 0.01f ? PageScale : 1f;
            float moveStep = (e.Shift ? 10 : 1) * delicFein;
            bool bewogen = false;

            switch (e.KeyCode)
            {
                // Backspace deletes too; RemoveSelected pushes its own undo step and resets the
                // arrow run.
                case Keys.Delete: case Keys.Back: RemoveSelected(); e.Handled = true; return;
                case Keys.Left: b.X -= moveStep; bewogen = true; break;
                case Keys.Right: b.X += moveStep; bewogen = true; break;
                case Keys.Up: b.Y -= moveStep; bewogen = true; break;
                case Keys.Down: b.Y += moveStep; bewogen = true; break;
            }
            if (bewogen)
            {
                // Taken before the new bounds are applied, so undo returns to where the arrow run
                // began.
                PushUndoBatched();
                // Binnen het canvas houden, net als bij muis-slepen.
                float lo = Math.Min(0f, Width - b.Width), hi = Math.Max(0f, Width - b.Width);
                float lo2 = Math.Min(0f, Height - b.Height), hi2 = Math.Max(0f, Height - b.Height);
                b.X = Math.Max(lo, Math.Min(hi, b.X));
                b.Y = Math.Max(lo2, Math.Min(hi2, b.Y));
                _selected.SetFromScreenBounds(b, pageSize);
                e.Handled = true;
                Invalidate();
            }
        }

        /// <summary>
        /// Moves the IsSelected flag to obj and raises SelectionChanged, even when obj was already
        /// selected.
        /// </summary>
        private void DoSelect(PdfOverlayObject obj)
        {
            if (_selected != null) _selected.IsSelected = false;
            _selected = obj;
            if (_selected != null) _selected.IsSelected = true;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            Invalidate();
        }

        /// <summary>
        /// Captures every object, so each undo step holds one state per object.
        /// </summary>
        private List<(PdfOverlayObject, object)> TakeSnapshot()
            => _objects.Select(o => (o, (object)o.CaptureState())).ToList();

        /// <summary>
        /// Any new edit clears redo, and UndoStap tells listeners that the bound History gained one
        /// step.
        /// </summary>
        private void PushUndo()
        {
            _undoStack.Push(TakeSnapshot());
            _redoStack.Clear();
            UndoStap?.Invoke(_gebonden, +1);
        }

        /// <summary>
        /// Legt van buitenaf een ongedaan-maken-stap vast.
        /// </summary>
        public void PushUndoStep()
        {
            PushUndo();
            // Following the existing comment: this keeps the next nudge from being merged into
            // this step.
            _nudgeUndoPushed = false; // volgende pijltje start een nieuwe reeks
        }

        /// <summary>
        /// Legt een ongedaan-maken-stap vast, maar slechts één per reeks.
        /// </summary>
        public void PushUndoBatched()
        {
            // Only the first call of a run pushes; later calls return until something sets
            // _nudgeUndoPushed back to false.
            if (_nudgeUndoPushed) return;
            PushUndo();
            _nudgeUndoPushed = true;
        }

        /// <summary>
        /// Rebuilds the list in snapshot order from the stored objects and states: objects added
        /// after the snapshot drop out, and removed ones return at their old position.
        /// </summary>
        private void RestoreSnapshot(List<(PdfOverlayObject, object)> snap)
        {
            foreach (var o in _objects) o.IsSelected = false;
            _objects.Clear();
            foreach (var (obj, state) in snap)
            {
                obj.RestoreState(state);
                obj.IsSelected = false;
                _objects.Add(obj);
            }
            // The selection survives if its object is in the restored list; in that case no
            // SelectionChanged is raised.
            if (_selected != null && _objects.Contains(_selected))
                _selected.IsSelected = true;
            else
            {
                _selected = null;
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
            Invalidate();
        }

        /// <summary>
        /// Ongedaan-maken/opnieuwdoen van ÉÉN paginaregime — elk regime draagt het
        /// zijne, zodat geen overstap vreemde stappen meedraagt.
        /// </summary>
        public sealed class History
        {
            /// <summary>
            /// While this History is bound, the canvas works on these very stack instances.
            /// </summary>
            internal Stack<List<(PdfOverlayObject, object)>> Undo;
            internal Stack<List<(PdfOverlayObject, object)>> Redo;
            /// <summary>
            /// Starts with two empty stacks, as ToonPagina uses when given no History.
            /// </summary>
            public static History Nieuw() => new History
            { Undo = new Stack<List<(PdfOverlayObject, object)>>(),
              Redo = new Stack<List<(PdfOverlayObject, object)>>() };
            /// <summary>
            /// Null-safe, because a History built without Nieuw may lack a stack.
            /// </summary>
            public bool KanUndo => Undo != null && Undo.Count > 0;
            public bool KanRedo => Redo != null && Redo.Count > 0;
            /// <summary>
            /// Clears redo in place, which also clears the canvas's redo while this History is
            /// bound.
            /// </summary>
            public void WisRedo() { if (Redo != null) Redo.Clear(); }
        }
    }
}
