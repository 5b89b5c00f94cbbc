/*
 * Reads one message sent as a four-byte length, in the byte order BitConverter uses on this
 * machine, followed by that many UTF-8 bytes. SiCServiceMessaging calls it once for each connected
 * pipe.
 */
using System.IO;
using System.Text;

namespace SharedUtility.Messaging
{
  public class SiCStreamString
  {
    private Stream ioStream;
    private UTF8Encoding streamEncoding;

    public SiCStreamString(Stream ioStream)
    {
      this.ioStream = ioStream;
      streamEncoding = new UTF8Encoding();
    }

    public string ReadString()
    {
      byte[] messageLengthBytes = new byte[4];
      ioStream.Read(messageLengthBytes, 0, 4);
      int messageLength = System.BitConverter.ToInt32(messageLengthBytes, 0);
      if (messageLength < 0)
      {
        throw new InvalidDataException("Invalid message length.");
      }

      using (MemoryStream message = new MemoryStream())
      {
        byte[] buffer = new byte[4096];
        // A length of 10000, for example, is read as 4096, 4096 and 1808 bytes, and a length of
        // zero gives an empty string.
        int remaining = messageLength;
        while (remaining > 0)
        {
          int read = ioStream.Read(buffer, 0, System.Math.Min(buffer.Length, remaining));
          if (read <= 0)
          {
            break;
          }

          message.Write(buffer, 0, read);
          remaining -= read;
        }

        // GetBuffer's array can be longer than the data written, so only Length bytes are decoded.
        return streamEncoding.GetString(message.GetBuffer(), 0, (int)message.Length);
      }
    }
  }
}
