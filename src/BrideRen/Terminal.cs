using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BrideRen.Logging;

namespace BrideRen
{
    public class Terminal : UserControl
    {
        private static readonly Queue<(string message, Color color)> MessageQueue = new Queue<(string message, Color color)>();
        private static readonly object QueueLock = new object();
        /// <summary>
        /// Events written before CanDisplayLogs is true. Guarded by QueueLock and replayed first-in
        /// first-out by DrainAll on the UI thread.
        /// </summary>
        private static readonly Queue<LogEventArgs> LogEventQueue = new Queue<LogEventArgs>();
        private static Terminal _instance = null;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// volatile because WriteLog reads this flag from arbitrary threads while the UI thread
        /// sets it.
        /// </summary>
        private volatile bool _canDisplayLogs = false;
        public bool CanDisplayLogs
        {
            get => _canDisplayLogs;
            set
            {
                // CanDisplayLogs is a one-way latch. It can only go from false to true, and
                // assigning false throws, so logging can never be paused again once released.
                if (!value) throw new InvalidOperationException("Can only set CanDisplayLogs to true");
                
                var wasFalse = !_canDisplayLogs;
                _canDisplayLogs = value;
                
                // Only the first false-to-true transition drains the queue. Assigning true again
                // later does nothing extra.
                if (wasFalse && value)
                {
                    DrainAll();
                }
            }
        }
        
        // P/Invoke to send a message to the RichTextBox
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        private RichTextBox TerminalBox { get; }
        private const int EM_SETMARGINS = 211;
        // EC_LEFTMARGIN = 1, EC_RIGHTMARGIN = 2
        private const int EC_LEFTMARGIN = 1;
        private const int EC_RIGHTMARGIN = 2;
        private const int WM_VSCROLL = 277;
        private const int SB_BOTTOM = 7;
        private const int EM_LINESCROLL = 182;

        // --- selection state ---
        [Browsable(false)]
        private bool _isLineSelecting;
        private bool _snappingSelection;
        private bool _didDrag;
        private bool _mouseDownWasInsideSelection;
        private bool _clickInsideSelection;
        private int _anchorLineIndex = -1;
        private int _lastDragLineIndex = -1;
        private int _firstVisibleLineOnMouseDown = -1;

        // Right-click menu for copying selection or a single line
        private ContextMenuStrip? _lineMenu;
        [Browsable(false)]
        public bool LineSelection { get; private set; } = true;

        // Default ON
        // AutoScroll control
        private bool _autoScrollEnabled = true;
        private DateTime _lastUserScrollOrFocus = DateTime.UtcNow;
        private readonly System.Windows.Forms.Timer _autoScrollTimer = new System.Windows.Forms.Timer { Interval = 1000 };

        // Import necessary constants and methods // here we're just hiding the caret
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool HideCaret(IntPtr hWnd);
        
        
        // A tiny RTB subclass that fully intercepts LMB drag and draws NO native selection
        private sealed class LineSelectRichTextBox_NoCaret : RichTextBox
        {
            public bool SuppressNativeSelectionDuringDrag { get; set; } = true;
            private bool _interceptingDrag;

            // keep caret hidden no matter what happens
            private void HideCaretNow()
            {
                try { Terminal.HideCaret(this.Handle); } catch { /* ignore */ }
            }

            protected override void OnEnter(EventArgs e)
            {
                base.OnEnter(e);
                HideCaretNow();
            }

            protected override void OnGotFocus(EventArgs e)
            {
                base.OnGotFocus(e);
                HideCaretNow();
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                HideCaretNow();
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                HideCaretNow();
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                HideCaretNow();
            }

            protected override void OnSelectionChanged(EventArgs e)
            {
                base.OnSelectionChanged(e);
                HideCaretNow(); // selection updates can "revive" the caret; squelch it again
            }


            protected override void WndProc(ref Message m)
            {
                if (!SuppressNativeSelectionDuringDrag)
                {
                    base.WndProc(ref m);
                    return;
                }

                switch (m.Msg)
                {
                    // 1) Start drag: capture LMB, convert to synthesized "down" with Left
                    case 0x0201: // WM_LBUTTONDOWN
                        _interceptingDrag = true;
                        // Capture keeps move and up messages arriving after the pointer leaves the
                        // box, so a drag past the edge still ends with a button-up.
                        this.Capture = true;
                        {
                            // The low word is x and the high word is y. Casting through short
                            // sign-extends, so points left of or above the client area (possible
                            // while captured) come out negative. For example, 0xFFFF gives -1.
                            int p = (int)m.LParam.ToInt64();
                            int x = unchecked((short)(p & 0xFFFF));
                            int y = unchecked((short)((p >> 16) & 0xFFFF));

                            this.OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
                            HideCaretNow();
                        }
                        return;

                    // 2) Drag moves: call OnMouseMove while capturing LMB
                    case 0x0200: // WM_MOUSEMOVE
                        if (_interceptingDrag)
                        {
                            int p = (int)m.LParam.ToInt64();
                            int x = unchecked((short)(p & 0xFFFF));
                            int y = unchecked((short)((p >> 16) & 0xFFFF));

                            this.OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, x, y, 0));
                            HideCaretNow();
                            return;
                        }
                        break;

