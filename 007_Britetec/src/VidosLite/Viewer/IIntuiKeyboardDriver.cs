namespace Britetec.VidosLite.Viewer
{
    /// <summary>
    /// What the poll thread and the display state need from the keyboard driver: keyboard events and
    /// replies coming in, display messages going out.
    /// </summary>
    internal interface IIntuiKeyboardDriver
    {
        void OnKeyboardEvent(IntuiKeyboardMsg msg);
        void OnResponse(IntuiKeyboardMsg msg);
        void SendMessage(IntuiKeyboardMsg msg);
    }
}
