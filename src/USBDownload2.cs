/*
 * A window that reads the sensor's session list once, when it is first shown, and downloads the
 * selected session on request. m_sessions and the list rows are filled in the same order, so a
 * row's index picks its session. The SensorStorage built here is handed this form so it can drive
 * the progress bar.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace WiFi_TH
{
    /// <summary>
    /// Lists the logging sessions held in a sensor's flash and downloads the chosen one to
    /// globalclass.datapath. SensorStorage reports its progress here.
    /// </summary>
    partial class USBDownload2 : Form
    {
        private SensorStorage m_storage;
        /// <summary>
        /// This list starts empty. If the sensor read fails, the list view stays empty and a
        /// Download click finds nothing selected.
        /// </summary>
        private List<SensorStorageSession> m_sessions = new List<SensorStorageSession>();

        public USBDownload2(WiFiSensorComms wsc)
        {
            InitializeComponent();
            m_storage = new SensorStorage(wsc, this);
        }

        public void setupProgress(int count)
        {
            progressBar.Maximum = count;
            progressBar.Value = 0;
        }

        public void updateProgress()
        {
            // Extra updates beyond the count are ignored, because a ProgressBar throws when Value
            // would pass Maximum. With a count of 0, the bar stays at 0.
            if (progressBar.Value < progressBar.Maximum)
                progressBar.Value++;
        }

        private void USBDownload2_Shown(object sender, EventArgs e)
        {
            statusLabel.Text = "Reading sensor...";
            // The handler runs on the UI thread and the read below blocks, so the status text is
            // painted first.
            Refresh();
            try
            {
                m_sessions = m_storage.findSessions(true);
            }
            catch (Exception exc)
            {
                statusLabel.Text = "Unable to read sensor: " + exc.Message;
                return;
            }
            foreach (SensorStorageSession session in m_sessions)
            {
                // Rows are added in m_sessions order, which keeps the selected index valid for
                // m_sessions in downloadButton_Click.
                sessionList.Items.Add(new ListViewItem(new string[] { session.SessionStart.ToString("yyyy-MM-dd HH:mm:ss"), session.SessionFinish.ToString("yyyy-MM-dd HH:mm:ss"), session.NoOfReadings.ToString() }));
            }
            statusLabel.Text = m_sessions.Count.ToString() + " sessions found";
        }

        private void downloadButton_Click(object sender, EventArgs e)
        {
            if (sessionList.SelectedIndices.Count == 0)
                return;
            try
            {
                // MultiSelect is off, so index 0 is the only selection. The fourth argument is
                // true for any tempunit other than 1, including 0 from a missing setting.
                m_storage.readSessionData(m_sessions[sessionList.SelectedIndices[0]], globalclass.datapath, true, globalclass.tempunit != 1, globalclass.doingCloud);
            }
            catch (Exception exc)
            {
                statusLabel.Text = "Download failed: " + exc.Message;
                return;
            }
            statusLabel.Text = "Saved in " + globalclass.datapath;
        }
    }
}
