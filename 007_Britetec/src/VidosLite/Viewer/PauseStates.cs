/*
 * Holds four independent pause flags for video, VCA, audio and salvo, each false until set.
 */
namespace Britetec.VidosLite.Viewer
{
    public class PauseStates
    {
        public bool Video { get; set; }
        public bool Vca { get; set; }
        public bool Audio { get; set; }
        public bool Salvo { get; set; }

        public PauseStates()
        {
            Video = false;
            Vca = false;
            Audio = false;
            Salvo = false;
        }
    }
}
