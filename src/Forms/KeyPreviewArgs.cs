/*
 * Carries the raw WM_CHAR code that PasswordEdit passes to its KeyPreview handlers.
 */
using System;
using System.Windows.Forms;

namespace GARDELIX.Forms
{
    public class KeyPreviewArgs : EventArgs
    {
        public Int32 intKeyCode { get; set; }
    };
}
