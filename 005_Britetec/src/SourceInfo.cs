/*
 * Holds one source's view values, encoder settings, data streams and flags together with its URL.
 * HostWithPort derives the part of that URL that follows any credentials or scheme.
 */
using System;
using System.Text;
using System.Windows.Forms;
using Bosch.VideoSDK;
using Bosch.VideoSDK.AxCameoLib;
using Britetec.Util;
using Britetec.VidosLite;

namespace Britetec
{
    public class SourceInfo
    {
        public int ViewType;
        public double CenterX;
        public double CenterY;
        public double Pan;
        public double Tilt;
        public double Scale;

        public int Encoder = 1;
        public String Coding = "";
        public int EncoderLine = 1;
        public String VideoSDKConnectProgID = "";
        public DataStream VideoDataStream;
        public DataStream AudioDataStream;
        public bool AllowAudio;
        public bool OverlayEnabled;
        public bool Recording;
        public int Flags;

        public int Preset = -1;

        private String m_url = "";
        public String Url
        {
            get
            {
                return m_url;
            }
            set
            {
                m_url = value;
            }
        }

        public String HostWithPort
        {
            get
            {
                int pos = m_url.IndexOf('@');
                if (pos >= 0)
                {
                    return m_url.Substring(pos + 1);
                }
                pos = m_url.IndexOf("://");
                if (pos >= 0)
                {
                    return m_url.Substring(pos + 3);
                }
                return m_url;
            }
        }
    }
}
