/*
 * Runs a serial link that writes CR-terminated message lines to a COM port and reads incoming
 * lines on a background listener, which sorts them by descriptor. Return answers and
 * communication-error answers go to a waiting SendAndReceive call through a shared field and an
 * AutoResetEvent. Notes and other error messages go into a concurrent queue, which a second
 * background worker drains and raises as the AsyncNoteMsgRx event. Connect(true) must come before
 * any sending: until then SendAndReceive returns null and SendOnly does nothing. Connect(false)
 * stops both workers and closes the port, and Dispose does the same before releasing everything.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Collections.Concurrent;
using System.Threading;
using System.Diagnostics;
using System.ComponentModel;

namespace EFIService
{
    /// <summary>
    /// Class for the serial communication with EPOS
    /// </summary>
    internal class EFICommunication : IDisposable
    {
        #region Private Members

        /// <summary>
        /// Traffic and connection state are logged only when loggingEnabled is true; error entries
        /// are written whatever its value.
        /// </summary>
        private EFIServiceLogger   eventLogConsumer;
        private SerialPort         serialPort;

        /// <summary>
        /// Hands one answer from the listener thread to SendAndReceive: the listener stores
        /// rxAnswerMessage before calling Set, so the caller can read the field once WaitOne
        /// returns.
        /// </summary>
        private AutoResetEvent     answerWaitEvent;
        private EFISerialMessage   rxAnswerMessage;

        /// <summary>
        /// Wakes the handler worker after the listener enqueues a message; the queue lets several
        /// messages pile up behind a single signal.
        /// </summary>
        private AutoResetEvent     queueWaitEvent;
        private ConcurrentQueue<EFISerialMessage> rxMsgQueue;

        private BackgroundWorker   rxListener;
        private BackgroundWorker   rxMsgHandler;

        private bool               disposed = false;
        /// <summary>
        /// Static, so one lock is shared by every instance: sends from any instance run one at a
        /// time, and only one request waits in the single answer slot.
        /// </summary>
        private static readonly object _serialPortLock = new object();

        private bool               loggingEnabled;

        #endregion

        #region Public Properties

        public int                 BaudRate     { get; set; }
        public int                 ComPortNr    { get; set; }

        /// <summary>
        /// Changed only by Connect, which also starts and stops the workers that depend on it.
        /// </summary>
        public bool                Connected    { get; private set; }

        #endregion

        #region Public Events

        /// <summary>
        /// Raised on the handler worker's thread, not the caller's. The listener queues a message
        /// only if a subscriber exists when that line arrives.
        /// </summary>
        public event EventHandler<MessageArgs> AsyncNoteMsgRx;

        #endregion

        #region Public Constants
        
        public const int DefaultBaudRateLow  = 9600;
        public const int DefaultBaudRateHigh = 115200;
        public const int DefaultComPortNr    = 4;
        public const int DefaultReadTimeout  = 2000;  // [ms]
        public const int DefaultWriteTimeout = 2000;  // [ms]
        /// <summary>
        /// Used as the port's ReadTimeout, so a blocked ReadLine returns at least this often and
        /// the listener can notice a cancel.
        /// </summary>
        public const int DefaultListenTimeout = 200;   // [ms]
        #endregion

        /// <summary>
        /// Creates the synchronisation objects and workers but opens nothing; port settings are
        /// applied in Connect, so BaudRate and ComPortNr can still be changed until then.
        /// </summary>
        public EFICommunication()
        {
            answerWaitEvent = new AutoResetEvent(false);
            queueWaitEvent  = new AutoResetEvent(false);
            rxMsgQueue      = new ConcurrentQueue<EFISerialMessage>();

            serialPort   = new SerialPort();

            rxListener   = new BackgroundWorker();
            rxListener.DoWork += RxListenerDoWork;
            rxListener.WorkerSupportsCancellation = true;

            rxMsgHandler = new BackgroundWorker();
            rxMsgHandler.DoWork += RxAsyncMsgHandlerDoWork;
            rxMsgHandler.WorkerSupportsCancellation = true;

            BaudRate  = DefaultBaudRateHigh;
            ComPortNr = DefaultComPortNr;

            eventLogConsumer = new EFIServiceLogger("EFIServiceSerial", EFILoggingTaskCategory.SerialCommunicationMessage);
        }

        /// <summary>
        /// Connect(true) while connected and Connect(false) while disconnected change nothing and
        /// only log the current state. If Open throws, the workers are not started and Connected
        /// stays false.
        /// </summary>
        public void Connect(bool doConnect)
        {
            if (doConnect && !Connected)
            {
                // Workers stopped by an earlier disconnect end within DefaultListenTimeout; they
                // cannot be started again before that.
                while (rxListener.IsBusy || rxMsgHandler.IsBusy)
                    Thread.Sleep(10);

                // With the default ComPortNr of 4 this gives "COM4".
                serialPort.PortName     = string.Format("COM{0}", ComPortNr);   // [COM_]...
                serialPort.BaudRate     = BaudRate;                             // [Baud]   ... Baud9600
                serialPort.NewLine      = "\r";                                 // CR       ... LineFeed
                serialPort.Parity       = Parity.None;                          // None     ... Not supported
                serialPort.DataBits     = 8;                                    // 8        ... Not supported
                serialPort.Handshake    = Handshake.None;                       // None     ... Not supported 
                serialPort.WriteTimeout = DefaultWriteTimeout;                  // [ms]
                serialPort.ReadTimeout  = DefaultListenTimeout;                 // [ms] lets the listener see a cancel

                serialPort.Open();

                // The handler starts before the listener, so it is already waiting when the first
                // queued message is signalled.
                rxMsgHandler.RunWorkerAsync();
                rxListener.RunWorkerAsync();

                this.Connected = true;
            }

            if (!doConnect && Connected)
            {
                // Order matters: cancel is requested before the port is closed, so any IOException
                // raised in the listener's ReadLine is seen with CancellationPending set and is
                // not logged.
                rxListener.CancelAsync();
                serialPort.Close();
                rxMsgHandler.CancelAsync();

                // The handler waits on queueWaitEvent with no timeout; without this signal it
                // would never see its cancel and would stay busy, and the next Connect(true) would
                // wait forever in its busy loop.
                queueWaitEvent.Set();       // Clock signal to RxAsyncMsgHandler to proceed execution

                this.Connected = false;
            }

            if (loggingEnabled)
                eventLogConsumer.WriteEntry(string.Format("{0} is {1}",
                                                          serialPort.PortName, this.Connected ? "Connected" : "Disconnected"),
                                                          EventLogEntryType.Information,
                                                          10,
                                                          EFILoggingTaskCategory.SerialCommunicationMessage);

        }

        /// <summary>
        /// Returns the answer only when it is a Return whose address matches the request. Not
        /// connected, timeout, error answer, address mismatch or another descriptor all give null.
        /// </summary>
        public EFISerialMessage SendAndReceive(EFISerialMessage aTxMessage)
        {
            if (this.Connected)
            {
                // Timeouts and rejected answers are written to the event log and are not rethrown;
                // the caller gets null. Other exceptions, such as a write timeout, still reach the
                // caller.
                try
                {
                    lock (_serialPortLock)
                    {
                        // Clears any signal and answer left by an earlier reply, so that a late answer
                        // to an earlier request cannot end this wait, and a timeout returns null.
                        answerWaitEvent.Reset();
                        rxAnswerMessage = null;

                        // WriteLine appends the port's NewLine, so each message goes out ending in
                        // a carriage return.
                        serialPort.WriteLine(aTxMessage.MsgString);
                        if (loggingEnabled)
                            eventLogConsumer.WriteEntry(string.Format(">> " + DateTime.Now.ToString() + "  " + aTxMessage.MsgString),
                                                        EventLogEntryType.Information,
                                                        0,
                                                        EFILoggingTaskCategory.SerialCommunicationMessage);

                        // DefaultReadTimeout limits this wait for the answer. The port's own
                        // ReadTimeout only wakes the listener.
                        if (!answerWaitEvent.WaitOne(DefaultReadTimeout))
                            throw new EFICommunicationException($"COM{ComPortNr}: Timeout ({DefaultReadTimeout}ms) occurred. No answer received!");

                        // rxAnswerMessage can only have been set by the listener, which passes on
                        // just Return messages and communication-error messages.
                        if (rxAnswerMessage.Descriptor == EFISerialMessageDescriptor.Return)
                        {
                            // Example: a Return carrying a different address than the request is
                            // rejected, so a stray reply is never handed back as the answer.
                            if (aTxMessage.Address != rxAnswerMessage.Address)
                                throw new EFICommunicationException($"Wrong answer address received! Tx:{aTxMessage.MsgString} Rx:{rxAnswerMessage.MsgString}");
                        }
                        else if (rxAnswerMessage.Descriptor == EFISerialMessageDescriptor.Error)
                        {
                            throw new EFICommunicationException($"Error answer received! Message:{rxAnswerMessage.MsgString}");
                        }
                        else
                        {
                            throw new EFICommunicationException($"Wrong answer decriptor received! Tx:{aTxMessage.MsgString} Rx:{rxAnswerMessage.MsgString}");
                        }
                        // Returned while the lock is still held; the lock is released as the
                        // method exits.
                        return rxAnswerMessage;
                    }
                }
                catch (EFICommunicationException ee)
                {
                    // Written at Error level whatever loggingEnabled says, with the failed
                    // request's text, so a null result can be traced in the event log.
                    eventLogConsumer.WriteEntry(string.Format("!! " + DateTime.Now.ToString() + $": [ERROR]: EFI Message {aTxMessage.MsgString} returned: {ee.Message}"),
                                                            EventLogEntryType.Error,
                                                            0,
                                                            EFILoggingTaskCategory.SerialCommunicationMessage);
                }
            }
            return null;
        }


        /// <summary>
        /// Writes without waiting for a reply. A Return that arrives later still sets
        /// answerWaitEvent, and the Reset in the next SendAndReceive clears it.
        /// </summary>
        public void SendOnly(EFISerialMessage aTxMessage)
        {
            if (this.Connected)
            {
                try
                {
                    lock (_serialPortLock)
                    {
                          serialPort.WriteLine(aTxMessage.MsgString);
                          if (loggingEnabled)
                              eventLogConsumer.WriteEntry(string.Format(">> " + DateTime.Now.ToString() + "  " + aTxMessage.MsgString),
                                                                EventLogEntryType.Information,
                                                                0,
                                                                EFILoggingTaskCategory.SerialCommunicationMessage);
                    }
                }
                catch (Exception ee)
                {
                    eventLogConsumer.WriteEntry(string.Format("!! " + DateTime.Now.ToString() + "  " + ee.Message),
                                                    EventLogEntryType.Error,
                                                    1,
                                                    EFILoggingTaskCategory.SerialCommunicationMessage);
                    // Unlike SendAndReceive, every failure is logged and then rethrown, so the
                    // caller always sees why the write failed.
                    throw;
                }
            }
        }



        /// <summary>
        /// Runs until cancelled. Each pass reads one line, classifies it and routes it; cancel is
        /// checked only between reads, so with the listen timeout it is noticed within about 200
        /// ms.
        /// </summary>
        void RxListenerDoWork(object sender, DoWorkEventArgs eventArgs)
        {
            while (!rxListener.CancellationPending)
            {
                try
                {
                    // ReadLine blocks until a full line arrives, the port is closed or
                    // DefaultListenTimeout passes. Closing the port does not wake it under Mono.
                    string rxString = serialPort.ReadLine();          // Blocking: Wait for the line(n)

                    // Removes whitespace around the text, such as a line feed left over from the
                    // previous CR-terminated line.
                    rxString = rxString.Trim();
                    if (loggingEnabled)
                        eventLogConsumer.WriteEntry(string.Format("<< " + DateTime.Now.ToString() + "  " + rxString),
                                                                    EventLogEntryType.Information,
                                                                    0,
                                                                    EFILoggingTaskCategory.SerialCommunicationMessage);

                    EFISerialMessage rxMsg = new EFISerialMessage(rxString);

                    if (rxMsg.Descriptor == EFISerialMessageDescriptor.Return)
                    {
                        // The field is written before the event is set, so the woken
                        // SendAndReceive sees this message and not the null it stored.
                        rxAnswerMessage = rxMsg;
                        answerWaitEvent.Set();
                    }
                    else if (rxMsg.Descriptor == EFISerialMessageDescriptor.Error && EFIErrorCode.IsComError(rxMsg.Data))
                    {
                        // A communication error ends the pending SendAndReceive wait and is also
                        // passed to the listeners, when there are any.
                        rxAnswerMessage = rxMsg;
                        answerWaitEvent.Set();
                        // With no subscriber the communication error still ends the pending wait
                        // but is not queued.
                        if (AsyncNoteMsgRx != null)
                        {
                            rxMsgQueue.Enqueue(rxMsg);
                            queueWaitEvent.Set();
                        }
                    }
                    else if ((rxMsg.Descriptor == EFISerialMessageDescriptor.Note ||
                            (rxMsg.Descriptor == EFISerialMessageDescriptor.Error && !EFIErrorCode.IsComError(rxMsg.Data))) &&
                            AsyncNoteMsgRx != null)
                    {
                        // Only messages that have a subscriber are queued. Example: a Note that
                        // arrives with no handler attached falls through to the else branch and is
                        // logged as an unknown answer.
                        rxMsgQueue.Enqueue(rxMsg);
                        queueWaitEvent.Set();
                    }
                    else
                    {
                        throw new EFICommunicationException($"Unknow answer received! Descriptor:{rxMsg.Descriptor}");
                    }
                }
                catch (EFICommunicationException ee)
                {
                    // Failures raised while the worker is being cancelled are dropped so that
                    // closing the port does not fill the log.
                    if (!rxListener.CancellationPending)
                        eventLogConsumer.WriteEntry(string.Format("!! " + DateTime.Now.ToString() + "  " + ee.Message),
                                                                EventLogEntryType.Error,
                                                                2,
                                                                EFILoggingTaskCategory.SerialCommunicationMessage);
                }
                catch (TimeoutException)
                {
                    // No line yet: check for a cancel and listen again.
                }
                catch (IOException eee)
                {
                    if (!rxListener.CancellationPending)     // Ignore if IOException was triggered by canceling the rxListener background thread
                        eventLogConsumer.WriteEntry(string.Format("!! " + DateTime.Now.ToString() + "  " + eee.Message),
                                                                EventLogEntryType.Error,
                                                                3,
                                                                EFILoggingTaskCategory.SerialCommunicationMessage);
                }
            }
        }

        /// <summary>
        /// Each wake-up drains the whole queue, because an AutoResetEvent keeps only one pending
        /// signal. Example: two enqueues before the handler wakes give one signal, and the inner
        /// loop still handles both messages.
        /// </summary>
        void RxAsyncMsgHandlerDoWork(object sender, DoWorkEventArgs eventArgs)
        {
            while (!rxMsgHandler.CancellationPending)
            {
                try
                {
                    queueWaitEvent.WaitOne();         // Wait for any unhandled messages
                    EFISerialMessage rxMsg;
                    while (rxMsgQueue.TryDequeue(out rxMsg))      // Work rxMsgQueue as long as there is anything in it
                    {
                        MessageArgs msgArgs = new MessageArgs(rxMsg);
                        // The subscriber is checked again at dispatch, since handlers may have
                        // detached after the listener queued the message.
                        if ((rxMsg.Descriptor == EFISerialMessageDescriptor.Note ||
                                rxMsg.Descriptor == EFISerialMessageDescriptor.Error) &&
                                AsyncNoteMsgRx != null)
                            AsyncNoteMsgRx(this, msgArgs);
                        else
                            throw new EFICommunicationException(string.Format("RxAsyncMsgHandlerDoWork: The else path should never be called! rxMsg = {0}", rxMsg.MsgString));
                    }
                }
                catch (EFICommunicationException ee)
                {
                    // A failure is logged and the outer loop continues, so later messages are
                    // still delivered.
                    eventLogConsumer.WriteEntry(string.Format("!! " + DateTime.Now.ToString() + "  " + ee.Message),
                                                            EventLogEntryType.Error,
                                                            3,
                                                            EFILoggingTaskCategory.SerialCommunicationMessage);
                }
            }
        }



        #region IDisposable Support

            public void Dispose()
            {
                // Dispose(true) releases the managed resources; SuppressFinalize then keeps the
                // finalizer from running again.
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            protected virtual void Dispose(bool disposing)
            {
                if (!disposed)
                {
                    if (disposing)
                    {
                        // Disconnecting first cancels both workers and closes the port before the
                        // objects they use are disposed.
                        Connect(false);
                        rxMsgHandler.Dispose();
                        rxListener.Dispose();
                        serialPort.Dispose();
                        answerWaitEvent.Dispose();
                        queueWaitEvent.Dispose();
                        // The logger goes last because Connect(false) above can still write an
                        // entry.
                        eventLogConsumer.Dispose();      // Dispose the Loggger after all other components
                    }
                    disposed = true;
                }
            }
            ~EFICommunication()
            {
                // The finalizer path passes false, so it only marks the instance disposed and does
                // not touch the other managed objects.
                Dispose(false);
            }

        #endregion
    }

    /// <summary>
    /// Carries one received message to AsyncNoteMsgRx subscribers; the message is set once in the
    /// constructor.
    /// </summary>
    public class MessageArgs : EventArgs
    {
        public MessageArgs(EFISerialMessage aMessage)
        {
            this.Message = aMessage;
        }
        public EFISerialMessage Message { get; private set; }     // The caller can read this value
    }

    //=========================================================================

    [Serializable()]
    public class EFICommunicationException : System.Exception
    {
        /// <summary>
        /// Thrown and caught inside this class to report timeouts, error answers and unexpected
        /// descriptors.
        /// </summary>
        public EFICommunicationException() : base() { }
        public EFICommunicationException(string message) : base(message) { }
        public EFICommunicationException(string message, System.Exception innerException) : base(message, innerException) { }
    }

    [Serializable()]
    public class EFIMessageException : System.Exception
    {
        public EFIMessageException() : base() { }
        public EFIMessageException(string message) : base(message) { }
        public EFIMessageException(string message, System.Exception innerException) : base(message, innerException) { }
    }

}
