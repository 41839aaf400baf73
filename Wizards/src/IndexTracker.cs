/*
 * Starts the worker only once the window is shown, so the worker's end events have a window to
 * BeginInvoke onto. Meanwhile a half-second timer copies the shared ProgressMonitor counters into
 * the label. The success, failure and lock events each move to the UI thread and lead into end,
 * which sets DialogResult at most once and so closes the modal dialog. Closing after Cancel also
 * goes through those events, since end is reached from nowhere else.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Synopsis.Email;
using Synopsis.Globals;
using Synopsis.IndexerCore;

namespace Synopsis.Grep
{
    /// <summary>
    /// Progress window of the first (full) index of one library, run in this process on a worker
    /// thread through IndexWorker. Closes with OK when the index succeeded; with Abort when it
    /// failed, the library was locked, or the user cancelled (the worker thread is aborted).
    /// </summary>
    public class IndexTracker : Form
    {
        private IndexWorker worker;
        private Thread thread;
        private bool ended = false;
        private Label lblProgress = new Label();
        private Button btnCancel = new Button();
        private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

        public IndexTracker(string libPath, LocationType locType, OutlookWrapper oa)
        {
            Text = "Indexing";
            ClientSize = new System.Drawing.Size(460, 150);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            // There is no close box, so the user cannot close the window while the worker runs;
            // Cancel is the only way to stop it.
            ControlBox = false;
            Label lblLib = new Label();
            lblLib.Text = "Indexing " + libPath;
            lblLib.SetBounds(10, 10, 440, 35);
            ProgressBar bar = new ProgressBar();
            bar.Style = ProgressBarStyle.Marquee;
            bar.SetBounds(10, 50, 440, 20);
            lblProgress.SetBounds(10, 78, 440, 35);
            btnCancel.Text = "Cancel";
            btnCancel.SetBounds(365, 118, 85, 25);
            btnCancel.Click += new EventHandler(cancel_Click);
            Controls.AddRange(new Control[] { lblLib, bar, lblProgress, btnCancel });
            timer.Interval = 500;
            timer.Tick += new EventHandler(timer_Tick);
            worker = new IndexWorker(libPath, locType, oa, true);
            worker.IndexingSuccess += new IndexingSuccessEventHandler(succeeded);
            worker.IndexingFailure += new IndexingFailureEventHandler(failed);
            // A locked library is reported through the same handler as a failure, so it too ends
            // with Abort.
            worker.IndexingLocked += new IndexingLockedEventHandler(failed);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Reset before the thread starts, so the counters shown belong to this run only.
            ProgressMonitor.reset();
            thread = new Thread(new ThreadStart(worker.work));
            // Background, so a worker that is still running does not keep the process alive after
            // the window is gone.
            thread.IsBackground = true;
            thread.Start();
            timer.Start();
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // Bytes are shown as whole kilobytes by integer division, e.g. 5000 bytes gives 4 KB.
            lblProgress.Text = ProgressMonitor.ProcessedItems + " items, " + (ProgressMonitor.ProcessedBytes / 1024) + " KB\n" + ProgressMonitor.LastArea;
        }

        private void cancel_Click(object sender, EventArgs e)
        {
            btnCancel.Enabled = false;
            // The thread is null before OnShown and not alive once it has finished; in neither
            // case is it aborted.
            if (thread != null && thread.IsAlive)
            {
                thread.Abort();
            }
        }

        // the worker's events come on its thread
        private void succeeded()
        {
            // BeginInvoke posts the call to the UI thread without blocking the worker, so
            // DialogResult is set on the thread that owns the form.
            BeginInvoke(new MethodInvoker(endOk));
        }

        private void failed()
        {
            BeginInvoke(new MethodInvoker(endAbort));
        }

        private void endOk()
        {
            end(DialogResult.OK);
        }

        private void endAbort()
        {
            end(DialogResult.Abort);
        }

        private void end(DialogResult res)
        {
            // Keeps a second event, e.g. a failure arriving after success, from changing a result
            // that is already set.
            if (!ended)
            {
                ended = true;
                timer.Stop();
                DialogResult = res;
            }
        }
    }
}
