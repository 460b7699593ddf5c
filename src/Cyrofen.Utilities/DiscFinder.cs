/*
 * Detects discs going in and out by comparing snapshots that map each optical drive's name to its
 * ready state. BeginHandlingDiscEvents takes the first snapshot and starts a two-second timer.
 * Each tick takes a new snapshot, replaces the old one and raises DiscChanged if the two differ.
 * The timer callback and so the handlers run on a thread-pool thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Cyrofen.Utilities
{
    /// <summary>
    /// Raises DiscChanged when a disc is put into or taken out of an optical drive, found by
    /// polling the drives' ready state.
    /// </summary>
    public class DiscFinder
    {
        private const int kPollMilliseconds = 2000;
        private Timer m_Timer;
        private Dictionary<string, bool> m_DriveReady = new Dictionary<string, bool>();

        public event EventHandler<EventArgs> DiscChanged;

        public void BeginHandlingDiscEvents()
        {
            // A second call is ignored, so there is only ever one timer.
            if (m_Timer != null)
                return;

            // The baseline is taken before the timer starts, so discs already loaded raise no
            // event on the first tick.
            m_DriveReady = ReadOpticalDrives();
            m_Timer = new Timer(OnPoll, null, kPollMilliseconds, kPollMilliseconds);
        }

        private static Dictionary<string, bool> ReadOpticalDrives()
        {
            Dictionary<string, bool> driveReady = new Dictionary<string, bool>();
            // Any failure while listing drives keeps what was read so far, which may be nothing.
            try
            {
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    if (drive.DriveType == DriveType.CDRom)
                    {
                        driveReady[drive.Name] = drive.IsReady;
                    }
                }
            }
            catch (Exception)
            {
            }
            return driveReady;
        }

        private void OnPoll(object state)
        {
            Dictionary<string, bool> driveReady = ReadOpticalDrives();
            // A different count catches drives that vanished; the loop catches new drives and
            // ready flips, such as D:\ going from false to true.
            bool bChanged = driveReady.Count != m_DriveReady.Count;
            foreach (KeyValuePair<string, bool> drive in driveReady)
            {
                bool bWasReady;
                if (!m_DriveReady.TryGetValue(drive.Key, out bWasReady) || bWasReady != drive.Value)
                {
                    bChanged = true;
                }
            }
            m_DriveReady = driveReady;

            EventHandler<EventArgs> handler = DiscChanged;
            if (bChanged && handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
