// Stand-in for the fingerprint reader device and its library (Symbol.BSCR), neither of which can be
// had here. The attached reader is the folder named by the environment variable BSCR_READER: its
// firmware.bin is what Enable downloads, and its .bmp and .png files, in name order, are the
// fingerprint images that GrabFingerprintBitmap hands out in turn.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Symbol.BSCR
{
    public class BSCR
    {
        #region Enums

        public enum Peripheral { FingerPrint }

        public enum State { DownloadFirmware }

        public enum FingerPrintState { Initializing, FingerReady }

        #endregion

        #region Events

        public event EventHandler<BSCRStatusUpdatedEventArgs> StatusUpdated;
        public event EventHandler<BSCRStateChangedEventArgs> BSCRStateChanged;
        public event EventHandler<FingerPrintStateChangedEventArgs> FingerPrintStateChanged;

        #endregion

        // The firmware is read and reported in chunks of this many bytes.
        const int ChunkSize = 1024;

        // The reader's images, listed once when it is enabled; null while it is not.
        string[] images;
        string downloadPath;
        int downloadSent;
        int downloadTotal;
        int nextImage;

        public BSCR(Control owner)
        {
        }

        // Kept with no effect: the stand-in never loses the reader and never waits for it.
        public int FingerPrintInitTimeout { get; set; }

        public void SetAutoRecover(bool autoRecover, bool recoverFingerPrint)
        {
        }

        /// <summary>
        /// Finds the reader, downloads its firmware and makes it ready, raising every event on the
        /// caller's thread before it returns.
        /// </summary>
        public void Enable(Peripheral peripheral)
        {
            string folder = Environment.GetEnvironmentVariable("BSCR_READER");
            if (String.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                throw new IOException("No fingerprint reader was found at '" + folder + "' (BSCR_READER).");
            }
            images = Directory.GetFiles(folder)
                .Where(name => name.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToArray();
            nextImage = 0;
            Status("Reader found at " + folder);
            FingerPrintStateChanged?.Invoke(this, new FingerPrintStateChangedEventArgs(FingerPrintState.Initializing));

            string firmware = Path.Combine(folder, "firmware.bin");
            if (File.Exists(firmware))
            {
                using (FileStream file = File.OpenRead(firmware))
                {
                    downloadPath = firmware;
                    downloadSent = 0;
                    downloadTotal = (int)file.Length;
                    Status("Downloading " + firmware + " (" + downloadTotal + " bytes)");
                    byte[] chunk = new byte[ChunkSize];
                    do
                    {
                        downloadSent += file.Read(chunk, 0, ChunkSize);
                        BSCRStateChanged?.Invoke(this, new BSCRStateChangedEventArgs(State.DownloadFirmware));
                    } while (downloadSent < downloadTotal);
                }
                Status("Firmware downloaded");
            }

            Status("Fingerprint reader ready");
            FingerPrintStateChanged?.Invoke(this, new FingerPrintStateChangedEventArgs(FingerPrintState.FingerReady));
        }

        public void GetDownloadInfo(out string path, out int sent, out int total)
        {
            path = downloadPath;
            sent = downloadSent;
            total = downloadTotal;
        }

        /// <summary>
        /// Returns the reader's next image, or null when it has none.
        /// </summary>
        public Bitmap GrabFingerprintBitmap()
        {
            if (images.Length == 0)
            {
                return null;
            }
            string image = images[nextImage++ % images.Length];
            // Loaded from memory so that the file is not held open while the image is shown.
            return new Bitmap(new MemoryStream(File.ReadAllBytes(image)));
        }

        public void Disable()
        {
            images = null;
        }

        public void Close()
        {
            images = null;
        }

        void Status(string message)
        {
            StatusUpdated?.Invoke(this, new BSCRStatusUpdatedEventArgs(message));
        }
    }

    public class BSCRStatusUpdatedEventArgs : EventArgs
    {
        public BSCRStatusUpdatedEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }

    public class BSCRStateChangedEventArgs : EventArgs
    {
        public BSCRStateChangedEventArgs(BSCR.State state)
        {
            State = state;
        }

        public BSCR.State State { get; private set; }
    }

    public class FingerPrintStateChangedEventArgs : EventArgs
    {
        public FingerPrintStateChangedEventArgs(BSCR.FingerPrintState state)
        {
            State = state;
        }

        public BSCR.FingerPrintState State { get; private set; }
    }
}
