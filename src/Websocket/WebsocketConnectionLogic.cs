/*
 * Keeps a connection alive by sending ping frames. WebsocketConnectionLogicUpdater runs a loop on
 * a named long-running thread: it calls Update, then waits one ping interval. Update sends a ping
 * whenever the accumulated time reaches TimeBetweenPings. Dispose cancels the token, which ends
 * the wait and then the loop.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Shared.Utility.Thread;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;

namespace Shared.Websocket
{
  public class WebsocketConnectionLogic
  {
    public const float TimeBetweenPings = 5.0f;
    private readonly ICommunication _stream;
    private readonly bool _masking;
    public TimePassed TimeSincePing = 0;

    public WebsocketConnectionLogic(ICommunication stream, bool masking)
    {
      _stream = stream;
      _masking = masking;
    }

    private void SendPing()
    {
      WebsocketConnectionTransmit.SendPingMessage(_stream, _masking);
    }

    /// <summary>
    /// Adds the elapsed time; once it reaches 5 seconds, the counter is reset and a ping is sent.
    /// </summary>
    public void Update(TimePassed passed)
    {
                  TimeSincePing += passed;

                  if (TimeSincePing >= TimeBetweenPings) {
                      TimeSincePing = 0;
                      SendPing();
                  }

    }
  }

  public class WebsocketConnectionLogicUpdater : IDisposable
  {
    readonly WebsocketConnectionLogic _logic;
    private readonly CancellationTokenSource _cancellationTokenSource;
    private readonly string _name;

    public WebsocketConnectionLogicUpdater(WebsocketConnectionLogic logic, string name)
    {
      _logic = logic;
      _cancellationTokenSource = new CancellationTokenSource();
      _name = name;
    }

    public void Dispose()
    {
      _cancellationTokenSource.Cancel();
    }

    public void Run()
    {
      LongThread.Run(() => {
              // An IOException from a ping send, such as after the stream is closed, ends the
              // thread with a debug log instead of propagating.
              try
              {
                  while(!_cancellationTokenSource.IsCancellationRequested) {
                    // The fixed interval is passed instead of measured time, so a wait cut short
                    // by cancellation still counts as a full interval.
                    var passed = (TimePassed)WebsocketConnectionLogic.TimeBetweenPings;
                              // Update runs before the first wait, so a ping may go out as soon as
                              // the updater starts.
                              _logic.Update(passed);

                              try {
                                  // Cancellation makes Wait throw OperationCanceledException; it
                                  // is swallowed so that the loop condition ends the thread.
                                  Task.Delay((int)(WebsocketConnectionLogic.TimeBetweenPings * 1000)).Wait(_cancellationTokenSource.Token);
                              } catch (OperationCanceledException) {
                              }
                  }
              } catch (IOException) {
                  Shared.Debug.Log.Debug("Connection closed.");
              }
          }, _name+" Websocket Updater");
    }
  }
}
