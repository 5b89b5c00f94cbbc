using System;
using System.IO.Pipes;

namespace SharedUtility.Messaging
{
  /// <summary>
  /// Provides methods to communicate to services via named pipes.
  /// </summary>
  public class SiCServiceMessaging
  {
    /// <summary>
    /// Each of the five instances created for the pipe name may accept one client at a time.
    /// </summary>
    private static readonly int _serverCount = 5;
    private bool _stopRequested;
    private NamedPipeServerStream[] _namedPipeServers;

    private static SiCServiceMessaging _instance;
    private static readonly object _instanceLock = new object();
    private SiCServiceMessaging()
    {
      _namedPipeServers = new NamedPipeServerStream[_serverCount];
      for (int i = 0; i < _serverCount; i++)
      {
        // Every instance is created with the same maximum count; the pipe name is shared by all of
        // them.
        NamedPipeServerStream pipe = GetNamedPipeServerStream(_serverCount);
        // Stored before it waits, so that the callback finds its slot for the replacement.
        _namedPipeServers[i] = pipe;
        pipe.BeginWaitForConnection(new AsyncCallback(WaitForConnectionCallBack), pipe);
      }
    }

    public static SiCServiceMessaging Instance
    {
      get
      {
        // The instance is created lazily under a lock, so concurrent first calls build only one set
        // of pipe servers.
        lock (_instanceLock)
        {
          if (_instance == null)
          {
            InitInstance();
          }
        }

        return _instance;
      }
    }
    /// <summary>
    /// Senders must connect using this exact name.
    /// </summary>
    public static string PipeName = "BranoTor-Pipe";

    private static void InitInstance()
    {
      _instance = new SiCServiceMessaging();
    }

    public static NamedPipeServerStream GetNamedPipeServerStream(int servercount)
    {
      return new NamedPipeServerStream(PipeName,
                                        PipeDirection.In,
                                        servercount,
                                        PipeTransmissionMode.Byte,
                                        PipeOptions.Asynchronous);
    }

    public void RequestStop()
    {
      if (!_stopRequested)
      {
        _stopRequested = true;

        // Under the lock that a replacement server is stored with, so none is added after these
        // are disposed.
        lock (_namedPipeServers)
        {
          for (int i = 0; i < _serverCount; i++)
          {
            NamedPipeServerStream pipeServerStream = _namedPipeServers[i];
            if (pipeServerStream.IsConnected)
            {
              pipeServerStream.Disconnect();
            }

            pipeServerStream.Dispose();
          }
        }
      }
    }

    private void WaitForConnectionCallBack(IAsyncResult ar)
    {
      // A callback that arrives after RequestStop is ignored, so no replacement server is started.
      if (ar.IsCompleted && !_stopRequested)
      {
        try
        {
          NamedPipeServerStream pipeServerStream = (NamedPipeServerStream)ar.AsyncState;
          if (pipeServerStream != null)
          {
            try
            {
              pipeServerStream.EndWaitForConnection(ar);
              if (pipeServerStream.IsConnected)
              {
                SiCStreamString streamString = new SiCStreamString(pipeServerStream);
                string message = streamString.ReadString();
                if (!string.IsNullOrWhiteSpace(message))
                {
                  var eventArgs = new MessageReceivedEventArgs()
                  {
                    Message = message
                  };

                  OnMessageReceived(eventArgs);
                }
              }
            }
            finally
            {
              // the instances are not re-used because the message size might differ
              pipeServerStream.Close();
              // The replacement takes the closed instance's place, so five listeners stay available
              // once each connection has been handled, also when the message could not be read or a
              // handler threw, and RequestStop disposes it with the others.
              lock (_namedPipeServers)
              {
                if (!_stopRequested)
                {
                  int index = Array.IndexOf(_namedPipeServers, pipeServerStream);
                  pipeServerStream = GetNamedPipeServerStream(_serverCount);
                  _namedPipeServers[index] = pipeServerStream;
                  pipeServerStream.BeginWaitForConnection(new AsyncCallback(WaitForConnectionCallBack), pipeServerStream);
                }
              }
            }
          }
        }
        catch (Exception ex)
        {
          Logging.LogError(ex.Message, "");
        }
      }
    }

    /// <summary>
    /// Raised on a thread-pool thread from the pipe callback, not on the UI thread.
    /// </summary>
    public event EventHandler<MessageReceivedEventArgs> MessageReceived;
    protected virtual void OnMessageReceived(MessageReceivedEventArgs e)
    {
      MessageReceived?.Invoke(this, e);
    }
  }
}
