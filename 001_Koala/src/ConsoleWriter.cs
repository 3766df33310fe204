/*
 * Sends text written to this writer into a TextArea, posting each write to the UI thread with
 * AsyncInvoke so any thread can write.
 */
using System.IO;
using System.Text;
using Eto.Forms;

namespace Koala
{
    public class ConsoleWriter : TextWriter
    {
        private TextArea _control;

        public ConsoleWriter(TextArea control)
        {
            _control = control;
        }

        public override void Write(char value)
        {
            // Each single character becomes its own posted append.
            Application.Instance.AsyncInvoke(() => _control.Append(value.ToString(), scrollToCursor: true));
        }

        public override void Write(string value)
        {
            Application.Instance.AsyncInvoke(() => _control.Append(value, scrollToCursor: true));
        }

        public override Encoding Encoding => Encoding.UTF8;
    }
}
