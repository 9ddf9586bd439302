using System;
using System.Text;
using System.Threading;

using Britetec.Util;
namespace Britetec.VidosLite.Viewer
{
    /// <summary>
    /// PIN lock of a matrix keyboard. The keyboard handlers feed the typed digits into m_inputPin and
    /// compare them with Pin; Lock and Unlock fire m_onLock and m_onUnlock (LEDs, menu state). While
    /// active and unlocked with a PIN set, the keyboard locks itself after TimeoutInMinutes without
    /// input; each handled key calls ResetCounter to start that time again. Config keyboard/password
    /// "none" (the default) means no PIN; keyboard/timeout is in ms, a negative value keeps the current one.
    /// </summary>
    class KeyboardLocker
    {
        public Action m_onLock;
        public Action m_onUnlock;
        public StringBuilder m_inputPin = new StringBuilder();

        protected string m_pin;
        protected double m_timeoutMs;
        protected LockCounter m_lockCounter;
        protected volatile bool m_active = false;
        protected volatile bool m_locked = false;

        /// <summary>
        /// The idle timer. Reset starts the timeout again, or stops the timer when the locker is not
        /// active, is locked, has no PIN or no timeout.
        /// </summary>
        protected class LockCounter
        {
            private readonly KeyboardLocker m_locker;
            private readonly Timer m_timer;

            public LockCounter(KeyboardLocker locker)
            {
                m_locker = locker;
                m_timer = new Timer(state => m_locker.Lock());
            }

            public void Reset()
            {
                bool run = m_locker.m_active && !m_locker.m_locked && m_locker.m_pin.Length > 0 && m_locker.m_timeoutMs > 0;
                m_timer.Change(run ? (long)m_locker.m_timeoutMs : Timeout.Infinite, Timeout.Infinite);
            }
        }

        public KeyboardLocker(string pin, double timeoutMs)
        {
            m_pin = pin;
            m_timeoutMs = timeoutMs;
            m_lockCounter = new LockCounter(this);
        }

        public string Pin
        {
            get { return m_pin; }
        }

        public double TimeoutInMinutes
        {
            get { return m_timeoutMs / 60000d; }
        }

        /// <summary>
        /// Reads PIN and timeout from the config and starts locked if a PIN is set, unlocked
        /// otherwise. Either way one callback fires, so the keyboard shows its state at once.
        /// </summary>
        public void Activate()
        {
            m_active = true;
            UpdatePassword();
            UpdateTimeout();
            if (m_pin.Length > 0)
                Lock();
            else
                Unlock();
        }

        public void Deactivate()
        {
            m_active = false;
            m_inputPin.Clear();
            m_lockCounter.Reset();
        }

        public void UpdatePassword()
        {
            string password = Config.GetString("keyboard/password", "none");
            m_pin = (password == "none") ? "" : password;
            m_lockCounter.Reset();
        }

        public void UpdateTimeout()
        {
            int timeoutMs = Config.GetInt32("keyboard/timeout", -1);
            if (timeoutMs > -1)
                m_timeoutMs = timeoutMs;
            m_lockCounter.Reset();
        }

        public bool IsLocked()
        {
            return m_locked;
        }

        public void Lock()
        {
            m_locked = true;
            m_lockCounter.Reset();
            Logger.Log(Logger.LogType.Info, "Keyboard locked");
            m_onLock?.Invoke();
        }

        public void Unlock()
        {
            m_locked = false;
            m_lockCounter.Reset();
            Logger.Log(Logger.LogType.Info, "Keyboard unlocked");
            m_onUnlock?.Invoke();
        }

        public void ResetCounter()
        {
            m_lockCounter.Reset();
        }
    }
}
