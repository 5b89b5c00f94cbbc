using System;
using System.Text;

namespace SharedUtility
{
  /// <summary>
  /// Splits a string into fixed-length pieces joined by a delimiter.
  /// </summary>
  public static class StringFormatting
  {
    /// <summary>
    /// Provides functions to format strings.
    /// </summary>
    /// <param name="s">
    /// The string that should be split into chunks.
    /// </param>
    /// <param name="maxChunkLength">
    /// The maximum chunk length.
    /// </param>
    /// <param name="delimiter">
    /// The delimiter to be used. Default is \n i.e. a new line.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// Thrown when the delimiter is null.
    /// </exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Thrown when the maximum chunk length is not greater than 0.
    /// </exception>
    /// <returns>
    /// A string with the chunks of 'maxChunkLength' length, divided by the specified delimiter.
    /// </returns>
    public static string SplitIntoChunks(string s, int maxChunkLength, string delimiter = "\n")
    {
      if (s == null)
      {
        return null;
      }

      // A string that already fits comes back unchanged, even when maxChunkLength is invalid or
      // the delimiter is null.
      if (s.Length <= maxChunkLength)
      {
        return s;
      }

      if (maxChunkLength <= 0)
      {
        throw new ArgumentOutOfRangeException(nameof(maxChunkLength), "Must be greater than 0.");
      }

      if (delimiter == null)
      {
        throw new ArgumentNullException(nameof(delimiter), "Must not be null.");
      }

      int pos = 0;
      StringBuilder builder = new StringBuilder();
      // Strict less-than keeps the final chunk out of the loop, so it is appended below without a
      // trailing delimiter. Example: length 10, max 4 gives "abcd\nefgh\nij".
      while ((pos + maxChunkLength) < s.Length)
      {
        try
        {
          builder.Append(s.Substring(pos, maxChunkLength));
          pos += maxChunkLength;
          builder.Append(delimiter);
        }
        catch (ArgumentOutOfRangeException ex)
        {
          Logging.LogError(ex.Message, "");
          break;
        }
      }

      int length = s.Length - pos;
      // Because of the strict loop condition at least one character always remains, so this branch
      // is reached only if the loop stopped early.
      if (length == 0)
      {
        builder.Remove(pos, delimiter.Length);
      }
      else
      {
        try
        {
          builder.Append(s.Substring(pos, length));
        }
        catch (ArgumentOutOfRangeException ex)
        {
          Logging.LogError(ex.Message, "");
        }
      }

      return builder.ToString();
    }
  }
}
