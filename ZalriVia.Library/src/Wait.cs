/*
 * Shows a modal progress dialog in one of three modes: a background worker reporting percent
 * progress, a background worker with a marquee bar whose bool result becomes Yes or No, or a
 * countdown of a given number of seconds driven by a one-second timer. Each public constructor
 * shows the dialog itself and returns only after it closes, so the caller reads DialogResult
 * afterwards and gets any worker exception as a throw. Countdown mode has no worker and worker
 * modes have no timer, so the closing handler tests both for null.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Threading;
using ZalriVia.Properties;

namespace ZalriVia
{
    public partial class Wait : Form
    {
        System.ComponentModel.BackgroundWorker bw;
        DateTime start;
        /// <summary>
        /// The worker's exception, kept so the constructor can rethrow it on the caller's thread
        /// once ShowDialog returns.
        /// </summary>
        Exception error;

        private Wait()
        {
        }

        /// <summary>
        /// Starts the worker on a background thread and blocks in ShowDialog until the dialog
        /// closes. The worker reports progress in percent, from 0 to 100. An exception of the worker
        /// is thrown to the caller.
        /// </summary>
        public Wait(string text, System.Drawing.Bitmap icon, DoWork worker, object parameter)
        {
            InitializeComponent();
            this.labelText.Text = text;
            this.pictureBox1.Image = icon;
            this.progressBar1.Maximum = 100;
            this.progressBar1.Step = 1;

            // Worker modes drop the designer timer and null it, which the closing handler checks
            // for.
            timer1.Dispose();
            timer1 = null;

            bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(worker.Invoke);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker1_RunWorkerCompleted);
            bw.ProgressChanged += new ProgressChangedEventHandler(backgroundWorker1_ProgressChanged);
            bw.WorkerReportsProgress = true;
            bw.WorkerSupportsCancellation = true;
            // Taken just before the worker starts, so the remaining-time estimate counts all of
            // its work.
            start = System.DateTime.Now;
            bw.RunWorkerAsync(parameter);
            this.ShowDialog();
            if (error != null) throw error;
        }

        public Wait(string text, double seconds)
        {
            InitializeComponent();
            this.labelText.Text = text;
            this.labelSeconds.Visible = true;
            this.labelSeconds.Text = Math.Ceiling(seconds).ToString() + " seconds left";
            // Seconds are rounded up: 6.172 gives a bar of 7 steps and "7 seconds left".
            this.progressBar1.Maximum = Convert.ToInt32(Math.Ceiling(seconds));
            this.progressBar1.Step = 1;
            this.timer1.Interval = 1000;

            // With no result set, the closing handler can tell a finished countdown (OK) from an
            // early close (Cancel).
            DialogResult = System.Windows.Forms.DialogResult.None;
            this.timer1.Enabled = true;
            this.ShowDialog();
        }

        public Wait(string text, System.Drawing.Bitmap icon, DoWork worker)
        {
            InitializeComponent();
            this.labelText.Text = text;
            this.pictureBox1.Image = icon;

            timer1.Dispose();
            timer1 = null;

            this.progressBar1.Style = ProgressBarStyle.Marquee;
            bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(worker.Invoke);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
            bw.WorkerSupportsCancellation = true;
            bw.RunWorkerAsync();
            this.ShowDialog();
            if (error != null) throw error;
        }

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The worker must set e.Result to a bool, or the unboxing throws. Yes or No reports
            // its value; a worker that failed or was cancelled has no result.
            error = e.Error;
            if (error == null && !e.Cancelled)
                DialogResult = (bool)e.Result ? System.Windows.Forms.DialogResult.Yes : System.Windows.Forms.DialogResult.No;
            Close();
        }
        
        private void timer1_Tick(object sender, EventArgs e)
        {
            progressBar1.PerformStep();
            // One step per 1000 ms tick, so with Maximum 7 the seventh tick leaves 0 and ends the
            // countdown.
            int left = progressBar1.Maximum - progressBar1.Value;
            if (left != 0)
                this.labelSeconds.Text = left.ToString() + " second" + (left == 1 ? "" : "s") + " left";
            else
            {
                this.labelSeconds.Visible = false;
                Thread.Sleep(250);
                // Set before Close so the closing handler keeps OK instead of reporting Cancel.
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // This mode sets no result, so callers learn of a failure only from the rethrown
            // error.
            error = e.Error;
            Close();
        }

        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // A string passed as user state replaces the text above the bar.
            if (e.UserState is string)
                labelText.Text = e.UserState.ToString();
            this.progressBar1.Value = e.ProgressPercentage;

            if (e.ProgressPercentage > 10)
            {
                TimeSpan elapsed = System.DateTime.Now.Subtract(start);
                labelSeconds.Visible = true;
                // Extrapolates total time from the rate so far: 20 s elapsed at 40 percent gives
                // 50 s total, so 30 s left; under one second the label is hidden.
                int left = (int)(((100.0 * elapsed.TotalMilliseconds / e.ProgressPercentage) - elapsed.TotalMilliseconds) / 1000);
                if (left != 0)
                    labelSeconds.Text = left.ToString() + " second" + (left == 1 ? "" : "s") + " left";
                else
                    labelSeconds.Visible = false;

                // Hidden when both labels together would overrun the bar's width.
                if (labelText.Width + labelSeconds.Width - 10 > progressBar1.Width)
                    labelSeconds.Visible = false;
            }

            // Reaching 100 closes the dialog without waiting for the worker's completed event.
            if (progressBar1.Value == progressBar1.Maximum)
                Close();
        }

        /// <summary>
        /// Any close asks the worker to stop and ends the countdown. A close without a result set
        /// reports Cancel, which callers test for.
        /// </summary>
        private void Wait_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (bw != null)
                bw.CancelAsync();
            if (timer1 != null)
                timer1.Stop();
            if (DialogResult == DialogResult.None)
                DialogResult = DialogResult.Cancel;
        }
    }
}
