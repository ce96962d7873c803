/*
 * Hosts two named-pipe servers on background workers. The command pipe reads one request string at
 * a time, runs it through the message processor and writes back one reply. The notification pipe
 * streams queued text messages to a listening client. Other code, including the firmware updater
 * built here, pushes messages through SendNotificationToClient, which fills a concurrent queue and
 * signals an event that the notification worker waits on. The string "close" passes through that
 * queue as a sentinel: the command worker queues it when its client ends or its pipe breaks, and
 * the notification worker then drops its own client. RunEFIServiceIPC starts both workers;
 * StopEFIServiceIPC requests cancellation and wakes any worker that is blocked.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.IO.Pipes;

namespace EFIService
{
    class EFIServiceIPC : Component
    {
        EFIServiceLogger _efiLogConsumer;
        EFIService _efiInterface;
        /// <summary>
        /// One processor instance serves every request. For each one the command worker sets
        /// CommandString, calls Process and then reads Reply and iExtraFlags, in that order.
        /// </summary>
        EFIServiceIPCMessageProcessor _commandProcessor;

        BackgroundWorker _efiCommandWorker;
        /// <summary>
        /// Both workers accept cancellation, but each checks CancellationPending only between
        /// blocking calls. A pending cancel therefore takes effect only after the next connection,
        /// wake-up or read returns.
        /// </summary>
        BackgroundWorker _efiNotificationsWorker;

        // Notification Thread Related Members
        ConcurrentQueue<string> _efiNotificationMsgQueue;
        /// <summary>
        /// An AutoResetEvent releases one waiter per Set. The notification loop drains the queue
        /// before it waits, so a Set that arrives between a failed dequeue and WaitOne stays
        /// signalled and that message is still sent.
        /// </summary>
        AutoResetEvent _efiNotificationEvent;
        /// <summary>
        /// The updater receives this instance so that its progress messages reach the client
        /// through SendNotificationToClient.
        /// </summary>
        EFIUpdater _efiUpdater;


        /// <summary>
        /// Only builds the workers, queue, event, updater and processor. No pipe is opened until
        /// RunEFIServiceIPC starts the workers.
        /// </summary>
        public EFIServiceIPC(EFIService efiInterface) 
        {
            _efiInterface = efiInterface;
            _efiLogConsumer = new EFIServiceLogger(@"EFIServiceIPC", EFILoggingTaskCategory.ServiceIPCMessages);

            _efiLogConsumer.WriteEntry("Created thread for EFIService IPC handling", EventLogEntryType.Information, 0, 0);

            _efiCommandWorker = new BackgroundWorker();
            _efiCommandWorker.WorkerSupportsCancellation = true;
            _efiCommandWorker.DoWork += new DoWorkEventHandler(EFIServiceIPCHanderThread);

            _efiNotificationsWorker = new BackgroundWorker();
            _efiNotificationsWorker.WorkerSupportsCancellation = true;
            _efiNotificationsWorker.DoWork += new DoWorkEventHandler(EFINotificationHandler);

            _efiNotificationMsgQueue = new ConcurrentQueue<string>();
            _efiNotificationEvent = new AutoResetEvent(false);

            _efiUpdater = new EFIUpdater(_efiInterface, this);

            _commandProcessor = new EFIServiceIPCMessageProcessor(efiInterface);

            _efiLogConsumer.WriteEntry(
                @"EFIService IPC initialization completed",
                EventLogEntryType.Information, 5, 0);
        }

        /// <summary>
        /// The IsBusy guards make a repeated call harmless while a worker is still running. A
        /// worker that has already finished is started again and creates a fresh pipe.
        /// </summary>
        public void RunEFIServiceIPC()
        { 
            if (!_efiCommandWorker.IsBusy)
            {
                _efiCommandWorker.RunWorkerAsync();
            }

            if (!_efiNotificationsWorker.IsBusy)
            {
                _efiNotificationsWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Returns without waiting for either worker to finish, because CancelAsync only sets
        /// CancellationPending.
        /// </summary>
        public void StopEFIServiceIPC()
        {
            if (_efiCommandWorker.WorkerSupportsCancellation) 
                _efiCommandWorker.CancelAsync();

            if (_efiNotificationsWorker.WorkerSupportsCancellation) 
                _efiNotificationsWorker.CancelAsync();

            // A worker waiting for a notification or for a client sees the cancel only once it
            // wakes up: signal the queue and connect to each pipe once.
            _efiNotificationEvent.Set();
            // Connect waits at most 100 ms. A worker blocked in WaitForConnection returns from it,
            // and the short-lived client is disposed straight away.
            foreach (string szPipeName in new[] { @"EFIServiceNotify", @"EFIServiceIPC" })
            {
                try
                {
                    using (NamedPipeClientStream wakeUpClient = new NamedPipeClientStream(".", szPipeName))
                        wakeUpClient.Connect(100);
                }
                catch (Exception)
                {
                    // the pipe is busy with a client, so its worker is not waiting for one
                }
            }
        }

        /// <summary>
        /// Can be called from any thread, and messages go out in the order they were queued. They
        /// are delivered only to a client that is already connected, because the worker empties the
        /// queue whenever a new client connects.
        /// </summary>
        public void SendNotificationToClient(string szNotification)
        {
            _efiNotificationMsgQueue.Enqueue(szNotification);
            _efiNotificationEvent.Set();
        }

        /// <summary>
        /// Runs on the notification worker. It uses a single server instance that allows one
        /// connection and is reused for each new client after Disconnect.
        /// </summary>
        private void EFINotificationHandler(object sender, DoWorkEventArgs e)
        {
            bool isConnected = false;
            NamedPipeServerStream pipeStream;
    
            pipeStream = new NamedPipeServerStream(
                @"EFIServiceNotify", 
                PipeDirection.InOut, 
                1, // Max connections
                PipeTransmissionMode.Byte
                );

            _efiLogConsumer.WriteEntry(
                @"[NOTIF IPC]: EFI Service IPC Notification thread started",
                EventLogEntryType.Information, 20, 0);

            while (!_efiNotificationsWorker.CancellationPending)
            {
                // Blocks until a client connects. On shutdown, the wake-up connection from
                // StopEFIServiceIPC is what releases it.
                pipeStream.WaitForConnection();
                isConnected = true;

                // trashing all notification queued during previous client session
                string nxtMsg;
                int purgedCount = 0;
                // Anything queued while no client was connected is discarded, including a "close"
                // sentinel left from the last command session. A new client therefore starts with
                // an empty stream.
                while (_efiNotificationMsgQueue.TryDequeue(out nxtMsg))
                {
                    purgedCount++;
                }

                _efiLogConsumer.WriteEntry(
                    $@"[NOTIF IPC]: {purgedCount} notifications were purged",
                    EventLogEntryType.Information, 20, 0);

                // Serves one client. Each pass sends one queued message, and the loop waits on the
                // event only when the queue is empty. Cancellation is checked again after every
                // wake-up.
                while (isConnected && !_efiNotificationsWorker.CancellationPending)
                {
                    try
                    {

                        StreamString ss = new StreamString(pipeStream);

                        if (_efiNotificationMsgQueue.TryDequeue(out string szNotification))
                        {
                            // The sentinel is consumed rather than forwarded, and it ends this
                            // client's session. Messages queued after it stay in the queue until
                            // the next connection purges them.
                            if (szNotification == "close")
                            {
                                isConnected = false;
                                continue;
                            }

                            ss.WriteString(szNotification);
                        }
                        else
                        {
                            // wait for a notification to be queued
                            _efiNotificationEvent.WaitOne();
                        }

                    }
                    catch (IOException ioe)
                    {
                        _efiLogConsumer.WriteEntry(
                            $@"[NOTIF IPC]: Notification Pipe has been closed with following code: {ioe.Message}",
                            EventLogEntryType.Information, 20, 0);

                        // A failed write ends only this session; the outer loop then disconnects
                        // and waits for the next client.
                        isConnected = false;
                        continue;
                    }
                }

                // Disconnect frees the single instance so that WaitForConnection can accept the
                // next client.
                pipeStream.Disconnect();
                _efiLogConsumer.WriteEntry(
                    @"[NOTIF IPC]: Client disconnected, pipe is closed",
                    EventLogEntryType.Information, 20, 0);
            }

            _efiLogConsumer.WriteEntry(
                @"[NOTIF IPC]: EFI Service IPC worker thread stopped",
                EventLogEntryType.Information, 20, 0);

            // Reached once the outer loop sees cancellation; closing the stream releases the pipe
            // name.
            pipeStream.Close();
        } // of EFINotificationHandler


        /// <summary>
        /// Runs on the command worker. A connected client sends request strings and receives one
        /// reply string for each request read, strictly alternating.
        /// </summary>
        private void EFIServiceIPCHanderThread(object sender, DoWorkEventArgs eventArgs)
        {
            bool isConnected = false;
            NamedPipeServerStream pipeStream;

            // Up to three instances of this pipe name may exist, but this worker creates only one,
            // so clients are served one after another.
            pipeStream = new NamedPipeServerStream(
                @"EFIServiceIPC",
                PipeDirection.InOut,
                3, // Max connections
                PipeTransmissionMode.Byte
                );

            _efiLogConsumer.WriteEntry(
                @"[CMD IPC]: EFI Service IPC Communication thread started",
                EventLogEntryType.Information, 10, 0);

            while (!_efiCommandWorker.CancellationPending)
            {
                _efiLogConsumer.WriteEntry(
                     @"[CMD IPC]: Waiting for Client to connect to pipe",
                     EventLogEntryType.Information, 10, 0);

                pipeStream.WaitForConnection();
                _efiLogConsumer.WriteEntry(@"[CMD IPC]: Client connected", EventLogEntryType.Information, 10, 0);
                isConnected = true;

                // Keeps serving the same client until it sends close or the pipe fails.
                // Cancellation is not checked in this loop, so a connected client keeps the worker
                // in it.
                while (isConnected)
                {
                    try
                    {
                        StreamString ss = new StreamString(pipeStream);

                        string szCommand = ss.ReadString();
                        _efiLogConsumer.WriteEntry($@"[CMD IPC]: Client IPC: {szCommand}", EventLogEntryType.Information, 10, 0);
                        // Command Processor processing current action
                        string szReply = "";

                        // A processor exception becomes the reply text itself. The continue skips
                        // the keyword switch and the reply log entry, and the client stays
                        // connected for its next request.
                        try
                        {
                            _commandProcessor.CommandString = szCommand;
                            _commandProcessor.Process();
                            szReply = _commandProcessor.Reply;

                        }
                        catch (System.Exception e) {

                            string lNotifyMsg = $@"[CMD IPC]: IPC Command Processor failed: {e.Message}";
                            _efiLogConsumer.WriteEntry(lNotifyMsg, EventLogEntryType.Error, 10, 0);
                            szReply = lNotifyMsg;
                            ss.WriteString(szReply);
                            continue;
                        }

                        // The processor's Reply also acts as a control keyword. The values below
                        // trigger actions here and are replaced by readable text; any other Reply
                        // is sent to the client unchanged.
                        switch(_commandProcessor.Reply)
                        {
                            case "update_rw":
                            case "update_ldr":
                              // A second update request while one is running gets a wait message
                              // and starts nothing.
                              if (_efiInterface.UpdateInProgress)
                              {
                                  szReply = @"EFI FW Update is in progress, please wait...";
                                  break;
                              }

                              // The updater's flags are set before it starts, and any iExtraFlags
                              // above zero forces the update even when the checksums match. For
                              // example, update_ldr with iExtraFlags 1 sets both bUpdateLoader and
                              // bForceUpdate to true.
                              _efiUpdater.bUpdateLoader = (_commandProcessor.Reply == @"update_ldr") ? true : false;
                              _efiUpdater.bForceUpdate = (_commandProcessor.iExtraFlags > 0) ? true : false;

                              // RunAsClient calls ProcessUpdate under the client's identity.
                              // ProcessUpdate only starts the updater's worker and returns, so
                              // this reply is written while the update continues, and progress
                              // arrives on the notification pipe.
                              szReply = (_efiUpdater.bUpdateLoader) ? @"EFI Loader" : @"EFI Runware";
                              szReply += @" Update initiated, do not communicate to the EFI Service until further noted!";

                              //
                              // we have to impersonate this client thread, in order to have 
                              // the update steps executed with Network Identity privileges.
                              //
                              pipeStream.RunAsClient(new PipeStreamImpersonationWorker(_efiUpdater.ProcessUpdate));

                            break;
                            // The sentinel is queued first so the notification session ends too;
                            // then the reply is written and the loop exits.
                            case "close":
                              // let's stop the Notifier server first
                              SendNotificationToClient("close");

                              isConnected = false;
                              szReply = @"EFI Service pipe closed";
                            break;
                        }

                        _efiLogConsumer.WriteEntry($@"[CMD IPC]: Server reply: {szReply}", EventLogEntryType.Information, 10, 0);
                        // The reply is written before the loop is left, so a closing client still
                        // receives its confirmation.
                        ss.WriteString(szReply);

                        // notify Notifier to close its connection and close as well
                        if (!isConnected)
                            break;
 
                    }
                    catch (Exception e)
                    {
                        _efiLogConsumer.WriteEntry(
                            $@"[CMD IPC]: Pipe has been closed with following code: {e.Message}",
                            EventLogEntryType.Warning, 10, 0);

                        // Any failure while reading or writing ends this session, for example when
                        // the client disappears. The close sentinel is also sent so the
                        // notification side drops its client.
                        isConnected = false;

                        // stop Notifier server as well when command pipe breaks.
                        SendNotificationToClient("close");
                    }
                }

                // Disconnect lets the same instance accept the next client on the next outer pass.
                pipeStream.Disconnect();

                _efiLogConsumer.WriteEntry(
                    @"[CMD IPC]: Client disconnected, pipe is closed",
                    EventLogEntryType.Information, 10, 0);
            }

            _efiLogConsumer.WriteEntry(
                @"[CMD IPC]: EFI Service IPC worker thread stopped", 
                EventLogEntryType.Information, 10, 0);

            // Reached once cancellation is seen between clients; closing the stream releases the
            // pipe name.
            pipeStream.Close();
        } // of EFIServiceIPCHanderThread
    }
}
