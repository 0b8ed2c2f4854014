/*
 * Plays a queue of media files one after another through a DirectShow filter graph from
 * QuartzTypeLib, posting graph events to the main form's window. AddFileToPlay appends entries,
 * and Play() takes the head of the queue and builds a fresh graph for it. Completed() drains
 * pending graph events and moves to the next file on EC_COMPLETE. CleanUp stops and drops the
 * current graph before each new file and when the queue runs out, and Stop also empties the queue.
 * Pause, Resume and GetPlayerStatusString use the graph interfaces directly, so they need a file
 * to have been started.
 */
using System;
using System.Collections.Generic;

namespace Read4Children
{
    /// <summary>
    /// One queue entry: the media path to render and a text file path that GetCurrentTextFile
    /// exposes while that entry plays.
    /// </summary>
    public class FileToPlay
    {
        public string m_strFileName;
        public string m_strTextFile;
        public bool m_bDownloaded;
    }

    class Player
    {
        #region constants

        private const int WM_APP = 0x8000;
        /// <summary>
        /// Message id 0x8001, in the application range, that the graph posts to the main form; it
        /// is public so the form can recognise it.
        /// </summary>
        public const int WM_GRAPHNOTIFY = WM_APP + 1;
        private const int EC_COMPLETE = 0x01;
        private const int WS_CHILD = 0x40000000;
        private const int WS_CLIPCHILDREN = 0x02000000;

        #endregion

        public enum MediaStatus { None, Stopped, Paused, Running };

        private QuartzTypeLib.FilgraphManager m_objFilterGraph = null;
        private QuartzTypeLib.IBasicAudio m_objBasicAudio = null;
        private QuartzTypeLib.IVideoWindow m_objVideoWindow = null;
        private QuartzTypeLib.IMediaEvent m_objMediaEvent = null;
        private QuartzTypeLib.IMediaEventEx m_objMediaEventEx = null;
        private QuartzTypeLib.IMediaPosition m_objMediaPosition = null;
        private QuartzTypeLib.IMediaControl m_objMediaControl = null;
        private MediaStatus m_CurrentStatus = MediaStatus.None;

        /// <summary>
        /// First in, first out: index 0 is always the next file to play.
        /// </summary>
        private List<FileToPlay> listFilesToPlay;
        private string strCurrentPlaying;
        public string strCurrentTextFile;

        private frmMain mainForm;

        public Player(frmMain form)
        {
            listFilesToPlay = new List<FileToPlay>();
            strCurrentPlaying = "";
            strCurrentTextFile = "";

            mainForm = form;
        }

        /// <summary>
        /// When the queue is empty, CleanUp stops playback and sets the status to Stopped, but
        /// strCurrentPlaying and strCurrentTextFile keep the last file's values.
        /// </summary>
        public void Play()
        {
            if (listFilesToPlay.Count == 0)
            {
                // nothing to play next. all are played
                CleanUp();
            }
            else
            {
                FileToPlay f = listFilesToPlay[0];
                listFilesToPlay.RemoveAt(0);
                Play(f);
            }

        }

        public void Completed()
        {
            // GetEvent with a zero timeout fetches one queued event per pass, and the loop ends
            // only through the catch once the call fails.
            while (true)
            {
                try
                {
                    int evCode, evParam1, evParam2;

                    m_objMediaEventEx.GetEvent(out evCode, out evParam1, out evParam2, 0);
                    // Each event fetched by GetEvent must have its parameters released this way.
                    m_objMediaEventEx.FreeEventParams(evCode, evParam1, evParam2);

                    // If the clip is finished playing, play the next file in the queue
                    if (evCode == EC_COMPLETE)
                    {
                        // Play() replaces or nulls m_objMediaEventEx, so the next GetEvent runs
                        // against the new graph or throws and ends the loop.
                        Play();
                    }
                }
                catch (Exception ex)
                {
                    // Ignore any exceptions because the media event interface may
                    // have be released by the Stop() or Play() method, or an exception
                    // may result from GetEvent if there are no more events available.
                    return;
                }
            }
        }

        public void Pause()
        {
            m_objMediaControl.Pause();
            m_CurrentStatus = MediaStatus.Paused;
        }

        public void Resume()
        {
            m_objMediaControl.Run();
            m_CurrentStatus = MediaStatus.Running;
        }

        public void Stop()
        {
            CleanUp();
            listFilesToPlay.Clear();

            strCurrentPlaying = "";
            strCurrentTextFile = "";
        }

        public int GetPlayQueue()
        {
            // A running file counts as one more entry; with two queued, this gives 3 while running
            // and 2 while paused.
            if (m_CurrentStatus == MediaStatus.Running)
                return listFilesToPlay.Count + 1; // current playing status
            else
                return listFilesToPlay.Count;
        }

