using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Renrilio.Torravo.WebToolkit
{
	/// <summary>
	/// Represents the information about a dialog
	/// </summary>
	public class DialogInformation
    {
        /// <summary>
        /// Retreive the title from the dialog
        /// </summary>
        /// <param name="hwnd">handle of dialog window</param>
        /// <param name="lpString">out title string</param>
        /// <param name="nMaxCount">max count of string</param>
        /// <returns>size of string</returns>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int GetWindowText(IntPtr hwnd, StringBuilder lpString, int nMaxCount);

        /// <summary>
        /// Initialize the information instance
        /// </summary>
        /// <param name="windowHandle">the handle of dialog window</param>
        public DialogInformation(IntPtr windowHandle)
        {
            Handle = windowHandle;
            // The 256-character buffer caps the title; GetWindowText copies at most capacity minus
            // one characters and then a terminating null.
            StringBuilder title = new StringBuilder(256);
            try
            {
                // The return value is ignored. If the call fails or the window has no title, the
                // builder stays empty and so does DialogTitle.
                GetWindowText(Handle, title, title.Capacity);
            }
            catch (EntryPointNotFoundException)
            {
                // Mono's user32 has no GetWindowText: the title is read from the WinForms window.
                title.Append(System.Windows.Forms.Control.FromHandle(Handle)?.Text);
            }
            DialogTitle = title.ToString();
        }

        /// <summary>
        /// Gets the dialog title
        /// </summary>
        public string DialogTitle { get; private set; }

        /// <summary>
        /// Gets the dialog handle
        /// </summary>
        public IntPtr Handle { get; private set; }
	}
}
