/*
 * Hands out sequential ids from one static counter that starts at zero.
 */
namespace Britetec.VidosLite.Viewer
{
    public class BoundingBoxIdProvider
    {
        static public ulong GetNextId()
        {
            return s_idCount++;
        }

        static private ulong s_idCount = 0;
    }
}
