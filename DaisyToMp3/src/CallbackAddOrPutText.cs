/*
 * A delegate signature that takes a TextBox, a text and a Utils.CursorPositions value.
 */
using System.Windows.Forms;

namespace DaisyToMp3
{
    public delegate void CallbackAddOrPutText(TextBox tbx, string text, Utils.CursorPositions ps);
}
