using Bosch.VideoSDK.StreamItemsLib;

namespace Britetec
{
    public partial class StreamItemProcessor
    {
        /// <summary>
        /// Reads the whole payload of a stream item, which may come in several pieces; a payload
        /// that ends early gives only the bytes read.
        /// </summary>
        private byte[] GetCompletePayload(IStreamItem streamItem)
        {
            byte[] payload = new byte[streamItem.Payload.Size];
            int length = 0;
            int read;
            while (length < payload.Length && (read = streamItem.Payload.Read(payload, length, payload.Length - length)) > 0)
                length += read;
            if (length < payload.Length)
                System.Array.Resize(ref payload, length);
            return payload;
        }
    }
}
