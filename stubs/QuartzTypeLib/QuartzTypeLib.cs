// Stand-in for DirectShow's quartz.dll type library, which does not exist here: it renders
// RIFF/WAVE files only, and plays them as a clock that makes no sound.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace QuartzTypeLib
{
    /// <summary>
    /// IBasicAudio has no members in this stub, unlike quartz's, which has Volume and Balance.
    /// </summary>
    public interface IBasicAudio { }

    public interface IVideoWindow
    {
        int WindowStyle { set; }
        int Visible { set; }
        int Owner { set; }
    }

    public interface IMediaEvent
    {
        void GetEvent(out int lEventCode, out int lParam1, out int lParam2, int msTimeout);
        void FreeEventParams(int lEventCode, int lParam1, int lParam2);
    }

    public interface IMediaEventEx : IMediaEvent
    {
        void SetNotifyWindow(int hwnd, int lMsg, int lInstanceData);
    }

    public interface IMediaPosition
    {
        double Duration { get; }
        double CurrentPosition { get; set; }
    }

    public interface IMediaControl
    {
        void Run();
        void Pause();
        void Stop();
    }

    public class FilgraphManager : IBasicAudio, IVideoWindow, IMediaEventEx, IMediaPosition, IMediaControl
    {
        private readonly object m_lock = new object();
        private readonly Queue<int> m_events = new Queue<int>();
        private double m_dDuration;
        private double m_dPosition;          // position when the clock last started or stopped
        private DateTime? m_dtRunningSince;  // null while paused or stopped
        private System.Threading.Timer m_endTimer;
        private Control m_notifyTarget;
        private int m_nNotifyWindow, m_nNotifyMsg, m_nNotifyInstance;

        public void RenderFile(string strFilename)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(strFilename), Encoding.ASCII))
            {
                Stream s = reader.BaseStream;
                byte[] head = reader.ReadBytes(12);
                bool wave = head.Length == 12 && Encoding.ASCII.GetString(head, 0, 4) == "RIFF" && Encoding.ASCII.GetString(head, 8, 4) == "WAVE";
                int byteRate = 0;
                long dataBytes = -1;
                while (wave && s.Position + 8 <= s.Length && (byteRate == 0 || dataBytes < 0))
                {
                    string id = new string(reader.ReadChars(4));
                    long size = reader.ReadUInt32();
                    long next = s.Position + size + (size & 1);
                    if (id == "fmt " && size >= 12)
                    {
                        s.Position += 8;
                        byteRate = reader.ReadInt32();
                    }
                    else if (id == "data")
                        dataBytes = size;
                    s.Position = next;
                }
                if (byteRate <= 0 || dataBytes < 0)
                    throw new COMException("Cannot render " + strFilename, unchecked((int)0x80040218));
                m_dDuration = (double)dataBytes / byteRate;
            }
        }

        // A WAV has no video window.
        public int WindowStyle { set { throw new COMException("No video window", unchecked((int)0x80004002)); } }
        public int Visible { set { WindowStyle = value; } }
        public int Owner { set { WindowStyle = value; } }

        public double Duration { get { return m_dDuration; } }

        public double CurrentPosition
        {
            get { lock (m_lock) return Now(); }
            set
            {
                lock (m_lock)
                {
                    m_dPosition = Math.Max(0, Math.Min(value, m_dDuration));
                    if (m_dtRunningSince != null)
                        Start();
                }
            }
        }

        public void Run()
        {
            lock (m_lock)
            {
                m_dPosition = Now();
                Start();
            }
        }

        public void Pause() { Halt(); }

        public void Stop() { Halt(); }

        public void SetNotifyWindow(int hwnd, int lMsg, int lInstanceData)
        {
            lock (m_lock)
            {
                // Only the handle of a Windows Forms control in this process can receive notices
                // here, while quartz posts to any window handle.
                m_notifyTarget = hwnd == 0 ? null : Control.FromHandle((IntPtr)hwnd);
                m_nNotifyWindow = hwnd;
                m_nNotifyMsg = lMsg;
                m_nNotifyInstance = lInstanceData;
            }
        }

        public void GetEvent(out int lEventCode, out int lParam1, out int lParam2, int msTimeout)
        {
            lock (m_lock)
            {
                // The msTimeout argument is ignored and an empty queue fails at once, whereas
                // quartz waits up to msTimeout for an event.
                if (m_events.Count == 0)
                    throw new COMException("No event", unchecked((int)0x80004004));
                lEventCode = m_events.Dequeue();
                lParam1 = 0;
                lParam2 = 0;
            }
        }

        public void FreeEventParams(int lEventCode, int lParam1, int lParam2) { }

        private double Now()
        {
            if (m_dtRunningSince == null)
                return m_dPosition;
            return Math.Min(m_dDuration, m_dPosition + (DateTime.UtcNow - m_dtRunningSince.Value).TotalSeconds);
        }

        private void Halt()
        {
            lock (m_lock)
            {
                m_dPosition = Now();
                m_dtRunningSince = null;
                if (m_endTimer != null)
                    m_endTimer.Dispose();
                m_endTimer = null;
            }
        }

        // Starts the clock at m_dPosition and arms the notice for the end of the stream.
        private void Start()
        {
            m_dtRunningSince = DateTime.UtcNow;
            if (m_endTimer != null)
                m_endTimer.Dispose();
            System.Threading.Timer timer = null;
            timer = new System.Threading.Timer(delegate { Complete(timer); });
            m_endTimer = timer;
            timer.Change((long)Math.Ceiling((m_dDuration - m_dPosition) * 1000), Timeout.Infinite);
        }

        private void Complete(System.Threading.Timer timer)
        {
            lock (m_lock)
            {
                if (timer != m_endTimer)
                    return;
                m_events.Enqueue(1); // EC_COMPLETE
                Control target = m_notifyTarget;
                if (target == null)
                    return;
                Message msg = Message.Create((IntPtr)m_nNotifyWindow, m_nNotifyMsg, IntPtr.Zero, (IntPtr)m_nNotifyInstance);
                // As PostMessage: later, on the window's own thread, through its WndProc.
                target.BeginInvoke((MethodInvoker)delegate
                {
                    typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, new object[] { msg });
                });
            }
        }
    }
}