        public string GetPlayerStatusString()
        {
            // Total time
            int nTotal = (int)m_objMediaPosition.Duration;
            // The duration in seconds is truncated to an int; for 3725 this gives hour 1, min 2,
            // sec 5, shown as "01:02:05".
            int hour = nTotal / 3600;
            int min = (nTotal - hour * 3600) / 60;
            int sec = nTotal - (hour * 3600) - (min * 60);
            string strTotal = string.Format("{0:D2}:{1:D2}:{2:D2}", hour, min, sec);

            // Current time
            int nCurrent = (int)m_objMediaPosition.CurrentPosition;
            hour = nCurrent / 3600;
            min = (nCurrent - hour * 3600) / 60;
            sec = nCurrent - (hour * 3600) - (min * 60);
            string strCurrent= string.Format("{0:D2}:{1:D2}:{2:D2}", hour, min, sec);

            // Argument {2} is the file name, so it appears first even though it is passed last.
            return string.Format("File {2} Total {0} Current {1}", strTotal, strCurrent, strCurrentPlaying);
        }

        public string GetCurrentTextFile()
        {
            return strCurrentTextFile;
        }

        #region Private Routines

        public void AddFileToPlay(FileToPlay file)
        {
            listFilesToPlay.Add(file);
        }

        /// <summary>
        /// The null checks let this run before any file has played and run again after a teardown.
        /// Notifications to the form are switched off before the references are dropped.
        /// </summary>
        private void CleanUp()
        {
            // Stop media playback
            if (m_objMediaControl != null)
                m_objMediaControl.Stop();

            m_CurrentStatus = MediaStatus.Stopped;

            if (m_objMediaEventEx != null)
                m_objMediaEventEx.SetNotifyWindow(0, 0, 0);

            if (m_objVideoWindow != null)
            {
                // The video window is hidden and detached from its owner window before its
                // reference is released.
                m_objVideoWindow.Visible = 0;
                m_objVideoWindow.Owner = 0;
            }

            // Release and set interfaces to null
            if (m_objMediaControl != null)
                m_objMediaControl = null;
            if (m_objMediaPosition != null)
                m_objMediaPosition = null;
            if (m_objMediaEventEx != null)
                m_objMediaEventEx = null;
            if (m_objMediaEvent != null)
                m_objMediaEvent = null;
            if (m_objVideoWindow != null)
                m_objVideoWindow = null;
            if (m_objBasicAudio != null)
                m_objBasicAudio = null;
            if (m_objFilterGraph != null)
                m_objFilterGraph = null;
        }

        private void Play(FileToPlay file)
        {
            // Stops and releases any previous graph, so only one graph plays at a time.
            CleanUp();

            strCurrentPlaying = System.IO.Path.GetFileName(file.m_strFileName);
            strCurrentTextFile = file.m_strTextFile;

            // Create the filter graph manager and query for interfaces.
            m_objFilterGraph = new QuartzTypeLib.FilgraphManager();
            // Builds the whole graph for the file, and any failure here propagates to the caller.
            m_objFilterGraph.RenderFile(file.m_strFileName);
            m_objBasicAudio = m_objFilterGraph as QuartzTypeLib.IBasicAudio;

            try
            {
                // Files without video can fail here, because the cast gives null or setting the
                // style throws; the window is then left null, and CleanUp skips it.
                m_objVideoWindow = m_objFilterGraph as QuartzTypeLib.IVideoWindow;
                // Same bits as WS_CHILD and WS_CLIPCHILDREN.
                m_objVideoWindow.WindowStyle = 0x40000000 | 0x02000000;
            }
            catch (Exception)
            {
                m_objVideoWindow = null;
            }

            m_objMediaEvent = m_objFilterGraph as QuartzTypeLib.IMediaEvent;
            m_objMediaEventEx = m_objFilterGraph as QuartzTypeLib.IMediaEventEx;
            m_objMediaEventEx.SetNotifyWindow((int)mainForm.Handle, WM_GRAPHNOTIFY, 0);
            m_objMediaPosition = m_objFilterGraph as QuartzTypeLib.IMediaPosition;
            // A direct cast, unlike the as casts above, throws at once if the interface is
            // missing.
            m_objMediaControl = (QuartzTypeLib.IMediaControl)m_objFilterGraph;


            m_objMediaControl.Run();
            m_CurrentStatus = MediaStatus.Running;
            // The position is set after Run, so playback continues from that point rather than
            // from the start.
            m_objMediaPosition.CurrentPosition = 200;
        }

        public MediaStatus GetStatus()
        {
            return m_CurrentStatus;
        }

        #endregion
    }
}
