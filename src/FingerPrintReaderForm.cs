using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Threading;

using Symbol.BSCR;

namespace CalibrateMC75
{
    /// <summary>
    /// Enables the fingerprint reader on construction, shows its states in the status label and
    /// streams images into the picture box while grabbing.
    /// </summary>
    public class FingerprintReaderForm : Form
    {
        #region Delegates

        delegate void PictureBoxRefreshDelegate();

        #endregion

        /// <summary>
        /// Opened at construction, truncating any existing log, and closed only when the form
        /// closes.
        /// </summary>
        StreamWriter sw = new StreamWriter("logfile.txt");

        public FingerprintReaderForm()
        {
            InitializeComponent();

            picFingerPrint.Image = null;

            bscr = new BSCR(this);

            bscr.SetAutoRecover(true, true);

            // Event registrations:
            bscr.StatusUpdated += bscr_StatusUpdated;
            bscr.BSCRStateChanged += bscr_BSCRStateChanged;
            bscr.FingerPrintStateChanged += bscr_FingerPrintStateChanged;

            // Handlers are attached before Enable so that states raised during enabling, including
            // download progress, reach the label.
            try
            {
                UpdateQuickStatus("Enabling Reader");
                bscr.FingerPrintInitTimeout = 5000;
                bscr.Enable(BSCR.Peripheral.FingerPrint);
            }
            catch (Exception ex)
            {
                MessageBox.Show(@"There was a problem:

Message: " + ex.Message, "Error");
                UpdateQuickStatus("Error");
                QuickStatusLabel.ForeColor = Color.Red;
            }
        }

        /// <summary>
        /// Only download progress is shown here.
        /// </summary>
        void bscr_BSCRStateChanged(object sender, BSCRStateChangedEventArgs e)
        {
            // Check if the finger print library is being downloaded:
            if (e.State == BSCR.State.DownloadFirmware)
            {
                String path;
                int total, sent;
                bscr.GetDownloadInfo(out path, out sent, out total);

                int percentage = 0;
                // A total of zero leaves 0% instead of dividing by zero.
                if (total > 0)
                {
                    // Integer division truncates: 450 sent of 1200 shows 37%.
                    percentage = (sent*100) / total;
                }

                UpdateQuickStatus("Downloading..." + percentage + "%");
            }
        }

        void bscr_FingerPrintStateChanged(object sender, FingerPrintStateChangedEventArgs e)
        {
            // Update the status window of the form:
            UpdateQuickStatus(e.State.ToString());

            // If the main state of the reader is FingerReady, then enable the start button:
            if ((e.State == BSCR.FingerPrintState.FingerReady))
            {
                menuItemStart.Enabled = true;
                QuickStatusLabel.ForeColor = Color.Green;
            }
            else
            {
                menuItemStart.Enabled = false;
                QuickStatusLabel.ForeColor = Color.Black;
            }
        }

        void bscr_StatusUpdated(object sender, BSCRStatusUpdatedEventArgs e)
        {
            sw.WriteLine(e.Message);
        }

        private BSCR bscr;
        private bool startGrab;
        private bool abortThread;
        private int grabNumber;

        #region Helper methods

        public void UpdateQuickStatus(string message)
        {
            QuickStatusLabel.Text = message;
        }

        #endregion

        #region Image/Thread 

        /// <summary>
        /// This method continously paints images of the finger print scanner on this form
        /// until grabbing is stopped.
        /// </summary>
        /// <param name="state">The number of the grab that this worker serves</param>
        public void StartRefreshPictureBoxThread(object state)
        {
            // Invoke runs each grab on the UI thread and waits for it, so grabs never overlap; the
            // flag and the grab number are checked after each grab.
            do
            {
                this.Invoke(new PictureBoxRefreshDelegate(RefreshPictureBoxMethod));
            } while (!abortThread && (int)state == grabNumber);
        }

        /// <summary>
        /// This method paints a grabbed fingerprint image. 
        /// </summary>
        public void RefreshPictureBoxMethod()
        {
            // A null image leaves the Paint handler drawing the NO FINGER placeholder. A grab queued
            // before grabbing stopped is skipped, as the form may have shut the reader down by then.
            if (!abortThread)
            {
                picFingerPrint.Image = bscr.GrabFingerprintBitmap();
            }
        }

        /// <summary>
        /// Paints a drawing that represents no finger.
        /// </summary>
        /// <param name="e">PaintEventArgs</param>
        private void PaintNoFinger(PaintEventArgs e)
        {
            String text = "NO FINGER";
            Font drawFont = new Font("Arial", 16, FontStyle.Bold);
            SolidBrush drawBrush = new SolidBrush(Color.Black);
            float x = 25;
            float y = 50;

            //Clear the grab area
            e.Graphics.Clear(Color.LightGray);

            e.Graphics.DrawString(text, drawFont, drawBrush, x, y);
            drawFont.Dispose();
            drawBrush.Dispose();
        }
        #endregion

        #region Event Handlers

        private void ToggleGrab(bool grabbing)
        {
            // The Paint handler reads this to decide whether to draw the placeholder.
            startGrab = grabbing;

            if (!startGrab)
            {
                // The worker leaves its loop once its current Invoke returns, not immediately.
                abortThread = true;

                //Force a repaint because the last image remains
                //under certain conditions
                picFingerPrint.Refresh();
                menuItemStart.Text = "Start Grab";
                menuItemExit.Enabled = true;
            }
            else
            {
                // Cleared before queueing so the new worker does not exit after one grab; a worker
                // of an earlier grab that has not yet seen the flag leaves on the new grab number.
                abortThread = false;
                grabNumber++;

                //Launch a thread to fetch images from the Fingerprint reader
                ThreadPool.QueueUserWorkItem(new WaitCallback(StartRefreshPictureBoxThread), grabNumber);
                menuItemStart.Text = "Stop Grab";
                menuItemExit.Enabled = false;
            }
        }

        private void picFingerPrint_Paint(object sender, PaintEventArgs e)
        {
            // The placeholder covers the idle state and a grab with no image yet; otherwise the
            // picture box draws the image.
            if (!startGrab)
            {
                PaintNoFinger(e);
            }
            else if (picFingerPrint.Image == null)
            {
                PaintNoFinger(e);
            }
        }

        private void menuItemStart_Click(object sender, EventArgs e)
        {
            ToggleGrab(!startGrab);
        }

        private void menuItemExit_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void FingerprintReaderForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Stops the grab loop before the reader is disabled; the log writer closes last, after
            // its handler is detached.
            ToggleGrab(false);

            // unsubscribe to the notifications:
            bscr.StatusUpdated -= bscr_StatusUpdated;
            bscr.FingerPrintStateChanged -= bscr_FingerPrintStateChanged;
            bscr.Disable();
            bscr.Close();
            sw.Close();
        }

