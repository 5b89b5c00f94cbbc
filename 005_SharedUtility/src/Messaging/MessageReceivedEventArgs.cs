/*
 * Carries a single message string as the payload of an event.
 */
using System;

namespace SharedUtility.Messaging
{
  public class MessageReceivedEventArgs : EventArgs
  {
    public string Message { get; set; }
  }
}
