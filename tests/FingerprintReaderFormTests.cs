using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CalibrateMC75.Tests
{
    /// <summary>
    /// Runs the real form on the stand-in reader, whose folder BSCR_READER names. One class, so
    /// that the tests run one at a time: BSCR_READER and logfile.txt are process-wide.
    /// </summary>
    public class FingerprintReaderFormTests : IDisposable
    {
        readonly string reader = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        FingerprintReaderForm form;

        public FingerprintReaderFormTests()
        {
            Directory.CreateDirectory(reader);
            Environment.SetEnvironmentVariable("BSCR_READER", reader);
        }

        public void Dispose()
        {
            // Closing closes the form's logfile.txt, which the next test's form opens again.
            if (form != null && !form.IsDisposed)
            {
                form.Show();
                form.Close();
            }
            Environment.SetEnvironmentVariable("BSCR_READER", null);
            Directory.Delete(reader, true);
        }

        #region Helpers

        /// <summary>
        /// Records every text that the status label shows, from the constructor on.
        /// </summary>
        class RecordingForm : FingerprintReaderForm
        {
            public readonly List<string> Labels = new List<string>();

            protected override void OnControlAdded(ControlEventArgs e)
            {
                base.OnControlAdded(e);
                e.Control.TextChanged += (sender, args) => Labels.Add(((Control)sender).Text);
            }
        }

        static Label StatusLabel(Form form)
        {
            return (Label)form.Controls.Find("QuickStatusLabel", false).Single();
        }

        static PictureBox Picture(Form form)
        {
            return (PictureBox)form.Controls.Find("picFingerPrint", false).Single();
        }

        static MenuItem StartItem(Form form)
        {
            return form.Menu.MenuItems[0];
        }

        static MenuItem ExitItem(Form form)
        {
            return form.Menu.MenuItems[1];
        }

        // Pumps events until the condition holds or the time has passed.
        static bool PumpUntil(Func<bool> condition, int milliseconds = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
            }
            return condition();
        }

        void SaveImage(string name, int width, int height)
        {
            using (Bitmap image = new Bitmap(width, height))
            {
                using (Graphics graphics = Graphics.FromImage(image))
                {
                    graphics.Clear(Color.DarkGray);
                }
                image.Save(Path.Combine(reader, name), ImageFormat.Png);
            }
        }

        #endregion

        [Theory]
        [InlineData(2400, new[] { "Downloading...42%", "Downloading...85%", "Downloading...100%" })]
        [InlineData(0, new[] { "Downloading...0%" })]
        public void StartShowsDownloadProgressThenFingerReady(int firmwareSize, string[] progress)
        {
            // The stand-in downloads the firmware in 1024-byte chunks: 1024 of 2400 is 42.67%.
            File.WriteAllBytes(Path.Combine(reader, "firmware.bin"), new byte[firmwareSize]);

            RecordingForm recording = new RecordingForm();
            form = recording;

            Assert.Equal(progress, recording.Labels.Where(text => text.StartsWith("Downloading")));
            Assert.Equal("FingerReady", StatusLabel(form).Text);
            Assert.Equal(Color.Green, StatusLabel(form).ForeColor);
            Assert.True(StartItem(form).Enabled);
        }

        [Fact]
        public void GrabStreamsTheReadersImagesUntilStopped()
        {
            SaveImage("a.png", 40, 50);
            SaveImage("b.bmp", 60, 70);
            form = new FingerprintReaderForm();
            form.Show();

            StartItem(form).PerformClick();

            Assert.Equal("Stop Grab", StartItem(form).Text);
            Assert.False(ExitItem(form).Enabled);
            Assert.True(PumpUntil(() => Picture(form).Image != null));
            Assert.Contains(Picture(form).Image.Size, new[] { new Size(40, 50), new Size(60, 70) });

            StartItem(form).PerformClick();

            Assert.Equal("Start Grab", StartItem(form).Text);
            Assert.True(ExitItem(form).Enabled);
            // The grab loop ends after the grab it has queued, which only the message loop runs.
            PumpUntil(() => false, 500);

            // When the window closes while grabbing, the grab that the worker has queued runs only
            // after Closing has shut the reader down; that grab must not reach the closed reader.
            form.Close();
            form.RefreshPictureBoxMethod();
        }

        [Fact]
        public void EnableErrorShowsErrorBoxThenRedError()
        {
            Environment.SetEnvironmentVariable("BSCR_READER", Path.Combine(reader, "missing"));
            bool boxClosed = false;
            Timer closer = new Timer { Interval = 100 };
            closer.Tick += (sender, args) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(open => open.Text == "Error").ToList())
                {
                    box.Close();
                    boxClosed = true;
                }
            };
            closer.Start();

            form = new FingerprintReaderForm();
            closer.Stop();

            Assert.True(boxClosed);
            Assert.Equal("Error", StatusLabel(form).Text);
            Assert.Equal(Color.Red, StatusLabel(form).ForeColor);
            Assert.False(StartItem(form).Enabled);
        }

        [Fact]
        public void ExitClosesTheFormAndLeavesOnlyThisRunsLog()
        {
            File.WriteAllText("logfile.txt", "an earlier run");
            form = new FingerprintReaderForm();
            form.Show();

            ExitItem(form).PerformClick();

            Assert.True(PumpUntil(() => form.IsDisposed));
            string log = File.ReadAllText("logfile.txt");
            Assert.Contains(reader, log);
            Assert.DoesNotContain("an earlier run", log);
        }
    }
}
