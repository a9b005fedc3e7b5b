using System;
using System.Threading;
using System.Windows.Forms;

namespace Renrilio.Torravo.WebToolkit
{
    internal class TopMostForm : IWin32Window
    {
        private Form topMostForm;

        private TopMostForm() { }

        public bool InvokeRequired
        {
            get { return topMostForm.InvokeRequired; }
        }

        public IntPtr Handle
        {
            get
            {
                // Off the UI thread, the handle is fetched by marshalling this getter onto the UI
                // thread.
                IntPtr handle;
                if (topMostForm.InvokeRequired)
                {
                    handle = IntPtr.Zero;
                    topMostForm.Invoke((MethodInvoker)(() =>
                    {
                        handle = Handle;
                    }));
                    return handle;
                }
                else
                {
                    return topMostForm.Handle;
                }

            }
        }

        /// <summary>
        /// Creates a new background thread for the entire lifetime of the running executable.
        /// Creates a single instance of TopMostForm for the lifetime of the EXE. Using a ManualResetEvent
        /// the new thread waits until the UI thead has been created and is ready for Invoke.
        /// Additionally, starts the dialog monitoring operation from the same background thread.
        /// </summary>
        /// <param name="dialogMonitor">Monitor class for the PixManager instance</param>
        /// <returns>TopMostForm instance</returns>
        public static TopMostForm RunUIThreadWithMessageLoop(DialogMonitor dialogMonitor)
        {
            ManualResetEvent uiThreadStarted = new ManualResetEvent(false);
            TopMostForm topForm = new TopMostForm();

            Thread uiThread = new Thread(() =>
                {
                    try
                    {
                        // Do nothing, but just make sure everything got set up correctly
                        // These values are never expected to be null
                        if (topForm != null && uiThreadStarted != null)
                        {
                            // The form must be created before Set so that Invoke works as soon as
                            // the caller resumes.
                            Form form = topForm.CreateTopMostForm();
                            uiThreadStarted.Set();
                            dialogMonitor.Start();
                            // Blocks this thread for the life of the message loop; the monitor is
                            // stopped however the loop ends.
                            Application.Run(form);
                        }
                    }
                    catch (InvalidOperationException ex)
                    {
                        WebToolkit.WebToolkitTracer.TraceEvent(System.Diagnostics.TraceEventType.Error, 1, string.Format("Message loop is already running on this thread: {0}", ex.ToString()));
                    }   
                    finally
                    {
                        dialogMonitor.Stop();
                    }
                });

            // STA is required for Windows Forms and common dialogs; a background thread does not
            // keep the process alive.
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.IsBackground = true;

            uiThread.Start();
            // Waits until the form exists; if setup throws first, the event is never set and this
            // wait never returns.
            uiThreadStarted.WaitOne();

            return topForm;
        }

        public void Invoke(Delegate method)
        {
            topMostForm.Invoke(method);
        }

        private Form CreateTopMostForm()
        {
            FormClass formTopMost = new FormClass
            {
                FormBorderStyle = FormBorderStyle.FixedToolWindow,
                StartPosition = FormStartPosition.CenterScreen,

                Width = 1,
                Height = 1,
                Opacity = 0.0,
                ShowInTaskbar = false,

                TopLevel = true,
                TopMost = true,

                MaximizeBox = false,
                ControlBox = false,
                MinimizeBox = false,

                Visible = false
            };

            formTopMost.FormClosing += (sender, e) =>
            {
                // Only user-initiated closes are cancelled, so the form can still close on
                // shutdown.
                e.Cancel = e.CloseReason == CloseReason.UserClosing;
            };

            topMostForm = formTopMost;
            return formTopMost;
        }

        class FormClass : Form
        {
            public FormClass() : base() { }
            protected override void WndProc(ref Message m)
            {
                // Forces the form hidden on every message so that it never becomes visible while
                // it serves as a dialog owner.
                this.Visible = false; // if set to not visible initially, after this the SizeChanged event is called when form is shown
                base.WndProc(ref m);
            }
        }
    }
}
