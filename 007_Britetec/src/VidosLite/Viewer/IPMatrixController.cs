/*
 * Loads a table of monitors and a sorted set of decoder connections from configuration, then turns
 * keyboard actions into RCP requests sent to those decoders. Most actions address only the current
 * monitor held in m_currentMonitor, and they do nothing while it is not valid; the others loop
 * over every decoder in m_decoders. Each request names RcppCallback as its reply handler, which
 * logs failed tile selections and, on a tile selection reply, may move the highlight on to another
 * monitor. The constructor loads the configuration before it creates the keyboard detector, which
 * is handed this controller. Message carries an action id and a fixed number of integer arguments
 * that are filled in order.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Britetec.RcpPlus;
using Britetec.Util;
using System.Text;
using System.IO.Ports;
using System.Threading;

namespace Britetec.VidosLite.Viewer
{
    class IPMatrixController
    {
        public class Message
        {
            /// <summary>
            /// Marks argument slots that were never filled, and is what GetData returns for an
            /// index past the end.
            /// </summary>
            public const int s_initalDataValue = -99999;

            protected uint m_actionId;
            protected int[] m_data;
            protected int m_currentDataIndex;

            /// <summary>
            /// Every slot starts as the sentinel, so a partly filled message still yields defined
            /// values from GetData.
            /// </summary>
            public Message(uint actionId, int dataSize)
            {
                m_actionId = actionId;
                m_data = new int[dataSize];
                for (int i=0;i<m_data.Length;i++)
                {
                    m_data[i] = s_initalDataValue;
                }
                m_currentDataIndex = 0;
            }

            /// <summary>
            /// True only once AddData has been called as many times as there are slots.
            /// </summary>
            public bool IsComplete()
            {
                return m_currentDataIndex == m_data.Length;
            }

            /// <summary>
            /// Values added after the message is complete are dropped without notice.
            /// </summary>
            public void AddData(int d)
            {
                if (m_currentDataIndex < m_data.Length)
                {
                    m_data[m_currentDataIndex] = d;
                    m_currentDataIndex++;
                }
            }

            /// <summary>
            /// An index past the end yields the sentinel, so callers such as OnPTZIF send it in
            /// place of a missing argument; a negative index still throws from the array access.
            /// </summary>
            public int GetData(int i)
            {
                return (i < m_data.Length) ? m_data[i] : s_initalDataValue;
            }

            /// <summary>
            /// Prints every slot, sentinels included, after the given label.
            /// </summary>
            public void WriteToLog(string comment)
            {
                StringBuilder sb = new StringBuilder(comment);
                for (int i = 0; i < m_data.Length; i++)
                {
                    sb.Append(" " + m_data[i]);
                }
                Logger.Log(Logger.LogType.Debug, sb.ToString());
            }

            public uint ActionId
            {
                get { return m_actionId; }
            }
        }

        // Maps monitor indices -> monitor configs
        protected SortedList<int, string> m_monitors;
        // Decoders as connectInfos
        protected SortedSet<ConnectInfo> m_decoders;
        /// <summary>
        /// Handed this controller when the constructor creates it; its KbdHandler may be null,
        /// which is why the update methods use ?. on it.
        /// </summary>
        protected KeyboardDetector m_kbdDetector = null;
        // keep track of the current monitor
        protected MWMonitor m_currentMonitor = null;
        /// <summary>
        /// 1-based position of this host's address among the sorted decoders, or 0 when it has
        /// never been found; sent with each tile selection.
        /// </summary>
        protected byte m_highlightIndex = 0;

        /// <summary>
        /// The configuration must be loaded first, because the keyboard detector receives this
        /// controller and may act on it from then on.
        /// </summary>
        public IPMatrixController()
        {
            GetIpMatrixFromConfig();
            m_currentMonitor = new MWMonitor();
            m_kbdDetector = new KeyboardDetector(this);
        }

        public void Stop()
        {
            m_kbdDetector.Stop();
        }

        public SortedSet<ConnectInfo> Decoders
        {
            get { return m_decoders; }
        }

        public SortedList<int, string> Monitors
        {
            get { return m_monitors; }
        }

        public byte Highlight
        {
            get { return m_highlightIndex; }
        }

        protected void SetHighlightIndex()
        {
            byte index = 0;
            IPAddress localIpAddress = ConnectInfo.GetIPV4Address();
            foreach (ConnectInfo ci in m_decoders)
            {
                index++;
                if (ci.Address.Equals(localIpAddress))
                {
                    m_highlightIndex = index;
                    break;
                }
            }
        }

        /// <summary>
        /// monitorIndices holds hexadecimal keys separated by spaces; "01A 01B" reads config
        /// entries monitor01A and monitor01B and stores them under 26 and 27. A key repeated in the
        /// list makes SortedList.Add throw, and a key that is not hexadecimal throws from
        /// Convert.ToInt32. Entries with an empty value are skipped. A decoder is added only when
        /// its address is nonzero, and because the set compares by address, monitors on the same
        /// decoder share one entry.
        /// </summary>
        protected void GetIpMatrixFromConfig()
        {
            m_decoders = new SortedSet<ConnectInfo>();
            m_monitors = new SortedList<int, string>();

            string monitorIndices = Config.GetString("monitorIndices", "");
            if (monitorIndices != String.Empty)
            {
                string[] monitorKeys = monitorIndices.Split(new char[]{' '});
                for (int i=0;i<monitorKeys.Length;i++)
                {
                    string monitorConfig = Config.GetString("monitor" + monitorKeys[i], "");
                    if (monitorConfig != String.Empty)
                    {
                        m_monitors.Add(Convert.ToInt32(monitorKeys[i], 16), monitorConfig);
                        ConnectInfo ci = new ConnectInfo(monitorConfig);
                        if (ci.HasValidIpAddress() && !m_decoders.Contains(ci))
                            m_decoders.Add(ci);
                    }
                }
            }

            // The highlight position depends on the sorted decoder set, so it is computed only
            // after that set is complete.
            SetHighlightIndex();
        }

        /// <summary>
        /// The last three characters of the key are read as hexadecimal, so "monitor01A" updates
        /// index 26, matching the format written by MWMonitor.GetMonitorValue; a key shorter than
        /// three characters throws. The highlight is recomputed only when the value brings in a
        /// decoder address not seen before.
        /// </summary>
        public void UpdateIpMatrixMonitors(string monitorKey, string monitorValue)
        {
            int monitorIndex = Convert.ToInt32(monitorKey.Substring(monitorKey.Length-3,3), 16);
            if (m_monitors.ContainsKey(monitorIndex))
                m_monitors[monitorIndex] = monitorValue;
            else
                m_monitors.Add(monitorIndex, monitorValue);
            ConnectInfo ci = new ConnectInfo(monitorValue);
            if (ci.HasValidIpAddress() && !m_decoders.Contains(ci))
            {
                m_decoders.Add(ci);
                SetHighlightIndex();
            }
        }

        /// <summary>
        /// Acts only for indices 0 to 3 with the value "0". It then rebuilds the whole decoder set
        /// from the config entries decoderIp0 to decoderIp3 and skips entries equal to 0. The
        /// monitor table is left untouched.
        /// </summary>
        public void UpdateIpMatrixDecoders(int decoderIndex, string decoderValue)
        {
            if (decoderIndex > -1 && decoderIndex < 4 && decoderValue == "0")
            {
                m_decoders.Clear();
                for (int idx = 0; idx < 4; idx++)
                {
                    uint decoderIp = Config.GetUInt32(string.Format("decoderIp{0}", idx), 0u);
                    if (decoderIp != 0)
                    {
                        string tmpConfigEntry = String.Format("@{0}.{1}.{2}.{3}", decoderIp & 0x000000FF, (decoderIp & 0x0000FF00) >> 8, (decoderIp & 0x00FF0000) >> 16, (decoderIp & 0xFF000000) >> 24);
                        ConnectInfo ci = new ConnectInfo(tmpConfigEntry);
                        m_decoders.Add(ci);
                    }
                }
                SetHighlightIndex();
            }
        }

        public void UpdateKeyboardPassword()
        {
            m_kbdDetector.KbdHandler?.UpdateKeyboardPassword();
        }

        public void UpdateKeyboardTimeout()
        {
            m_kbdDetector.KbdHandler?.UpdateKeyboardTimeout();
        }

        /// <summary>
        /// Returns 0 while there is no valid current monitor, because monitor indices are only
        /// valid above 0.
        /// </summary>
        public int GetCurrentMonitorIndex()
        {
            return m_currentMonitor.IsValid() ? m_currentMonitor.Index : 0;
        }

        /// <summary>
        /// The new monitor becomes current before the request is built, so DeselectCurrentTile and
        /// later actions aim at it. The payload is line, coder, a zero octet, the highlight
        /// position and the step. RcppCallback handles its reply and may chain to the next tile.
        /// </summary>
        public void SelectTile(MWMonitor newMonitor, int step)
        {
            m_currentMonitor = newMonitor;
            RcpClient client = new RcpClient(m_currentMonitor.connectionInfo.ConnectUrl());
            RcpOutputStream ros = new RcpOutputStream();
            ros.writeOctet((byte) m_currentMonitor.connectionInfo.Line);
            ros.writeOctet((byte) m_currentMonitor.connectionInfo.Coder);
            ros.writeOctet(0);
            ros.writeOctet(m_highlightIndex);
            ros.writeInt(step);
            client.sendRequest(4000, unchecked((OpCode) 0xE2170C31), ros, RcppCallback, this);
        }
        /// <summary>
        /// Uses the same request as SelectTile but with zero line, coder and step, sent to the
        /// decoder of the monitor that is still current.
        /// </summary>
        public void DeselectCurrentTile()
        {
            RcpClient client = new RcpClient(m_currentMonitor.connectionInfo.ConnectUrl());
            RcpOutputStream ros = new RcpOutputStream();
            ros.writeOctet(0);
            ros.writeOctet(0);
            ros.writeOctet(0);
            ros.writeOctet(m_highlightIndex);
            ros.writeInt(0);
            client.sendRequest(4000, unchecked((OpCode) 0xE2170C31), ros, RcppCallback, this);
        }
        /// <summary>
        /// A deselect is sent only when the old monitor had a nonzero address on a different
        /// decoder. It has to run before SelectTile, because SelectTile replaces m_currentMonitor
        /// and the deselect would then go to the new decoder.
        /// </summary>
        public void SetHighlight(MWMonitor newMonitor, int step)
        {
            if (m_currentMonitor.connectionInfo.HasValidIpAddress())
            {
                if (!newMonitor.connectionInfo.Address.Equals(m_currentMonitor.connectionInfo.Address))
                {
                    DeselectCurrentTile();
                }
            }
            SelectTile(newMonitor, step);
        }

        /// <summary>
        /// When either freeze flag is set, both flags are flipped and the result is sent to every
        /// decoder before the layout request.
        /// </summary>
        public void OnStepToNextLayout(ushort direction)
        {
            if (m_currentMonitor.IsValid())
            {
                if (MainStartup.FreezeToggle.Vca || MainStartup.FreezeToggle.Video)
                {
                    MainStartup.FreezeToggle.Video = !MainStartup.FreezeToggle.Video;
                    MainStartup.FreezeToggle.Vca = !MainStartup.FreezeToggle.Vca;
                    OnToggleFreeze();
                }
                string url = m_currentMonitor.connectionInfo.ConnectUrl();
                if (url.Length > 0)
                {
                    RcpClient client = new RcpClient(url);
                    RcpOutputStream ros = new RcpOutputStream();
                    // The payload is the line and the direction, each written as a 16-bit value.
                    ros.writeUShort((ushort)m_currentMonitor.connectionInfo.Line);
                    ros.writeUShort(direction);
                    client.sendRequest(7000, unchecked((OpCode)0xE2130C31), ros, RcppCallback, this);
                }
            }
        }

        /// <summary>
        /// Unlike the layout step, this request carries the monitor index rather than the line.
        /// </summary>
        public void OnStepToNextCamera(ushort direction)
        {
            if (m_currentMonitor.IsValid())
            {
                string url = m_currentMonitor.connectionInfo.ConnectUrl();
                if (url.Length > 0)
                {
                    RcpClient client = new RcpClient(url);
                    RcpOutputStream ros = new RcpOutputStream();
                    ros.writeUShort((ushort)m_currentMonitor.Index);
                    ros.writeUShort(direction);
                    client.sendRequest(7000, unchecked((OpCode)0xE2300C31), ros, RcppCallback, this);
                }
            }
        }

        /// <summary>
        /// The first message argument is the camera number, cast to 16 bits.
        /// </summary>
        public void OnConnectCameraToMonitor(Message msg)
        {
            if (m_currentMonitor.IsValid())
            {
                string url = m_currentMonitor.connectionInfo.ConnectUrl();
                if (url.Length > 0)
                {
                    RcpClient client = new RcpClient(url);
                    RcpOutputStream ros = new RcpOutputStream();
                    ros.writeUShort((ushort)m_currentMonitor.Index);
                    ros.writeUShort((ushort)msg.GetData(0));
                    client.sendRequest(7000, unchecked((OpCode)0xE2110C31), ros, RcppCallback, this);
                }
            }
        }

        /// <summary>
        /// The first message argument is the salvo number, cast to 16 bits.
        /// </summary>
        public void OnConnectSalvoToMonitor(Message msg)
        {
            if (m_currentMonitor.IsValid())
            {
                string url = m_currentMonitor.connectionInfo.ConnectUrl();
                if (url.Length > 0)
                {
                    RcpClient client = new RcpClient(url);
                    RcpOutputStream ros = new RcpOutputStream();
                    ros.writeUShort((ushort)m_currentMonitor.Index);
                    ros.writeUShort((ushort)msg.GetData(0));
                    client.sendRequest(7000, unchecked((OpCode)0xE2120C31), ros, RcppCallback, this);
                }
            }
        }

        /// <summary>
        /// Sent to every decoder whose connect URL is not empty, with no payload.
        /// </summary>
        public void ClearAllIpMatrixMonitors()
        {
            foreach (ConnectInfo ci in m_decoders)
            {
                string url = ci.ConnectUrl();
                if (url.Length > 0)
                {
                    RcpClient client = new RcpClient(url);
                    client.sendRequest(7000, unchecked((OpCode)0xE22B0C31), RcppCallback, this);
                }
            }
        }

        /// <summary>
        /// The payload is four octets (line, coder, 0, 0) followed by the five message arguments as
        /// integers. Slots never filled go out as the sentinel. The message is logged before
        /// sending.
        /// </summary>
        public void OnPTZIF(Message msg)
        {
            if (m_currentMonitor.IsValid())
            {
                string url = m_currentMonitor.connectionInfo.ConnectUrl();
                RcpClient client = new RcpClient(url);
                RcpOutputStream ros = new RcpOutputStream();
                ros.writeOctet((byte) m_currentMonitor.connectionInfo.Line);
                ros.writeOctet((byte) m_currentMonitor.connectionInfo.Coder);
                ros.writeOctet(0);
                ros.writeOctet(0);
                msg.WriteToLog("PTZIF");
                ros.writeInt(msg.GetData(0));
                ros.writeInt(msg.GetData(1));
                ros.writeInt(msg.GetData(2));
                ros.writeInt(msg.GetData(3));
                ros.writeInt(msg.GetData(4));
                client.sendRequest(7000, unchecked((OpCode)0xE2150C31), ros, RcppCallback, this);
            }
        }

        /// <summary>
        /// Sends the same mode value to every decoder.
        /// </summary>
        public void OnShowInfoOverlay(int mode)
        {
            foreach (ConnectInfo ci in m_decoders)
            {
                String urlString = ci.ConnectUrl();
                RcpOutputStream ros = new RcpOutputStream();
                ros.writeInt(mode);
                RcpClient client = new RcpClient(urlString);
                client.sendRequest(7000, unchecked((OpCode)0xE2190431), ros, RcppCallback, this);
            }
        }

        /// <summary>
        /// Sends the current flag state and leaves the flags unchanged; callers flip them first.
        /// Bit 0 is Video and bit 1 is Vca, so both set gives 3 and only Vca set gives 2.
        /// </summary>
        public void OnToggleFreeze()
        {
            foreach (ConnectInfo ci in m_decoders)
            {
                RcpOutputStream ros = new RcpOutputStream();
                RcpClient client = new RcpClient(ci.ConnectUrl());
                ros.writeOctet(0);
                ros.writeOctet(0);
                ros.writeOctet(0);
                ros.writeOctet((byte)((MainStartup.FreezeToggle.Video ? 1 : 0) | (MainStartup.FreezeToggle.Vca ? 2 : 0)));
                client.sendRequest(7000, unchecked((OpCode)0xE2160C31), ros, RcppCallback, this);
            }
        }

        /// <summary>
        /// Broadcasts the Salvo flag as 1 or 0 and leaves the flag unchanged.
        /// </summary>
        public void OnPauseSalvos()
        {
            foreach (ConnectInfo ci in m_decoders)
            {
                RcpOutputStream ros = new RcpOutputStream();
                RcpClient client = new RcpClient(ci.ConnectUrl());
                ros.writeOctet((byte)(MainStartup.FreezeToggle.Salvo ? 1 : 0));
                client.sendRequest(7000, unchecked((OpCode)0xE2220031), ros, RcppCallback, this);
            }
        }

        /// <summary>
        /// Broadcasts the Audio flag as 1 or 0 with a shorter timeout than the other broadcasts.
        /// </summary>
        public void OnMuteAudio()
        {
            foreach (ConnectInfo ci in m_decoders)
            {
                RcpOutputStream ros = new RcpOutputStream();
                RcpClient client = new RcpClient(ci.ConnectUrl());
                ros.writeOctet((byte)(MainStartup.FreezeToggle.Audio ? 1 : 0));
                client.sendRequest(5000, unchecked((OpCode)0xE2310031), ros, RcppCallback, this);
            }
        }

        /// <summary>
        /// Same four-octet header as the playback requests, with the last octet fixed at 1.
        /// </summary>
        public void OnSetRecording()
        {
            if (m_currentMonitor.IsValid())
            {
                RcpOutputStream ros = new RcpOutputStream();
                RcpClient client = new RcpClient(m_currentMonitor.connectionInfo.ConnectUrl());
                ros.writeOctet((byte)m_currentMonitor.connectionInfo.Line);
                ros.writeOctet((byte)m_currentMonitor.connectionInfo.Coder);
                ros.writeOctet(0);
                ros.writeOctet(1);
                client.sendRequest(5000, unchecked((OpCode)0xE2340C31), ros, RcppCallback, this);
            }
        }

        /// <summary>
        /// The last octet carries the caller's screen mode unchanged.
        /// </summary>
        public void OnToggleFullscreen(byte screenMode)
        {
            if (m_currentMonitor.IsValid())
            {
                RcpOutputStream ros = new RcpOutputStream();
                RcpClient client = new RcpClient(m_currentMonitor.connectionInfo.ConnectUrl());
                ros.writeOctet((byte)m_currentMonitor.connectionInfo.Line);
                ros.writeOctet((byte)m_currentMonitor.connectionInfo.Coder);
                ros.writeOctet(0);
                ros.writeOctet(screenMode);
                client.sendRequest(5000, unchecked((OpCode)0xE21B0C31), ros, RcppCallback, this);
            }
        }

        /// <summary>
        /// Builds the monitor from the config entry for the first argument, not from m_monitors,
        /// and selects it with a step of 0.
        /// </summary>
        public void OnSetHighlight(Message msg)
        {
            MWMonitor newMonitor = new MWMonitor(msg.GetData(0));
            if (newMonitor.IsValid())
            {
                SetHighlight(newMonitor, 0);
            }
        }

        /// <summary>
        /// '+' moves one key forward and any other character moves back, wrapping at both ends. For
        /// keys 10, 11 and 12: from 12 forward gives 10, and from 10 back gives 12 through the
        /// Count-1 branch. With no valid current monitor, the first key is made current and no
        /// request is sent, so the first press only sets the starting point.
        /// </summary>
        public void OnMoveHighlight(char direction)
        {
            if (m_currentMonitor.IsValid())
            {
                int steps = direction == '+' ? 1 : -1;
                int currentIndex = m_monitors.IndexOfKey(m_currentMonitor.Index) + steps;
                if (currentIndex < 0)
                    currentIndex = m_monitors.Count-1;
                currentIndex = currentIndex % m_monitors.Count;
                int newMonitorIndex = m_monitors.Keys[currentIndex];
                MWMonitor newMonitor = new MWMonitor(newMonitorIndex, m_monitors[newMonitorIndex]);
                SetHighlight(newMonitor, steps);
            }
            else if (m_monitors.Count > 0)
            {
                int newMonitorIndex = m_monitors.Keys[0];
                m_currentMonitor = new MWMonitor(newMonitorIndex, m_monitors[newMonitorIndex]);
            }
        }

        /// <summary>
        /// Only favorites 1 to 9 are sent. Action id 15 chooses one request code and every other id
        /// chooses the other; the number goes to every decoder.
        /// </summary>
        public void OnFavoriteAction(Message msg)
        {
            int favoriteNumber = msg.GetData(0);
            if (favoriteNumber > 0 && favoriteNumber < 10)
            {
                OpCode opCode = (msg.ActionId == 15)
                    ? unchecked((OpCode)0xE21C0431)
                    : unchecked((OpCode)0xE2250431);
                foreach (ConnectInfo ci in m_decoders)
                {
                    RcpOutputStream ros = new RcpOutputStream();
                    RcpClient client = new RcpClient(ci.ConnectUrl());
                    ros.writeInt(favoriteNumber);
                    client.sendRequest(5000, opCode, ros, RcppCallback, this);
                }
            }
        }

        /// <summary>
        /// Each playback wrapper differs only in the flags octet: 4 here, 0 for an absolute speed,
        /// 1 for a speed factor and 2 for frame steps.
        /// </summary>
        public void SetPlaybackSpeedEventOnly(int speed)
        {
            SendPlaybackSpeedCmd(4, speed);
        }

        public void SetPlaybackSpeed(int speed)
        {
            SendPlaybackSpeedCmd(0, speed);
        }

        public void ChangePlaybackSpeed(int factor)
        {
            SendPlaybackSpeedCmd(1, factor);
        }

        /// <summary>
        /// Stopping is an absolute speed of 0.
        /// </summary>
        public void StopPlayback()
        {
            SetPlaybackSpeed(0);
        }

        public void PlaybackStep(int framesPerStep)
        {
            SendPlaybackSpeedCmd(2, framesPerStep);
        }

        /// <summary>
        /// Same header as the playback commands, followed by the skip count as an integer.
        /// </summary>
        public void PlaybackSkipAlarm(int skip)
        {
            if (m_currentMonitor.IsValid())
            {
                RcpOutputStream ros = new RcpOutputStream();
                RcpClient client = new RcpClient(m_currentMonitor.connectionInfo.ConnectUrl());
                ros.writeOctet((byte)m_currentMonitor.connectionInfo.Line);
                ros.writeOctet((byte)m_currentMonitor.connectionInfo.Coder);
                ros.writeOctet(0);
                ros.writeOctet(0);
                ros.writeInt(skip);
                client.sendRequest(5000, unchecked((OpCode)0xE2320C31), ros, RcppCallback, this);
            }
        }

        /// <summary>
        /// The payload is line, coder, a zero octet, the flags octet and the value, sent to the
        /// current monitor's decoder.
        /// </summary>
        protected void SendPlaybackSpeedCmd(byte flags, int speed)
        {
            if (m_currentMonitor.IsValid())
            {
                RcpOutputStream ros = new RcpOutputStream();
                RcpClient client = new RcpClient(m_currentMonitor.connectionInfo.ConnectUrl());
                ros.writeOctet((byte)m_currentMonitor.connectionInfo.Line);
                ros.writeOctet((byte)m_currentMonitor.connectionInfo.Coder);
                ros.writeOctet(0);
                ros.writeOctet(flags);
                ros.writeInt(speed);
                client.sendRequest(5000, unchecked((OpCode)0xE2180C31), ros, RcppCallback, this);
            }
        }

        /// <summary>
        /// Error replies are logged only for tile selection; errors for other requests are ignored.
        /// On success, only the tile selection reply carries data, and the other listed codes need
        /// no handling.
        /// </summary>
        public void RcppCallback(object obj, RcpHeader hdr, RcpInputStream ris)
        {
            if (hdr.action == (byte)RcpAction.ACT_ERROR || hdr.action == (byte)RcpAction.CONN_ERROR)
            {
                switch (hdr.opCode)
                {
                    case unchecked((OpCode)0xE2170C31):
                        Logger.Log(Logger.LogType.Error, "Failed to set IPMatrix Active tile. {0}.", ErrorMessage(hdr));
                        break;
                }
            }
            else switch (hdr.opCode)
            {
                case unchecked((OpCode)0xE2110C31):
                case unchecked((OpCode)0xE2120C31):
                case unchecked((OpCode)0xE2160C31):
                case unchecked((OpCode)0xE2180C31):
                case unchecked((OpCode)0xE21B0C31):
                case unchecked((OpCode)0xE21C0431):
                case unchecked((OpCode)0xE2250431):
                    break;
                case unchecked((OpCode)0xE2170C31):
                    // The reply needs at least two 4-byte integers: a source type and a step.
                    // Nothing moves unless the source type is positive and the step is nonzero.
                    if (ris.available() > 7)
                    {
                        int sourceType = ris.readInt();
                        int stepValue = ris.readInt();
                        if (sourceType > 0 && stepValue != 0)
                        {
                            int newMonitorIndex = m_currentMonitor.Index;
                            if (stepValue > 0)
                            {
                                // Walks the keys by the step while the config value shares its
                                // first and eighth characters with the current monitor's value.
                                // With values like "1 line=1", those are the decoder selector and
                                // the line digit. The current monitor always matches, so there is
                                // at least one step. Running past the last key stops on the first
                                // key.
                                while (m_monitors[newMonitorIndex].Length > 7 && 
                                    m_monitors[newMonitorIndex][0] == m_monitors[m_currentMonitor.Index][0] && 
                                    m_monitors[newMonitorIndex][7] == m_monitors[m_currentMonitor.Index][7])
                                {
                                    int idx = m_monitors.IndexOfKey(newMonitorIndex);
                                    idx += stepValue;
                                    if (idx < m_monitors.Count)
                                        newMonitorIndex = m_monitors.Keys[idx];
                                    else
                                    {
                                        newMonitorIndex = m_monitors.Keys[0];
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // A negative step jumps to a configured start index for this
                                // decoder and line, default 1, offset by the source type. Start 5
                                // with source type 3 gives 7.
                                string startIndexKey = string.Format("monitorStartIndex{0}_{1}", m_currentMonitor.connectionInfo.DecoderIndex, m_currentMonitor.connectionInfo.Line);
                                newMonitorIndex = Config.GetInt32(startIndexKey, 1);
                                newMonitorIndex += sourceType - 1;
                            }
                            // The resulting index must be a key in m_monitors, because the
                            // SortedList indexer throws otherwise.
                            MWMonitor newMonitor = new MWMonitor(newMonitorIndex, m_monitors[newMonitorIndex]);
                            SetHighlight(newMonitor, stepValue);
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Combines a prefix chosen by the action with text chosen by the status code; unknown
        /// statuses are shown as their number.
        /// </summary>
        protected string ErrorMessage(RcpHeader hdr)
        {
            StringBuilder sb = new StringBuilder("");
            switch (hdr.action)
            {
            case (byte) RcpAction.ACT_ERROR:
                sb.Append("General error: ");
                break;
            case (byte) RcpAction.CONN_ERROR:
                sb.Append("Connection error: ");
                break;
            default:
                sb.Append("Unknown error: ");
                break;
            }
            switch (hdr.status)
            {
                case 0xA0:
                    sb.Append("Invalid autorization");
                    break;
                case 0x105:
                    sb.Append("Monitor Wall address not found");
                    break;
                case 0x106:
                    sb.Append("Extension mismatch");
                    break;
                case 0x107:
                    sb.Append("Connection to Monitor Wall has been reset!");
                    break;
                default:
                    sb.Append("Error status: " + hdr.status);
                    break;
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Base for keyboard handlers that drive an IPMatrixController; subclasses own the serial port
    /// and implement the abstract members.
    /// </summary>
    internal abstract class KeyboardHandler
    {
        protected IPMatrixController m_ipMatrixController = null;
        protected SerialPort m_serialPort = null;
        protected object m_spMutex = new object();
        protected bool m_spError = false;

        public KeyboardHandler(IPMatrixController ipMatrixController)
        {
            m_ipMatrixController = ipMatrixController;
        }

        public IPMatrixController IpMatrixController
        {
            get { return m_ipMatrixController; }
        }

        /// <summary>
        /// Flips the shared freeze flags only; nothing is sent until OnToggleFreeze reads them.
        /// </summary>
        public void ToggleFreeze()
        {
            MainStartup.FreezeToggle.Video = !MainStartup.FreezeToggle.Video;
            MainStartup.FreezeToggle.Vca = !MainStartup.FreezeToggle.Vca;
        }

        /// <summary>
        /// Flips the shared audio flag only; OnMuteAudio sends it.
        /// </summary>
        public void ToggleMute()
        {
            MainStartup.FreezeToggle.Audio = !MainStartup.FreezeToggle.Audio;
        }

        public abstract void CreateSerialPortForKbd(string portName);
        public abstract void RemoveSerialPortForKbd();
        public abstract void UpdateKeyboardPassword();
        public abstract void UpdateKeyboardTimeout();
    }
}