        #endregion

        #region WinForms Designer

        private System.ComponentModel.IContainer components;
        private MainMenu mainMenu1;
        private MenuItem menuItemStart;
        private MenuItem menuItemExit;
        private PictureBox picFingerPrint;
        private Label QuickStatusLabel;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItemStart = new System.Windows.Forms.MenuItem();
            this.menuItemExit = new System.Windows.Forms.MenuItem();
            this.picFingerPrint = new System.Windows.Forms.PictureBox();
            this.QuickStatusLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();

            // mainMenu1
            this.mainMenu1.MenuItems.Add(this.menuItemStart);
            this.mainMenu1.MenuItems.Add(this.menuItemExit);

            // menuItemStart
            this.menuItemStart.Enabled = false;
            this.menuItemStart.Text = "Start Grab";
            this.menuItemStart.Click += new EventHandler(menuItemStart_Click);

            //menuItemExit
            this.menuItemExit.Text = "Exit";
            this.menuItemExit.Click += new EventHandler(menuItemExit_Click);

            // picFingerPrint
            this.picFingerPrint.BackColor = System.Drawing.Color.LightGray;
            this.picFingerPrint.Location = new System.Drawing.Point(43, 46);
            this.picFingerPrint.Name = "picFingerPrint";
            this.picFingerPrint.Size = new System.Drawing.Size(150, 186);
            this.picFingerPrint.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.picFingerPrint.Paint += new System.Windows.Forms.PaintEventHandler(this.picFingerPrint_Paint);

            // QuickStatusLabel
            this.QuickStatusLabel.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
            this.QuickStatusLabel.Location = new System.Drawing.Point(43, 20);
            this.QuickStatusLabel.Name = "QuickStatusLabel";
            this.QuickStatusLabel.Size = new System.Drawing.Size(150, 20);
            this.QuickStatusLabel.Text = "Please wait...";
            this.QuickStatusLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;

            // FingerprintReaderForm
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96, 96);
            this.AutoScroll = true;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.ControlBox = false; //so the minimize button is not visible.
            this.Controls.Add(this.QuickStatusLabel);
            this.Controls.Add(this.picFingerPrint);
            this.Menu = this.mainMenu1;
            this.Name = "FingerprintReaderForm";
            this.Text = "CS_FingerPrintReaderSample";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.FingerprintReaderForm_Closing);
            this.ResumeLayout(false); 
        }
        #endregion
    }

}
