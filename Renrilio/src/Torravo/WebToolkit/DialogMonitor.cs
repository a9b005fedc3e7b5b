using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Renrilio.Torravo.WebToolkit
{
    /// <summary>
    /// Watches the dialogs shown on the UI thread (drivers and the SDK open theirs there) and raises
    /// DialogShown once for each. Start and Stop are called on the UI thread.
    /// </summary>
    internal class DialogMonitor : IDisposable
    {
        /// <summary>
        /// How often the UI thread's open forms are looked at, in milliseconds
        /// </summary>
        private const int PollInterval = 200;

        private Timer timer;

        private readonly HashSet<Form> shown = new HashSet<Form>();

        /// <summary>
        /// Raised on the UI thread when a dialog is shown there
        /// </summary>
        public event EventHandler<DialogShownEventArgs> DialogShown;

        /// <summary>
        /// Starts watching; must be called on the UI thread.
        /// </summary>
        public void Start()
        {
            timer = new Timer { Interval = PollInterval };
            timer.Tick += (sender, e) => CheckDialogs();
            timer.Start();
        }

        /// <summary>
        /// Stops watching.
        /// </summary>
        public void Stop()
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }

        /// <summary>
        /// Closes a dialog, as its own close button would.
        /// </summary>
        public void CloseDialog(DialogInformation dialogInformation)
        {
            Form form = Control.FromHandle(dialogInformation.Handle) as Form;
            if (form != null && !form.IsDisposed)
                form.BeginInvoke(new MethodInvoker(form.Close));
        }

        public void Dispose()
        {
            Stop();
        }

        private void CheckDialogs()
        {
            Form[] dialogs = Application.OpenForms.Cast<Form>().Where(f => f.Modal && !f.InvokeRequired).ToArray();
            shown.IntersectWith(dialogs);
            foreach (Form dialog in dialogs.Where(shown.Add))
            {
                DialogShown?.Invoke(this, new DialogShownEventArgs(new DialogInformation(dialog.Handle)));
            }
        }
    }
}
