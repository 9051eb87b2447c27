/*
 * Shows a borderless, topmost notification window for one Popup in the bottom-right of the primary
 * screen's working area. The window paints its own title, message, close button and border, and
 * also holds a logo picture and a link label. A timer drives three states: Opening slides the
 * window up from the screen bottom over one second, Visible holds it for about the popup's
 * timeout, and Closing fades the opacity to zero and then closes the form. Mouse positions are
 * hit-tested against three rectangles computed in the constructor to drive hover, press and click
 * handling. Popup callbacks return PopupAction values, which HandleAction applies on the UI
 * thread.
 */
namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Threading;
    using System.Windows.Forms;

    using Log;

    using Properties;

    /// <summary>
    /// Represents the popup Window that appears from the bottom of the screen when the 
    /// update Window pops up
    /// </summary>
    public class NotifyWindow : Form
    {
        /// <summary>
        /// Length of both the Opening slide and the Closing fade.
        /// </summary>
        private const int TransitionDurationMs = 1000;
        /// <summary>
        /// Timer period during Opening and Closing, which gives about 66 updates per second.
        /// </summary>
        private const int TweenUpdateIntervalMs = 15;

        // Constants copied from Windows.h because this control uses undocumented features
        private const int WPClosebutton = 18;

        /// <summary>
        /// Theme part states for the close button in DrawThemeBackground: normal, hovered and
        /// pressed.
        /// </summary>
        private const int CbsNormal = 1;
        private const int CbsHot = 2;
        private const int CbsPushed = 3;
        /// <summary>
        /// Win32 arguments that place the window above others and show it without taking focus.
        /// </summary>
        private const int HwndTopMost = -1;
        private const int SwpNoActivate = 0x0010;
        private const int ShowNoActivate = 4;

        private static readonly ITracer Log = new OnlinePatchTrace("NotifierApplication.NotifyWindow", "NotifyWnd");
        private static readonly Color TitleColor = Color.Black;
        private static readonly Color TextColor = Color.Black;
        private static readonly Color GradientColor = Color.WhiteSmoke;
        private static readonly Color PressedColor = Color.Red;
        /// <summary>
        /// Nullable so the background painter can fall back to a solid BackColor fill when this is
        /// null.
        /// </summary>
        private static readonly LinearGradientMode? BackgroundStyle = LinearGradientMode.ForwardDiagonal;
        /// <summary>
        /// Starts at the fast interval; TransitionToState sets a new interval for each state.
        /// </summary>
        private readonly System.Windows.Forms.Timer _animationTimer = new System.Windows.Forms.Timer { Interval = TweenUpdateIntervalMs };
        private readonly Popup _popup; // The popup that created this window

        // The Window layout
        // +--------------------------------------------------+
        // |                                        [_][-][x] |
        // |  Title of Window_________________________________| Title     = Popup.Title
        // |                                                  | Text area = Popup.Message (Word-wrapped)
        // |                                                  | W = Popup.Width
        // |                                                  | H = Popup.Height
        // |                                                  | TweenUpdateTime
        // +--------------------------------------------------+
        private readonly string _title = Strings.Get("Title");
        /// <summary>
        /// Hit-test and paint areas in client coordinates, computed once in the constructor from
        /// the given width and height.
        /// </summary>
        private readonly Rectangle _titleRect;
        private readonly Rectangle _closeButtonRect;
        private readonly Rectangle _textAreaRect;
        private readonly StringFormat _stringFormat = new StringFormat
            {
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisWord,
            };

        /// <summary>
        /// The primary screen's working area, which excludes the taskbar. Its Bottom and Height set
        /// the window's start and resting positions.
        /// </summary>
        private readonly Rectangle _screenRect;

        // Used for fade-in fade-out animation
        private readonly int _fullHeight;
        private readonly Font _titleFont;
        private readonly Font _underlinedFont;
        /// <summary>
        /// Start and end of the current state's tween in UTC. TransitionToState sets them and
        /// TweenPosition reads them.
        /// </summary>
        private DateTime _tweeningStartTime;
        private DateTime _tweeningFinishTime;
        /// <summary>
        /// _focusedControl is the child under the mouse. _clickedControl is the child where the
        /// left button went down, and while it is set, hover tracking is frozen.
        /// </summary>
        private ChildControl _focusedControl;
        private ChildControl _clickedControl;
        private State _state; // State of the animation system

        /// <summary>
        /// Fraction of the current state's span that has elapsed: 0 at the start, 1 at the finish,
        /// and above 1 afterwards. For example, 250 ms into a 1000 ms span it returns 0.25.
        /// UpdateForFastTimer clamps the value.
        /// </summary>
        private float TweenPosition
        {
            get
            {
                TimeSpan total = _tweeningFinishTime - _tweeningStartTime;
                TimeSpan remaining = DateTime.UtcNow - _tweeningStartTime;
                return (float)(remaining.TotalSeconds / total.TotalSeconds);
            }
        }

        /// <summary>
        /// Restarts timing even when the state does not change; this is how hovering keeps
        /// extending Visible.
        /// </summary>
        private void TransitionToState(State newState)
        {
            if (_state != newState)
            {
                Log.Debug("{0} Transition {1} -> {2} ({3})", _popup.Id, _state, newState, Text);
            }

            // The Visible span is 90% of the timeout, but its timer first fires after the full
            // timeout, so the position already exceeds 1 on that tick. For example, a 5000 ms
            // timeout gives a 4500 ms span and one tick at 5000 ms. Other states tick every 15 ms
            // across 1000 ms.
            double duration = newState == State.Visible ? _popup.TimeoutMs * 0.90 : TransitionDurationMs;
            int checkDuration = newState == State.Visible ? _popup.TimeoutMs : TweenUpdateIntervalMs;
            _state = newState;
            _tweeningStartTime = DateTime.UtcNow;
            _tweeningFinishTime = _tweeningStartTime.AddMilliseconds(duration);

            // Visible and Closing snap the window to its full height and resting top, so an
            // interrupted slide never leaves it partly open.
            if (newState != State.Opening)
            {
                Rectangle rect = _screenRect;
                Top = rect.Height - _fullHeight;
                Height = _fullHeight;
            }

            // Stopping before changing Interval and starting again makes the countdown run from
            // now.
            _animationTimer.Stop();
            _animationTimer.Interval = checkDuration;
            _animationTimer.Start();

            Log.Debug("{0} Timer started, {1} ms", _popup.Id, checkDuration);
        }

        /// <summary>
        /// Converts screen coordinates, such as Cursor.Position, to client coordinates. Because the
        /// window has no border, its Left and Top equal the client origin.
        /// </summary>
        private Point ToWindow(Point point)
        {
            return new Point(point.X - Left, point.Y - Top);
        }

        private enum State
        {
            Opening,
            Visible,
            Closing,
        }

        private enum ChildControl
        {
            None,
            CloseButton,
            TextArea,
            Title,
        }

        /// <summary>
        /// Default size is 220 by 170 pixels.
        /// </summary>
        public NotifyWindow(Popup popup)
            : this(popup, 220, 170)
        { }

        public NotifyWindow(Popup popup, int width, int height)
        {
            if (popup == null)
            {
                throw new ArgumentNullException("popup");
            }

            _popup = popup;
            // The handler checks InvokeRequired so a close request raised off the UI thread still
            // starts the fade on the UI thread.
            _popup.CloseRequested += () =>
            {
                if (InvokeRequired)
                {
                    Invoke(new Action(() => TransitionToState(State.Closing)));
                }
                else
                {
                    TransitionToState(State.Closing);
                }
            };

            // Ensure a message exists
            if (String.IsNullOrEmpty(popup.Message) || popup.Message.Length < 1)
            {
                throw new ArgumentNullException("The popup must have a message");
            }

            Log.Info("Popup {0} \"{1}\" shown, timeout {2} ms", popup.Id, popup.Message, popup.TimeoutMs);

            ShowInTaskbar = false;
            // Sets the Font that the title and underlined fonts are built from below, so it must
            // run before them.
            InitializeComponent();

            _screenRect = Screen.GetWorkingArea(Screen.PrimaryScreen.Bounds);
            Width = width;
            // The full height is kept separately because the window starts at zero height and
            // grows to this value while Opening.
            _fullHeight = height;

            Text = popup.Message;

            BackColor = Color.SteelBlue;
            FormBorderStyle = FormBorderStyle.None;

            StartPosition = FormStartPosition.Manual;

            // These styles let OnPaint and OnPaintBackground draw the whole window
            // double-buffered, which avoids flicker as the size changes on each tick.
            SetStyle(ControlStyles.UserMouse, true);
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.DoubleBuffer, true);

            _titleFont = new Font(Font.FontFamily, 10, FontStyle.Bold);
            _underlinedFont = new Font(Font, Font.Style | FontStyle.Underline);
            _animationTimer.Tick += (sender, args) => UpdateForFastTimer();
            _closeButtonRect = new Rectangle(width - 21, WPClosebutton, TweenUpdateIntervalMs, TweenUpdateIntervalMs);

            this.Controls.Add(
                new PictureBox
                {
                    Size = new Size(80, 80),
                    Location = new Point(8, 12),
                    BackColor = Color.Transparent,
                    Image = Resources.Ixdevia.ToBitmap(),
                    Visible = true,
                });
            LinkLabel linkLabel = new LinkLabel
            {
                Location = new Point(8, 125),
                BackColor = Color.Transparent,
                ForeColor = Color.Black,
                TextAlign = ContentAlignment.BottomLeft,
                LinkColor = Color.Black,
                Visible = true,
                Text = popup.LinkText ?? String.Empty
            };
            // The link callback's result goes through HandleAction; with no callback, the click is
            // only logged.
            linkLabel.LinkClicked += (sender, e) =>
            {
                Log.Debug("{0} Notification link clicked", _popup.Id);
                if (popup.OnLinkClicked != null)
                {
                    HandleAction(popup.OnLinkClicked());
                }
            };
            this.Controls.Add(linkLabel);

            // Make the window grow from the bottom
            Height = 0;
            // The window starts with zero height at the bottom of the working area. Opening then
            // raises Top and grows Height together.
            Top = _screenRect.Bottom;

            // Right align the popup
            Left = (_screenRect.Width - width) - 11;

            // Align the close button
            _closeButtonRect = new Rectangle(width - 22, 11, TweenUpdateIntervalMs, TweenUpdateIntervalMs);

            // The title is measured wrapped to the width left beside the close button: 220 - 15 -
            // 22 = 183 pixels at the default width. A larger font therefore gives a taller title
            // rectangle.
            using (Graphics fx = CreateGraphics())
            {
                // Increase white space for larger fonts
                SizeF size = fx.MeasureString(_title, _titleFont, width - _closeButtonRect.Width - 22, _stringFormat);
                int titleWidth = (int)Math.Ceiling(size.Width);
                int titleHeight = (int)Math.Ceiling(size.Height);
                _titleRect = new Rectangle(25, 12, titleWidth, titleHeight);
                // The message starts below whichever is lower: 2 pixels under the title, or the
                // close button's bottom at 11 + 15 = 26. For example, a 16-pixel title gives
                // max(12 + 2 + 16, 26) = 30. The text area is then at 8,30 and measures 208 by 170
                // - 45 = 125 at the default size.
                int titleBottom = (int)Math.Max(Math.Ceiling(_titleRect.Top + 2 + size.Height), _closeButtonRect.Bottom);

                // Set text clickable rectangle
                _textAreaRect = new Rectangle(8, titleBottom, width - 12, height - (int)(titleBottom * 1.5));
            }

            // Make this the topmost Window
            NativeMethods.ShowWindow(Handle, ShowNoActivate);
            // Shows the window without activating it and pins it topmost at its start position
            // with zero height, so the popup does not take focus from the current window.
            NativeMethods.SetWindowPos(
                Handle,
                HwndTopMost,
                _screenRect.Width - width - 11,
                _screenRect.Bottom,
                width,
                0,
                SwpNoActivate);

            // A timeout of zero or less skips Opening and Visible: the window snaps to full height
            // and fades out over one second.
            TransitionToState(popup.TimeoutMs > 0 ? State.Opening : State.Closing);
        }

        /// <summary>
        /// Applies a callback's result on the UI thread, calling itself again synchronously through
        /// Invoke when needed. TextUpdated repaints only when the message really changed.
        /// StartClosing starts the fade, and CloseImmediately closes at once. Unknown values are
        /// logged and throw.
        /// </summary>
        private void HandleAction(PopupAction action)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => HandleAction(action)));
                return;
            }

            switch (action)
            {
                case PopupAction.Nothing:
                    return;

                case PopupAction.TextUpdated:
                    // Update UI if some call to the popup object changed the message
                    if (Text != _popup.Message)
                    {
                        Log.Debug("Popup {0} updated text to \"{1}\"", _popup.Id, _popup.Message);
                        Text = _popup.Message;
                        Invalidate();
                    }

                    break;

                case PopupAction.StartClosing:
                    Log.Debug("Popup {0} callback requested slow close", _popup.Id);
                    TransitionToState(State.Closing);
                    break;

                case PopupAction.CloseImmediately:
                    Log.Debug("Popup {0} callback requested immediate close", _popup.Id);
                    Close();
                    break;

                default:
                    Log.Error("Popup {0} callback requested unknown action {1}", _popup.Id, (int)action);
                    throw new ArgumentOutOfRangeException("action");
            }
        }

        /// <summary>
        /// Paints the close button, then the title, then the message, over the background drawn by
        /// OnPaintBackground.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            // Main pop-up window graphics Draws close button
            DrawCloseButton(e.Graphics, _closeButtonRect);

            // Draw Title of control
            using (SolidBrush brush = new SolidBrush(TitleColor))
            {
                e.Graphics.DrawString(_title, _titleFont, brush, _titleRect, _stringFormat);
            }

            // The text area can be clicked, so underline it
            bool underline = _focusedControl == ChildControl.TextArea && _popup.OnTextClicked != null;
            // Red pressed text, like the hover underline, appears only when a text-click callback
            // exists, because otherwise clicking the area does nothing.
            bool pressed = _clickedControl == ChildControl.TextArea && _popup.OnTextClicked != null;
            Font font = underline ? _underlinedFont : Font;

            // Draw Message Text label
            Color color = pressed ? PressedColor : TextColor;
            using (SolidBrush brush = new SolidBrush(color))
            {
                // EllipsisWord trimming cuts an overlong message at a word boundary and adds an
                // ellipsis inside _textAreaRect.
                e.Graphics.DrawString(Text, font, brush, _textAreaRect, _stringFormat);
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Rectangle rect = new Rectangle(0, 0, Width, Height);

            // Draw gradient if style is set, otherwise draw solid
            if (BackgroundStyle == null)
            {
                using (SolidBrush brush = new SolidBrush(BackColor))
                {
                    e.Graphics.FillRectangle(brush, rect);
                }
            }
            else
            {
                // ForwardDiagonal runs from GradientColor at the top-left to BackColor at the
                // bottom-right.
                using (LinearGradientBrush brush = new LinearGradientBrush(rect, GradientColor, BackColor, BackgroundStyle.Value))
                {
                    e.Graphics.FillRectangle(brush, rect);
                }
            }

            DrawBorder(e.Graphics);
        }

        /// <summary>
        /// Runs whichever path calls Close: the close button, CloseImmediately, or the end of
        /// Closing. The popup's OnClosed callback runs before the timer is stopped and disposed.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            Log.Info("Popup {0} \"{1}\" closed", _popup.Id, _popup.Message);

            if (_popup.OnClosed != null)
            {
                _popup.OnClosed();
            }

            _animationTimer.Stop();
            _animationTimer.Dispose();

            base.OnClosed(e);
        }

        /// <summary>
        /// Uses _fullHeight rather than Height, so the border is drawn at its final size while the
        /// window is still growing. The part below the current height lies outside the window.
        /// </summary>
        private void DrawBorder(Graphics graphics)
        {
            // Draw Border effect that has a sunken look effect.
            // Width of border is 8 pixels 
            // using 4 different colors to create shadow and depth

            // Top shadow
            graphics.DrawRectangle(Pens.Silver, 2, 2, Width - 4, _fullHeight - 4);
            graphics.DrawLine(Pens.Silver, 0, 0, Width, 0);
            graphics.DrawLine(Pens.White, 0, 1, Width, 1);
            graphics.DrawLine(Pens.DarkGray, 3, 3, Width - 4, 3);
            graphics.DrawLine(Pens.DimGray, 4, 4, Width - 5, 4);

            // Left shadow
            graphics.DrawLine(Pens.Silver, 0, 0, 0, _fullHeight);
            graphics.DrawLine(Pens.White, 1, 1, 1, _fullHeight);
            graphics.DrawLine(Pens.DarkGray, 3, 3, 3, _fullHeight - 4);
            graphics.DrawLine(Pens.DimGray, 4, 4, 4, _fullHeight - 5);

            // Bottom shadow
            graphics.DrawLine(Pens.DarkGray, 1, _fullHeight - 1, Width - 1, _fullHeight - 1);
            graphics.DrawLine(Pens.White, 3, _fullHeight - 3, Width - 3, _fullHeight - 3);
            graphics.DrawLine(Pens.Silver, 4, _fullHeight - 4, Width - 4, _fullHeight - 4);

            // Right shadow
            graphics.DrawLine(Pens.DarkGray, Width - 1, 1, Width - 1, _fullHeight - 1);
            graphics.DrawLine(Pens.White, Width - 3, 3, Width - 3, _fullHeight - 3);
            graphics.DrawLine(Pens.Silver, Width - 4, 4, Width - 4, _fullHeight - 4);
        }

        private void DrawCloseButton(Graphics fx, Rectangle rect)
        {
            // Detect if visual styles are enabled to decide which type of close button to use
            if (VisualStylesEnabled())
            {
                DrawThemedCloseButton(fx, rect);
            }
            else
            {
                DrawLegacyCloseButton(fx, rect);
            }
        }

        /// <summary>
        /// Falls back to the legacy button when no theme data exists for the window class. Pressed
        /// takes priority over hovered.
        /// </summary>
        private void DrawThemedCloseButton(Graphics fx, Rectangle rect)
        {
            if (fx == null)
            {
                throw new ArgumentNullException("fx", Strings.Get("GraphicObjNullString"));
            }

            IntPtr themeHandle = NativeMethods.OpenThemeData(Handle, "Window");
            if (themeHandle == IntPtr.Zero)
            {
                DrawLegacyCloseButton(fx, rect);
                return;
            }

            int state = CbsNormal;
            if (_clickedControl == ChildControl.CloseButton)
            {
                state = CbsPushed;
            }
            else if (_focusedControl == ChildControl.CloseButton)
            {
                state = CbsHot;
            }

            // The button rectangle serves as both the drawing area and the clip area.
            NativeMethods.RECT windowRect = new NativeMethods.RECT(rect);
            NativeMethods.RECT boundingRect = new NativeMethods.RECT(rect);

            // The Graphics object must not be used while its HDC is held, so the HDC is released
            // right after the native draw and before the theme handle is closed.
            IntPtr hdc = fx.GetHdc();

            NativeMethods.DrawThemeBackground(
                themeHandle,
                hdc,
                WPClosebutton,
                state,
                ref windowRect,
                ref boundingRect);

            fx.ReleaseHdc(hdc);

            NativeMethods.CloseThemeData(themeHandle);
        }

        /// <summary>
        /// The legacy button has no hover look; only pressed and normal.
        /// </summary>
        private void DrawLegacyCloseButton(Graphics fx, Rectangle rect)
        {
            ButtonState buttonState = _clickedControl == ChildControl.CloseButton ? ButtonState.Pushed : ButtonState.Normal;
            ControlPaint.DrawCaptionButton(fx, rect, CaptionButton.Close, buttonState);
        }

        /// <summary>
        /// A missing theme library counts as no visual styles.
        /// </summary>
        private static bool VisualStylesEnabled()
        {
            try
            {
                return NativeMethods.IsThemeActive() == 1;
            }
            catch (DllNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// All three mouse events go to HandleMouseFocus, which reads Cursor.Position itself rather
        /// than the event arguments.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e)
        {
            HandleMouseFocus();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            HandleMouseFocus();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            HandleMouseFocus();
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Ignored while a button is held, so the pressed child keeps its look until release. When
        /// the hovered child changes, the cursor becomes a hand over clickable areas and the window
        /// repaints.
        /// </summary>
        private void HandleMouseFocus()
        {
            if (_clickedControl != ChildControl.None)
            {
                return;
            }

            ChildControl focus = ChildFromPosition(ToWindow(Cursor.Position));
            if (_focusedControl != focus)
            {
                bool hand = focus == ChildControl.TextArea && _popup.OnTextClicked != null
                         || focus == ChildControl.CloseButton;

                Cursor = hand ? Cursors.Hand : Cursors.Default;
                _focusedControl = focus;
                Invalidate();
            }

            // Hovering over any hit area restarts the Visible phase, which also stops a fade that
            // is in progress. A popup with a timeout of zero or less has no Visible phase.
            if (_focusedControl != ChildControl.None && _popup.ResetTimeoutOnMouse && _popup.TimeoutMs > 0)
            {
                // Keep Window open while mouse is inside
                TransitionToState(State.Visible);
            }
        }

        /// <summary>
        /// Checks the close button, then the text area, then the title, so where rectangles overlap
        /// the earlier one wins.
        /// </summary>
        private ChildControl ChildFromPosition(Point position)
        {
            if (_closeButtonRect.Contains(position)) { return ChildControl.CloseButton; }
            if (_textAreaRect.Contains(position)) { return ChildControl.TextArea; }
            if (_titleRect.Contains(position)) { return ChildControl.Title; }
            return ChildControl.None;
        }

        /// <summary>
        /// Records which child the left button went down on; other buttons leave the pressed child
        /// unchanged.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                base.OnMouseDown(e);
                return;
            }

            // Update clicked control
            ChildControl clicked = ChildFromPosition(ToWindow(Cursor.Position));
            if (_clickedControl != clicked)
            {
                _clickedControl = clicked;
                Invalidate();
            }

            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            ChildControl mouseUp = ChildFromPosition(ToWindow(Cursor.Position));
            // A click only counts when the button goes down and up over the same child. Releasing
            // elsewhere cancels the click and clears the pressed child.
            if (e.Button != MouseButtons.Left || mouseUp != _clickedControl)
            {
                _clickedControl = ChildControl.None;
                Invalidate();
                base.OnMouseUp(e);
                return;
            }

            Cursor = Cursors.Default;
            switch (_clickedControl)
            {
                case ChildControl.CloseButton:
                    Log.Debug("{0} Clicked close ({1})", _popup.Id, Text);
                    // Close ends the window at once with no fade, and OnClosed runs the popup's
                    // callback.
                    Close();
                    break;

                case ChildControl.TextArea:
                    Log.Debug("{0} Clicked text area ({1})", _popup.Id, Text);
                    if (_popup.OnTextClicked != null)
                    {
                        HandleAction(_popup.OnTextClicked());
                    }

                    break;

                case ChildControl.Title:
                    Log.Debug("{0} Clicked title ({1})", _popup.Id, Text);
                    // A title click only repaints.
                    Invalidate();
                    break;
            }

            // Clearing the pressed child after handling lets HandleMouseFocus resume hover
            // tracking.
            _clickedControl = ChildControl.None;
            base.OnMouseUp(e);
        }

        /// <summary>
        /// Sets the base font and topmost flag. The ClientSize set here is replaced by the
        /// constructor's Width and the tweened Height.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            ClientSize = new Size(284, 262);
            Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            Name = "NotifyWindow";
            TopMost = true;
            ResumeLayout(false);
        }

        // Called when the animation timer is triggered, to update the dimensions of the Window
        private void UpdateForFastTimer()
        {
            if (IsDisposed)
            {
                _animationTimer.Stop();
                _animationTimer.Dispose();

                // Since this function will be called by the timer and sometimes the forms()
                // are hidden/disposed and keep timer will keep triggering this function so if
                // forms are disposed timer should be stoped and get disposed
                return;
            }

            // If the mouse rests over a hit area, this restarts Visible before the position is
            // read, so this tick does not end the state.
            HandleMouseFocus();

            // Clamping to 1 makes the final frame land exactly on the target, and only then does
            // the state advance.
            float value = TweenPosition;

            bool stateFinished = false;
            if (value > 1f)
            {
                value = 1f;
                stateFinished = true;
            }

            switch (_state)
            {
                case State.Visible:
                    Opacity = 1.0;
                    break;

                case State.Opening:
                    Opacity = 1.0;
                    // Example with the working area's top at 0 and a height of 1040, and a full
                    // height of 170: at 0.5, Top is 955 (halfway from 1040 to 870) and Height is
                    // 85. The bottom edge therefore stays at 1040.
                    Top = (int)Lerp(_screenRect.Bottom, _screenRect.Height - _fullHeight, value);
                    Height = (int)Lerp(0, _fullHeight, value);
                    break;

                case State.Closing:
                    // Opacity falls linearly, for example to 0.75 after 250 ms of the 1000 ms
                    // fade.
                    Opacity = Lerp(1f, 0f, value);
                    break;
            }

            if (stateFinished)
            {
                switch (_state)
                {
                    case State.Opening:
                        TransitionToState(State.Visible);
                        break;

                    case State.Visible:
                        // OnTimeout decides what happens when Visible ends; without it the window
                        // fades out.
                        if (_popup.OnTimeout != null)
                        {
                            HandleAction(_popup.OnTimeout());
                        }
                        else
                        {
                            TransitionToState(State.Closing);
                        }

                        break;

                    case State.Closing:
                        Close();
                        break;
                }
            }
        }

        // Performs linear interpolation between two values, a and b.
        // t indicates the weight between a and b; a value of 1 results in b.
        private static float Lerp(float a, float b, float t)
        {
            return t * (b - a) + a;
        }
    }
}
