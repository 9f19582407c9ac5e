/*
 * A TextBox that keeps the typed password in a MaskedBuffer and lets the base control display only
 * asterisks. WndProc appends printable ASCII characters to the buffer and turns them into '*'
 * before the base control sees them, and Backspace removes from the buffer. Caret-moving keys and
 * most mouse buttons are swallowed, and a left click only takes focus. A right click opens a Paste
 * menu that works only on an empty field with a captured clipboard. OnChange is raised after
 * buffer changes, and KeyPreview on every WM_CHAR.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GARDELIX.Passwords;

namespace GARDELIX.Forms
{
    public class PasswordEdit: TextBox
    {
        private const int WM_USER = 0x400;

        public const int WM_PASSWORD_CHAR = WM_USER + 190;

        private const Int32 WM_KEYDOWN = 0x0100;
        private const Int32 WM_CHAR = 0x0102;
        private const Int32 WM_LBUTTONDOWN = 0x0201;
        private const Int32 WM_LBUTTONUP = 0x0202;
        private const Int32 WM_LBUTTONDBLCLK = 0x0203;
        private const Int32 WM_RBUTTONDOWN = 0x0204;
        private const Int32 WM_RBUTTONUP = 0x0205;
        private const Int32 WM_RBUTTONDBLCLK = 0x0206;
        private const Int32 WM_MBUTTONDOWN = 0x0207;
        private const Int32 WM_MBUTTONUP = 0x0208;
        private const Int32 WM_MBUTTONDBLCLK = 0x0209;

        private const Int32 VK_BACK = 0x08;
        private const Int32 VK_INSERT = 0x2D;
        private const Int32 VK_HOME = 0x24;
        private const Int32 VK_LEFT = 0x25;
        private const Int32 VK_UP = 0x26;
        private const Int32 VK_RIGHT = 0x27;
        private const Int32 VK_DOWN = 0x28;
        private const Int32 VK_DELETE = 0x2E;

        private static readonly Dictionary<Language, Dictionary<Int32, string>> strings = new Dictionary<Language, Dictionary<int, string>>
        {
            {Language.RU, new Dictionary<int, string>
            {
                { 0, "Вставить"},
            }},
            {Language.EN, new Dictionary<int, string>
            {
                { 0, "Paste" },
            }},
        };

        private ContextMenu mnuPopupMenu;
        private MaskedBuffer msbPasswordBuffer;
        private MaskedBuffer msbClipboard;
        /// <summary>
        /// WM_KEYDOWN for these keys never reaches the TextBox, so the caret cannot be moved into
        /// the asterisks and text ahead of it cannot be deleted. Backspace is absent here because
        /// it is handled through WM_CHAR.
        /// </summary>
        private List<Int32> lstKeyDownVKs = new List<Int32> { VK_DELETE, VK_DOWN, VK_HOME, VK_INSERT, VK_LEFT, VK_RIGHT, VK_UP };

        public EventHandler KeyPreview;
        public EventHandler OnChange;

        public MaskedBuffer Password { get { return msbPasswordBuffer; } }

        public PasswordEdit(): base()
        {
            // The menu label is picked from the language current at construction and is not
            // updated afterwards.
            MenuItem mnuPaste = new MenuItem(strings[LocalizableForm.language][0]);
            mnuPaste.Click += new EventHandler(PasteClick);
            mnuPopupMenu = new ContextMenu(new MenuItem[] { mnuPaste });
            ContextMenu = mnuPopupMenu;
            msbPasswordBuffer = new MaskedBuffer();
        }

        protected override void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                mnuPopupMenu.Dispose();
                msbPasswordBuffer.Dispose();
                // msbClipboard stays null until a right click captures the clipboard, and again
                // after a capture that fails.
                if (msbClipboard != null)
                    msbClipboard.Dispose();
            }
            base.Dispose(disposing);
        }

        private void Handle_WM_KEYDOWN(ref Message m)
        {
            if (lstKeyDownVKs.Contains((Int32)m.WParam))
                m.Result = IntPtr.Zero;
            else
                base.WndProc(ref m);
        }

        private Boolean RemoveChar()
        {
            // On an empty buffer nothing is removed and false is returned, so the caller swallows
            // the Backspace and the visible text stays as it is.
            Boolean bRes = !msbPasswordBuffer.isEmpty;
            if (bRes)
            {
                msbPasswordBuffer.Remove(1);
                OnChange?.Invoke(this, null);
            }
            return bRes;
        }

        private Boolean AppendChar(Int32 code)
        {
            // A MaxLength of 0 means no limit; with MaxLength 8 and 8 bytes already stored, the
            // character is rejected.
            Boolean bRes = (MaxLength == 0) || msbPasswordBuffer.Length() < MaxLength;
            if (bRes)
            {
                // Only codes 0x20 to 0x7F reach here, so keeping the low byte loses nothing.
                msbPasswordBuffer.Append((Byte)(code & 0xFF));
                OnChange?.Invoke(this, null);
            }
            return bRes;
        }

        private void Handle_WM_CHAR(ref Message m)
        {
            // Raised for every WM_CHAR before any filtering, including the zero-code messages that
            // PasteClick sends.
            KeyPreview?.Invoke(this, new KeyPreviewArgs { intKeyCode = (Int32)m.WParam });
            if (((Int32)m.WParam) == VK_BACK)
            {
                if (RemoveChar())
                    base.WndProc(ref m);
                else
                    m.Result = IntPtr.Zero;
            }
            else if ((0x20 <= (Int32)m.WParam) && ((Int32)m.WParam <= 0x7F))
            {
                if (AppendChar((Int32)m.WParam))
                {
                    m.WParam = new IntPtr(0x2A);    // Заменить вводимую цифру/букву на звездочку прежде чем выводить ее на экран
                    base.WndProc(ref m);
                }
                else
                    m.Result = IntPtr.Zero;
            }
            else if (m.WParam == IntPtr.Zero)
            {
                // A zero code draws an asterisk without touching the buffer; PasteClick relies on
                // this to show one asterisk per pasted byte.
                m.WParam = new IntPtr(0x2A);    // IME решил почудить? лишний символ, его не обрабатываем!
                base.WndProc(ref m);
            }
            else
                m.Result = IntPtr.Zero;
        }

        /// <summary>
        /// Each right click discards the previous clipboard capture before deciding whether Paste
        /// is enabled, and the message is not passed on to the base control.
        /// </summary>
        private void Handle_WM_RBUTTONDOWN(ref Message m)
        {
            if (msbClipboard != null)
            {
                msbClipboard.Dispose();
                msbClipboard = null;
            }
            // Paste is offered only into an empty field, and only when CaptureClipboard returns a
            // buffer.
            var enabled = msbPasswordBuffer.isEmpty;
            if (enabled)
            {
                msbClipboard = MaskedBuffer.CaptureClipboard();
                enabled = msbClipboard != null;
            }
            mnuPopupMenu.MenuItems[0].Enabled = enabled;
            // Extract the coordinates from the LPARAM value.
            Int32 lParam = (Int32)m.LParam;
            // The low word is x and the high word is y, relative to this control; for example,
            // lParam 0x00140032 gives x 50 and y 20.
            Int32 xPos = lParam & 0xFFFF;
            mnuPopupMenu.Show(this, new Point(xPos, lParam >> 16));
        }
        /// <summary>
        /// Переопределяем оконную процедуру, чтобы реагировать на нужные нам события.
        /// </summary>
        /// <param name="m">Windows message</param>
        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)      
            {
                case WM_KEYDOWN:
                    Handle_WM_KEYDOWN(ref m);
                    break;
                case WM_CHAR:
                    Handle_WM_CHAR(ref m);
                    break;
                case WM_LBUTTONDOWN:    // На левую кнопку мыши клеймимся, и само сообщение пропускать не будем
                    this.Focus();    //  Чтобы по клику мышью у пользователя был фокус на поле ввода
                    m.Result = IntPtr.Zero;
                    break;
                // These buttons are consumed, so the TextBox never sets a selection or caret
                // position from them.
                case WM_LBUTTONUP:
                case WM_LBUTTONDBLCLK:
                case WM_RBUTTONUP:
                case WM_RBUTTONDBLCLK:
                case WM_MBUTTONDOWN:
                case WM_MBUTTONUP:
                case WM_MBUTTONDBLCLK:
                    m.Result = IntPtr.Zero;
                    break;
                case WM_RBUTTONDOWN:    // Правая кнопка - наша особая!
                    Handle_WM_RBUTTONDOWN(ref m);
                    break;
                default:                // Остальное пропускать
                    base.WndProc(ref m);
                    break;
            }
        }

        /// <summary>
        /// Copies the captured clipboard bytes into the buffer in place of any existing contents,
        /// limited to MaxLength when it is positive; for example, 40 captured bytes with MaxLength
        /// 32 paste 32.
        /// </summary>
        private void PasteClick(object sender, EventArgs e)
        {
            if (msbClipboard != null)
            {
                Int32 len = msbClipboard.Length();
                if (MaxLength > 0)
                {
                    if (len > MaxLength)
                        len = MaxLength;
                }
                // Clears the buffer and the asterisks first so the pasted bytes replace any
                // existing contents.
                msbPasswordBuffer.Remove(0);
                Text = string.Empty;
                msbPasswordBuffer.Append(msbClipboard, len);
                // Each synthetic WM_CHAR with a zero code only draws an asterisk, so the text ends
                // up with len asterisks while the buffer already holds the bytes.
                for (Int32 i = 0; i < len; i++)
                {
                    Message m = new Message();
                    m.HWnd = Handle;
                    m.LParam = IntPtr.Zero;
                    m.WParam = IntPtr.Zero;
                    m.Msg = WM_CHAR;
                    Handle_WM_CHAR(ref m);
                }
                // Places the caret after the last asterisk, then raises OnChange once for the
                // whole paste.
                SelectionStart = len;
                SelectionLength = 0;
                OnChange?.Invoke(this, null);
            }
        }
    }
}