                    // 3) End drag: release capture, convert to synthesized "up" with Left
                    case 0x0202: // WM_LBUTTONUP
                        if (_interceptingDrag)
                        {
                            int p = (int)m.LParam.ToInt64();
                            int x = unchecked((short)(p & 0xFFFF));
                            int y = unchecked((short)((p >> 16) & 0xFFFF));

                            this.OnMouseUp(new MouseEventArgs(MouseButtons.Left, 0, x, y, 0));
                            _interceptingDrag = false;
                            this.Capture = false;
                            HideCaretNow();
                            return;
                        }
                        break;
                }

                // Intercepted button messages returned above, so the native control neither raises
                // the mouse events a second time nor starts its own selection; the rest pass on.
                base.WndProc(ref m);

                // Some native messages can still revive the caret; kill it if it sneaks back.
                if (m.Msg == 0x0007 /*WM_SETFOCUS*/ ||
                    m.Msg == 0x0008 /*WM_KILLFOCUS*/ ||
                    m.Msg == 0x0201 /*WM_LBUTTONDOWN*/ ||
                    m.Msg == 0x0202 /*WM_LBUTTONUP*/ ||
                    m.Msg == 0x0200 /*WM_MOUSEMOVE*/)
                {
                    HideCaretNow();
                }
            }
        }

        // RTB subclass that intercepts LMB drag for custom line selection
        private sealed class LineSelectRichTextBox : RichTextBox
        {
            // Toggle: we want custom selection only while LMB is held (line-drag).
            public bool SuppressNativeSelectionDuringDrag { get; set; } = true;

            private bool _interceptingDrag;

            private static int LOWORD(int value) => unchecked((short)(value & 0xFFFF));
            private static int HIWORD(int value) => unchecked((short)((value >> 16) & 0xFFFF));

            /// <summary>
            /// While dragging, button-down and mouse-move never reach the native control, so it
            /// never starts its own selection or takes focus from the press. Other messages pass
            /// through.
            /// </summary>
            protected override void WndProc(ref Message m)
            {
                if (!SuppressNativeSelectionDuringDrag)
                {
                    base.WndProc(ref m);
                    return;
                }

                switch (m.Msg)
                {
                    case 0x0201: // WM_LBUTTONDOWN
                        _interceptingDrag = true;
                        Capture = true;
                        {
                            int p = (int)m.LParam.ToInt64();
                            int x = LOWORD(p);
                            int y = HIWORD(p);

                            // Synthesize a "down" that looks like LEFT button pressed,
                            // and do it WITHOUT calling base WndProc (so native won't
                            // request focus / create selection highlight).
                            OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
                        }
                        break;

                    case 0x0200: // WM_MOUSEMOVE
                        if (_interceptingDrag)
                        {
                            int p = (int)m.LParam.ToInt64();
                            int x = LOWORD(p);
                            int y = HIWORD(p);

                            // Synthesize a "move" with LEFT pressed so your OnMouseMove() logic runs.
                            OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, x, y, 0));
                        }
                        // IMPORTANT: do NOT call base.WndProc here while dragging, to avoid native pseudo-selection.
                        break;

                    case 0x0202: // WM_LBUTTONUP
                        if (_interceptingDrag)
                        {
                            int p = (int)m.LParam.ToInt64();
                            int x = LOWORD(p);
                            int y = HIWORD(p);

                            // End of our custom drag.
                            OnMouseUp(new MouseEventArgs(MouseButtons.Left, 0, x, y, 0));
                            _interceptingDrag = false;
                            Capture = false;
                        }
                        else
                        {
                            // If we weren't dragging (e.g., non-LMB up), let base handle it.
                            base.WndProc(ref m);
                        }
                        break;

                    default:
                        base.WndProc(ref m);
                        break;
                }
            }
        }


        // Set the SINGLE public instance, or enforce
        public static Terminal Instance
        {
            get
            {
                if (_instance == null)
                    throw new InvalidOperationException("TerminalControl instance has not been initialized.");
                return _instance;
            }
        }

        [Browsable(false)]
        public bool ShowVerbose { get; private set; }
        [Browsable(false)]
        public bool ShowTrace { get; private set; }
        [Browsable(false)]
        public bool ShowGameLogs { get; private set; }
        [Browsable(false)]
        public bool ShowSCWatcher { get; private set; }

        // Line cap enforcement
        private int _lineLimitUnits = 0;

        /// <summary>
        /// The first constructed Terminal becomes the instance. Any later construction throws after
        /// InitializeComponent has run.
        /// </summary>
        public Terminal()
        {
            InitializeComponent();

            if (_instance == null)
            {
                _instance = this;
            }
            else
            {
                throw new InvalidOperationException("Only one instance of TerminalControl is allowed.");
            }
            var terminalBox = new LineSelectRichTextBox_NoCaret
            {
                Dock = DockStyle.Fill,
                Font = new Font("Consolas", 14, FontStyle.Bold),
                ReadOnly = true,
                BackColor = Color.Black,
                ForeColor = TerminalColors.GetColor(TerminalColor.Default),
                WordWrap = true,
                BorderStyle = BorderStyle.None,
                DetectUrls = false,
                // line-select mode required: suppress native selection during LMB drag
                SuppressNativeSelectionDuringDrag = true
            };
            // Programmatic scrolls (such as from appends) also reset the idle time, which
            // postpones re-enabling follow.
            terminalBox.VScroll += (s, e) =>
            {
                // stop blink on any programmatic scroll too
                _lastUserScrollOrFocus = DateTime.UtcNow;
                // Scrolling away from the bottom stops following; back at the bottom it resumes.
                _autoScrollEnabled = IsAtBottom();
                NukeCaret();
            };

            terminalBox.MouseWheel += (s, e) =>
            {
                _lastUserScrollOrFocus = DateTime.UtcNow;
                NukeCaret(); // wheel forces focus in WinForms; hide the blink
            };


            SetRichTextBoxMargins(terminalBox, leftMargin: 7, rightMargin: 7);

            // Keeps the highlight visible when the box loses focus, for example while the context
            // menu is open.
            terminalBox.HideSelection = false;
            terminalBox.Enter += (s, e) => { _lastUserScrollOrFocus = DateTime.UtcNow; NukeCaret(); };
            terminalBox.Leave += (s, e) => { _lastUserScrollOrFocus = DateTime.UtcNow; NukeCaret(); };

            // hook events
            terminalBox.MouseDown += TerminalBox_MouseDown;
            terminalBox.MouseMove += TerminalBox_MouseMove;
            terminalBox.MouseUp   += TerminalBox_MouseUp;
            terminalBox.KeyDown   += TerminalBox_KeyDown;


            TerminalBox = terminalBox;

            // While following is off, following switches back on after 30 seconds with no scroll,
            // wheel or focus change, checked about once a second.
            _autoScrollTimer.Start();
            _autoScrollTimer.Tick += (s, e) =>
            {
                if (!_autoScrollEnabled)
                {
                    if ((DateTime.UtcNow - _lastUserScrollOrFocus).TotalSeconds >= 30)
                    {
                        _autoScrollEnabled = true;
                        try
                        {
                            // Parking the caret at the end and scrolling to it jumps the view to
                            // the newest line.
                            TerminalBox.SelectionStart = TerminalBox.TextLength;
                            TerminalBox.ScrollToCaret();
                        }
                        catch { }
                    }
                }
            };

            _lineMenu = new ContextMenuStrip();

            var copyItem = new ToolStripMenuItem("Copy");
            copyItem.Click += (s, e) =>
            {
                // If something is selected, put it on the clipboard
                string txt = TerminalBox.SelectedText ?? string.Empty;
                if (txt.Length == 0)
                {
                    // Fallback: if there's no selection (shouldn't happen since we only open the menu
                    // when there IS a selection), copy the whole line under caret.
                    var lineIdx = TerminalBox.GetLineFromCharIndex(TerminalBox.SelectionStart);
                    txt = GetLineText(lineIdx, includeTrailingNewLine: true);
                }
                Clipboard.SetText(txt);

                // Collapse selection (reset baseline)
                TerminalBox.SelectionLength = 0;
                TerminalBox.SelectionStart = TerminalBox.TextLength;
                NukeCaret(); // keep ghost caret behavior
            };

            _lineMenu.Items.Add(copyItem);
            
            Controls.Add(terminalBox);
        }
        
        private void NukeCaret()
        {
            try { HideCaret(TerminalBox.Handle); } catch { }
        }

        /// <summary>
        /// These setters write through Instance, which is always this object since only one
        /// Terminal can be constructed.
        /// </summary>
        public void SetShowVerbose(bool showVerbose)
        {
            Instance.ShowVerbose = showVerbose;
        }

        public void SetShowTrace(bool showTrace)
        {
            Instance.ShowTrace = showTrace;
        }

        public void SetShowGameLogs(bool showGameLogs)
        {
            Instance.ShowGameLogs = showGameLogs;
        }

        public void SetShowSCWatcher(bool showSCWatcher)
        {
            Instance.ShowSCWatcher = showSCWatcher;
        }

        /// <summary>
        /// Set the line cap in units of 10000 lines (0 = unlimited).
        /// </summary>
        /// <param name="units"></param>
        public void SetLineLimitUnits(int units)
        {
            // Negative input is treated as 0, which means no cap.
            if (units < 0) units = 0;
            _lineLimitUnits = units;
        }

        /// <summary>
        /// Example: 3 units is a cap of 30000 lines. Above 214748 units the product overflows int
        /// (unchecked by default), and a negative result counts as unlimited in TrimLinesIfNeeded.
        /// </summary>
        private int EffectiveLineLimit => _lineLimitUnits * 10000;

        /// <summary>
        /// Source names match case-insensitively. Error, Warning, Info and NoLabel lines always
        /// pass. ShowSCWatcher only gates Verbose and Trace lines from SCWatcher.
        /// </summary>
        private bool ShouldDisplay(LogEventArgs e)
        {
            if (e is null) return false;

            var isGameLogs = string.Equals(e.Source, "GameLogs", StringComparison.OrdinalIgnoreCase);
            var isScWatcher = string.Equals(e.Source, "SCWatcher", StringComparison.OrdinalIgnoreCase);

            // Optional integrity check for misuse:
            if (e.Level == LogLevel.GameLog && !isGameLogs)
                throw new InvalidEnumArgumentException("LogLevel.GameLog can only come from a source of GameLogs");
            
            if (e.Level == LogLevel.GameLog && isGameLogs && !ShowGameLogs) return false;

            if (e.Level == LogLevel.Verbose)
            {
                if (!ShowVerbose) return false;
                if (isScWatcher && !ShowSCWatcher) return false;
            }

            if (e.Level == LogLevel.Trace)
            {
                if (!ShowTrace) return false;
                if (isScWatcher && !ShowSCWatcher) return false;
            }

            return true;
        }

        

        /// <summary>
        /// This can be called from any thread. Before display is allowed, events are queued raw and
        /// filtered only when drained, so the Show* flags in force at drain time decide what
        /// appears. Instance throws if no Terminal has been constructed yet, so this must not be
        /// called before construction.
        /// </summary>
        public static void WriteLog(LogEventArgs e)
        {
            if (!Instance.CanDisplayLogs)
            {
                // Checked again under the lock: DrainAll takes it after the flag is set, so an
                // event queued here is always drained.
                lock (QueueLock) { if (!Instance.CanDisplayLogs) { LogEventQueue.Enqueue(e); return; } }
            }

            if (Instance.InvokeRequired)
            {
                Instance.BeginInvoke(new MethodInvoker(() =>
                {
                    Instance.WriteFormattedLog(e);
                }));
            }
            else
            {
                Instance.WriteFormattedLog(e);
            }
        }

        private void WriteFormattedLog(LogEventArgs e)
        {
            string line;
            if (!ShouldDisplay(e))
                return;

            // Measured before appending, because the append itself moves the scroll position and
            // would make the user look "at bottom".
            var atBottom  = IsAtBottom();
            var firstVis  = GetFirstVisibleLine();

            // 🔒 Preserve user selection
            var oldStart     = TerminalBox.SelectionStart;
            var oldLen       = TerminalBox.SelectionLength;
            var hadUserSelection = oldLen > 0;

            bool NameBeforeLevel = false;
            // ----- Build pieces -----
            var nameToken = $"[{e.Source ?? string.Empty}]".PadRight(11) + " ";          // [Source] padded
            // NoLabel gets 10 blanks so the source column stays aligned with labelled lines.
            // "[Info]" pads to 9 plus a space, also 10.
            var levelToken = e.Level == LogLevel.NoLabel
                ? string.Empty.PadRight(9) + " "                                        // empty badge + space
                : $"[{e.Level}]".PadRight(9) + " ";                                     // [Level] padded + space
            var message = e.Message ?? string.Empty;

            // Combined line we’ll measure offsets against
            if (NameBeforeLevel)
            {
                // Layout: [Source] [Level] Message
                line = nameToken + levelToken + message;
            }
            else
            {
                // Layout: [Level] [Source] Message
                line = levelToken + nameToken + message;
            }

            // Paint colors with absolute highlighting
            var sourceColor  = e.DefaultColor;       // source color always as supplied (DefaultColor)
            var levelColor   = MapLevelToColor(e);   // from LogLevel (or DefaultColor if NoLabel)
            var italicMessage = false;

            var isGameLogs = string.Equals(e.Source, "GameLogs", StringComparison.OrdinalIgnoreCase);
            var isTerminal = string.Equals(e.Source, "Terminal", StringComparison.OrdinalIgnoreCase);

            // message color
            Color messageColor = e.Level switch
            {
                LogLevel.Error     => levelColor,
                LogLevel.Warning   => levelColor,
                LogLevel.Info      => e.CustomColor ?? e.DefaultColor,
                LogLevel.Verbose   => isTerminal ? levelColor : e.DefaultColor,
                LogLevel.Trace     => e.CustomColor ?? e.DefaultColor,
                _                  => e.CustomColor ?? e.DefaultColor
            };

            WithRedrawSuspended(TerminalBox, () =>
            {
                // Offsets are taken from the old end of text, because AppendText always adds at
                // the end. Every Select below is relative to this point.
                var lineStart = TerminalBox.TextLength; // where we append

                TerminalBox.AppendText(line + Environment.NewLine);

                if (NameBeforeLevel)
                {
                    // LAYOUT: [Source] [Level] Message
                    // offsets within `line`

                    // --- Source token first ---
                    TerminalBox.Select(lineStart, nameToken.Length);
                    TerminalBox.SelectionColor = sourceColor;

                    // --- Level token second (if present) ---
                    if (levelToken.Length > 0)
                    {
                        TerminalBox.Select(lineStart + nameToken.Length, levelToken.Length);
                        TerminalBox.SelectionColor = levelColor;
                    }

                    // --- Message after both ---
                    int msgStart = lineStart + nameToken.Length + levelToken.Length;
                    TerminalBox.Select(msgStart, message.Length);
                    TerminalBox.SelectionColor = messageColor;

                    if (italicMessage && message.Length > 0)
                    {
                        var originalFont = TerminalBox.SelectionFont ?? TerminalBox.Font;
                        var italicFont   = new Font(originalFont, FontStyle.Italic); // reuse base to preserve family/size/weight
                        TerminalBox.SelectionFont = italicFont;
                    }
                }
                else
                {
                    // --- LEVEL token first (if present) ---
                    if (levelToken.Length > 0)
                    {
                        TerminalBox.Select(lineStart, levelToken.Length);
                        TerminalBox.SelectionColor = levelColor;
                    }

                    // --- Source token second ---
                    TerminalBox.Select(lineStart + levelToken.Length, nameToken.Length);
                    TerminalBox.SelectionColor = sourceColor;

                    // --- Message after both ---
                    int msgStart = lineStart + levelToken.Length + nameToken.Length;
                    TerminalBox.Select(msgStart, message.Length);
                    TerminalBox.SelectionColor = messageColor;

                    if (italicMessage && message.Length > 0)
                    {
                        var originalFont = TerminalBox.SelectionFont ?? TerminalBox.Font;
                        var italicFont   = new Font(originalFont, FontStyle.Italic); // reuse base to preserve family/size/weight
                        TerminalBox.SelectionFont = italicFont;
                    }
                }

                // 🔙 Restore user selection (or default to caret at end if none)
                if (hadUserSelection)
                {
                    TerminalBox.SelectionStart  = oldStart;
                    TerminalBox.SelectionLength = oldLen;
                }
                else
                {
                    TerminalBox.SelectionStart  = TerminalBox.TextLength;
                    TerminalBox.SelectionLength = 0;
                }

                // Reset selection context so subsequent lines aren’t subtly styled
                TerminalBox.SelectionColor = TerminalBox.ForeColor;
                TerminalBox.SelectionFont  = TerminalBox.Font;
            });


            // Trimming runs after the append so the cap counts the new line. The scroll decision
            // below still uses the measurements taken before the append.
            TrimLinesIfNeeded();

            if (atBottom)
            {
                ScrollViewportToBottom();
            }
            else
            {
                RestoreFirstVisibleLine(firstVis);
            }

            // Keep auto-scroll behavior, but don’t “activate” selection.
            if (_autoScrollEnabled && !hadUserSelection)
            {
                try { TerminalBox.ScrollToCaret(); }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError($"ScrollToCaret failed: {ex.GetType()} - {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Reading Handle creates the native window if it does not exist yet, so this can run in
        /// the constructor.
        /// </summary>
        private void SetRichTextBoxMargins(RichTextBox box, int leftMargin, int rightMargin)
        {
            // Pack margins into the LParam: loword=left, hiword=right
            IntPtr packed = (IntPtr)((leftMargin & 0xFFFF) | (rightMargin << 16));

            SendMessage(box.Handle, EM_SETMARGINS,
                new IntPtr(EC_LEFTMARGIN | EC_RIGHTMARGIN),
                packed);
        }

        /// <summary>
        /// Reposts itself to the UI thread if needed, because WriteFormattedLog touches the
        /// RichTextBox and must run there.
        /// </summary>
        private void DrainAll()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(DrainAll));
                return;
            }

            lock (QueueLock)
            {
                while (LogEventQueue.Count > 0)
                {
                    var e = LogEventQueue.Dequeue();
                    WriteFormattedLog(e);
                }
            }
        }

        /// <summary>
        /// Trims the top of the terminal when exceeding the configured cap.
        /// Keeps auto-scroll unchanged (bottom-follow) by not altering the current caret/scroll position.
        /// </summary>
        private void TrimLinesIfNeeded()
        {
            // A cap of zero or below means unlimited.
            if (EffectiveLineLimit <= 0) return;

            try
            {
                int lineCount = TerminalBox.Lines.Length;
                if (lineCount > EffectiveLineLimit)
                {
                    int removeCount = lineCount - EffectiveLineLimit;
                    int cutIndex = TerminalBox.GetFirstCharIndexFromLine(Math.Max(0, removeCount));
                    // Nothing is cut when the cut point is 0 or negative.
                    if (cutIndex > 0)
                    {
                        int selStart = TerminalBox.SelectionStart, selEnd = selStart + TerminalBox.SelectionLength;
                        TerminalBox.Select(0, cutIndex);
                        TerminalBox.SelectedText = string.Empty;
                        // The caret or selection goes back where it was, less the removed text.
                        int newStart = Math.Max(0, selStart - cutIndex);
                        TerminalBox.Select(newStart, Math.Max(0, selEnd - cutIndex) - newStart);
                    }
                }
            }
            catch
            {
                // ignore trimming issues to avoid breaking writes
            }
        }
        
        /// <summary>
        /// Maps custom or difficult to stylize LogLevels to their UI colors
        /// </summary>
        private Color MapLevelToColor(LogEventArgs e)
        {
            switch (e.Level)
            {
                case LogLevel.Error:
                    return TerminalColors.GetColor(TerminalColor.Error);
                case LogLevel.Warning:
                    return TerminalColors.GetColor(TerminalColor.Warning);
                case LogLevel.Info:
                    return TerminalColors.GetColor(TerminalColor.Info);
                case LogLevel.Verbose:
                    return TerminalColors.GetColor(TerminalColor.Verbose);
                case LogLevel.Trace:
                    return TerminalColors.GetColor(TerminalColor.Trace);
                default:
                    return e.DefaultColor;
            }
        }

        // ===== Terminal selection behaviors =============================================================
        private void TerminalBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (!LineSelection) return;
            
            // Ctrl+C copies the current selection
            if (e.Control && e.KeyCode == Keys.C)
            {
                // After Copy occurs, collapse selection back to end
                BeginInvoke(new MethodInvoker(() =>
                {
                    TerminalBox.SelectionLength = 0;
                    TerminalBox.SelectionStart = TerminalBox.TextLength;
                    NukeCaret();
                }));
            }
        }

        private void TerminalBox_SelectionChanged(object? sender, EventArgs e)
        {
            if (!LineSelection) return;
            // Changing the selection below raises SelectionChanged again; this flag stops that
            // nested call from snapping a second time.
            if (_snappingSelection)
                return;

            if (TerminalBox.SelectionLength == 0)
                return;

            try
            {
                _snappingSelection = true;

                int selStart = TerminalBox.SelectionStart;
                int selEnd   = selStart + TerminalBox.SelectionLength;

                // Determine the full line(s) covered by the selection
                int startLine = TerminalBox.GetLineFromCharIndex(selStart);
                // The end is exclusive, so step back one char. A selection ending exactly at the
                // first char of the next line would otherwise count that extra line. Using Max
                // with selStart keeps an empty selection on its own line.
                int endLine   = TerminalBox.GetLineFromCharIndex(Math.Max(selEnd - 1, selStart));

                // Snap selection to whole lines
                SelectWholeLineRange(startLine, endLine);
            }
            finally
            {
                _snappingSelection = false;
            }
        }

        /// <summary>
        /// Accepts the bounds in either order and clamps them to the text. It returns early when
        /// nothing changes, which avoids a redundant SelectionChanged.
        /// </summary>
        private void SelectWholeLineRangeVisual(int startLineInclusive, int endLineInclusive)
        {
            if (TerminalBox.TextLength == 0) return;

            int lastLine = TerminalBox.GetLineFromCharIndex(TerminalBox.TextLength);

            // normalize bounds
            int minLine = Math.Max(0, Math.Min(startLineInclusive, endLineInclusive));
            int maxLine = Math.Min(lastLine, Math.Max(startLineInclusive, endLineInclusive));

            int selStart = TerminalBox.GetFirstCharIndexFromLine(minLine);

            int nextLineIndex = maxLine + 1;
            int selEnd = (nextLineIndex <= lastLine)
                ? TerminalBox.GetFirstCharIndexFromLine(nextLineIndex)
                : TerminalBox.TextLength;

            int selLen = Math.Max(0, selEnd - selStart);

            if (TerminalBox.SelectionStart == selStart && TerminalBox.SelectionLength == selLen)
                return;

            TerminalBox.SelectionStart  = selStart;
            TerminalBox.SelectionLength = selLen;
        }

        /// <summary>
        /// Out-of-range indexes are clamped to the nearest line, and an empty box returns an empty
        /// string. The trailing CRLF, LF or CR is trimmed only when asked.
        /// </summary>
        private string GetLineText(int lineIndex, bool includeTrailingNewLine)
        {
            if (TerminalBox.Lines.Length == 0)
                return string.Empty;

            int lines = TerminalBox.Lines.Length;
            int i = Math.Max(0, Math.Min(lineIndex, lines - 1));

            int startChar = TerminalBox.GetFirstCharIndexFromLine(i);
            int endChar   = (i < lines - 1)
                ? TerminalBox.GetFirstCharIndexFromLine(i + 1)
                : TerminalBox.TextLength;

            string raw = TerminalBox.Text.Substring(startChar, endChar - startChar);
            if (!includeTrailingNewLine)
            {
                // Trim CR/LF if present
                if (raw.EndsWith("\r\n", StringComparison.Ordinal)) return raw[..^2];
                if (raw.EndsWith("\n", StringComparison.Ordinal))   return raw[..^1];
                if (raw.EndsWith("\r", StringComparison.Ordinal))   return raw[..^1];
            }
            return raw;
        }
        
        // Suspend repaint without disturbing the “ghost caret”
        private void WithRedrawSuspended(RichTextBox rtb, Action action)
        {
            const int WM_SETREDRAW = 0x000B;

            // WM_SETREDRAW with 0 stops painting and with 1 resumes it. The finally block resumes
            // even if the action throws, and Invalidate is needed because resuming does not
            // repaint by itself.
            SendMessage(rtb.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero); // pause paint
            try
            {
                action();
            }
            finally
            {
                SendMessage(rtb.Handle, WM_SETREDRAW, (IntPtr)1, IntPtr.Zero); // resume paint
                rtb.Invalidate(); // ensure a consistent repaint afterwards
            }
        }

        // Are we at the bottom? Use char-based math that works in wordwrap mode
        private bool IsAtBottom()
        {
            // Fast exit: empty text == bottom
            if (!TerminalBox.IsDisposed && TerminalBox.TextLength == 0) return true;

            // last visible pixel → char index
            int lastChar = TerminalBox.GetCharIndexFromPosition(new Point(1, TerminalBox.ClientSize.Height - 1));
            // We’re basically at the end if the last visible char is (almost) the final char
            return lastChar >= TerminalBox.TextLength - 1 - 1; // tiny slop for CRLF
        }

        // Select whole lines [startLine..endLine]
        private void SelectWholeLineRange(int startLine, int endLine)
        {
            var lines = TerminalBox.Lines.Length;
            if (lines == 0) return;

            startLine = Math.Max(0, Math.Min(startLine, lines - 1));
            endLine   = Math.Max(0, Math.Min(endLine,   lines - 1));
            if (endLine < startLine) (startLine, endLine) = (endLine, startLine);

            int startIdx = TerminalBox.GetFirstCharIndexFromLine(startLine);
            int endIdxExclusive = (endLine + 1 < lines)
                ? TerminalBox.GetFirstCharIndexFromLine(endLine + 1)
                : TerminalBox.TextLength;

            int len = Math.Max(0, endIdxExclusive - startIdx);

            TerminalBox.SelectionStart = startIdx;
            TerminalBox.SelectionLength = len;
        }

        // Char range for a single line: [start, nextStart)
        private (int start, int endExclusive) GetCharRangeForLine(int lineIndex)
        {
            int lines = TerminalBox.Lines.Length;
            if (lines == 0) return (0, 0);

            int i = Math.Max(0, Math.Min(lineIndex, lines - 1));
            int start = TerminalBox.GetFirstCharIndexFromLine(i);
            int endEx = (i < lines - 1) ? TerminalBox.GetFirstCharIndexFromLine(i + 1)
                                        : TerminalBox.TextLength;
            return (start, endEx);
        }

        private void ApplyCharSelection(int startCharInclusive, int endCharExclusive)
        {
            int start = Math.Max(0, Math.Min(startCharInclusive, endCharExclusive));
            // A reversed range collapses to empty rather than being swapped. For example, (10, 4)
            // gives start 4 and length 0.
            int len   = Math.Max(start, endCharExclusive) - start;

            if (TerminalBox.SelectionStart == start && TerminalBox.SelectionLength == len)
                return; // nothing to do

            TerminalBox.SelectionStart = start;
            TerminalBox.SelectionLength = len;
        }

        /// <summary>
        /// The union of the anchor line and the current line, so dragging upward or downward both
        /// select every line in between.
        /// </summary>
        private void ApplySelectionFromAnchorToLine(int currentLine)
        {
            // Ensure we follow the touched/highlighted line(s) during drag.
            var (aStart, aEnd) = GetCharRangeForLine(_anchorLineIndex);
            var (cStart, cEnd) = GetCharRangeForLine(currentLine);

            int start = Math.Min(aStart, cStart);
            int end   = Math.Max(aEnd,   cEnd);

            ApplyCharSelection(start, end);
        }

        private int ClampLineIndex(int lineIndex)
        {
            if (lineIndex < 0) return 0;
            int maxLine = Math.Max(0, TerminalBox.Lines.Length - 1);
            if (lineIndex > maxLine) return maxLine;
            return lineIndex;
        }

        // Convert a client point to a (clamped) line index
        private int GetLineIndexFromPoint(Point clientPoint)
        {
            // GetCharIndexFromPosition returns the nearest character, so a point below the text
            // maps to the last line.
            int charIndex = TerminalBox.GetCharIndexFromPosition(clientPoint);
            int lineIndex = TerminalBox.GetLineFromCharIndex(charIndex);
            return ClampLineIndex(lineIndex);
        }

        // Inclusive char range that covers lines [min..max], where max may be > last visible line
        private void GetCharRangeForLineSpanInclusive(int lineA, int lineB, out int startChar, out int endCharExclusive)
        {
            int start = Math.Min(lineA, lineB);
            int end   = Math.Max(lineA, lineB);

            startChar = TerminalBox.GetFirstCharIndexFromLine(start);

            int nextLineIndex = end + 1;
            if (nextLineIndex < TerminalBox.Lines.Length)
                endCharExclusive = TerminalBox.GetFirstCharIndexFromLine(nextLineIndex);
            else
                endCharExclusive = TerminalBox.TextLength; // include final line entirely
        }

        private void ApplyLineSelection(int lineA, int lineB)
        {
            GetCharRangeForLineSpanInclusive(lineA, lineB, out int start, out int endEx);
            TerminalBox.SelectionStart = start;
            // Max guards against a negative length.
            TerminalBox.SelectionLength = Math.Max(0, endEx - start);
        }

        // Keep view pinned to the bottom when not scrolling
        // Non-caret scroll to bottom
        private void ScrollViewportToBottom()
        {
            // Scrolls the view without moving the caret or selection, so a user's highlight
            // survives new output.
            try { SendMessage(TerminalBox.Handle, WM_VSCROLL, (IntPtr)SB_BOTTOM, IntPtr.Zero); }
            catch { /* ignore */ }
        }

        // Measure & restore first visible line (pixel-stable when preserving position)
        private int GetFirstVisibleLine()
        {
            int firstCharIndex = TerminalBox.GetCharIndexFromPosition(new Point(1, 1));
            return TerminalBox.GetLineFromCharIndex(firstCharIndex);
        }

        private void RestoreFirstVisibleLine(int desiredFirstVisibleLine)
        {
            int currentFirstVisible = GetFirstVisibleLine();
            int delta = desiredFirstVisibleLine - currentFirstVisible;
            if (delta != 0)
            {
                try { SendMessage(TerminalBox.Handle, EM_LINESCROLL, IntPtr.Zero, (IntPtr)delta); }
                catch { /* ignore */ }
            }
        }

        // ---- Events

        private void TerminalBox_MouseDown(object? sender, MouseEventArgs e)
        {
            if (!LineSelection) return;

            int lineIndex = GetLineIndexFromPoint(e.Location);
            // Recorded before the selection changes and Focus runs, so a plain click inside a
            // selection can restore exactly this view on MouseUp.
            _firstVisibleLineOnMouseDown = GetFirstVisibleLine(); // remember exact scroll anchor
            
            
            // LMB = custom line-drag selection
            if (e.Button == MouseButtons.Left)
            {
                _isLineSelecting = true;
                _didDrag = false;

                // Decide if this LMB press starts INSIDE an existing selection
                int selStart = TerminalBox.SelectionStart;
                int selEnd   = selStart + TerminalBox.SelectionLength;
                int selStartLine = TerminalBox.GetLineFromCharIndex(selStart);
                int selEndLine   = TerminalBox.GetLineFromCharIndex(Math.Max(selEnd - 1, selStart));
                bool pressInsideSelection =
                    TerminalBox.SelectionLength > 0 &&
                    lineIndex >= Math.Min(selStartLine, selEndLine) &&
                    lineIndex <= Math.Max(selStartLine, selEndLine);

                _mouseDownWasInsideSelection = pressInsideSelection;
                
                _clickInsideSelection = pressInsideSelection;
                _anchorLineIndex = lineIndex;
                _lastDragLineIndex = lineIndex;

                // If starting a NEW selection, set it now (so a simple click-without-drag still highlights).
                // If clicking inside existing selection, wait to see if it's a drag before clearing.
                if (!pressInsideSelection)
                    ApplyLineSelection(_anchorLineIndex, _lastDragLineIndex);

                // Focus is needed for the Ctrl+C KeyDown handler to receive keys.
                TerminalBox.Focus();
            }

            // RMB = handle on MouseDown, show menu immediately at the cursor
            if (e.Button == MouseButtons.Right)
            {
                var start = TerminalBox.SelectionStart;
                var end   = start + TerminalBox.SelectionLength;
                int startLine = TerminalBox.GetLineFromCharIndex(start);
                int endLine   = TerminalBox.GetLineFromCharIndex(Math.Max(end - 1, start));

                bool clickInsideSelection =
                    TerminalBox.SelectionLength > 0 &&
                    lineIndex >= Math.Min(startLine, endLine) &&
                    lineIndex <= Math.Max(startLine, endLine);

                // The menu opens only when the right-click lands on a selected line. Otherwise the
                // selection is cleared and the caret parked at the end, which lets following
                // resume.
                if (clickInsideSelection)
                {
                    _lineMenu!.Show(TerminalBox, e.Location);
                }
                else
                {
                    // Clear any prior partial selection (caret may wander into it)
                    if (TerminalBox.SelectionLength != 0)
                        TerminalBox.SelectionLength = 0;

                    TerminalBox.SelectionStart = TerminalBox.TextLength;
                }
            }
        }

        private void TerminalBox_MouseMove(object? sender, MouseEventArgs e)
        {
            if (!LineSelection) return;
            if (!_isLineSelecting) return;
            // Synthesized drag moves always report Left, so this passes during a custom drag.
            if (e.Button != MouseButtons.Left) return; // only drag while LMB is held

            _didDrag = true;

            int lineIndex = GetLineIndexFromPoint(e.Location);
            // The selection is reapplied only when the pointer crosses into another line, not on
            // every pixel.
            if (lineIndex != _lastDragLineIndex)
            {
                _lastDragLineIndex = lineIndex;
                // Ensure inclusion of the *final* line even if it’s the end-of-text line
                ApplyLineSelection(_anchorLineIndex, _lastDragLineIndex);
            }
        }

        private void TerminalBox_MouseUp(object? sender, MouseEventArgs e)
        {
            if (!LineSelection) return;
            if (e.Button == MouseButtons.Left && _isLineSelecting)
            {
                _isLineSelecting = false;

                // If this was just a LMB click inside an existing selection (no drag),
                // treat it as "deselect and behave like normal Windows Terminal."
                if (!_didDrag && _clickInsideSelection && TerminalBox.SelectionLength > 0)
                {
                    // Remember where we were on MouseDown (pixel-stable)
                    int originalFirstVisible = _firstVisibleLineOnMouseDown >= 0
                                               ? _firstVisibleLineOnMouseDown
                                               : GetFirstVisibleLine();

                    // Deselect (this alone doesn't change scroll)
                    TerminalBox.SelectionLength = 0;

                    // IMPORTANT: Restore the viewport to the exact pixel position
                    // that the user was already looking at, so nothing 'jumps' or blanks.
                    RestoreFirstVisibleLine(originalFirstVisible);

                    // Hide the native caret (we use our "ghost" mode)
                    NukeCaret();
                }

                // Cleared so the next press starts with fresh click state.
                _didDrag = false;
                _clickInsideSelection = false;
            }
        }

        // ---- Designer plumbing
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            // Terminal
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            Name = "Terminal";
            ResumeLayout(false);
        }
    }
}
