using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.Reflection;
using System.Text;

using EVRALIX.Common;
using static EVRALIX.Common.Threadable;
using EVRALIX.Common.Logging;
using EVRALIX.Common.SafeCollections;
using EVRALIX.ZALSAVIO.Common.Framework.Interfaces;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.TCPIP;
using EVRALIX.ZALSAVIO.Common.Framework.UPnP;
using EVRALIX.ZALSAVIO.Common.MatrixNet;

namespace EVRALIX.ZALSAVIO.Common.TransformController
{
/// <summary>
/// The implementation of the transform controller service.
/// </summary>
public class TransformController :
    EVRALIX.Common.ThreadableWait,
    EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformController,
    EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformSender
{
private const uint WAIT_MATRIXCOMMUNICATIONS_NULL = 3;

private const uint MAX_CONNECTION_ID_CACHE = 100;

private const uint CMD_MATRIXTCP_CONNECT = 3331;

private const uint CMD_MATRIXTCP_DISCONNECT = 3332;

private const uint CMD_TRANSFORMER_STATUS = 3333;

private const uint CMD_TRANSFORM_COMMAND = 3335;

private const uint CMD_TARGET_MASK = 0x7F000000;

private const uint CMD_SVC_RSP = 0x01000000;

private const uint HEADER_SIZE = 12;

/// <summary>
/// Matrix communication controller
/// </summary>
MatrixNetController _matrixNetController = null;

/// <summary>
/// Singleton instance.
/// </summary>
static TransformController _instance = null;

/// <summary>
/// Sequence Number of messages.
/// </summary>
static uint _mxSeqNo = 0;

/// <summary>
/// Guards the sequence counter.
/// </summary>
private static readonly object _mxSeqNoLock = new object();

/// <summary>
/// List of all collected transformers.
/// </summary>
private readonly SafeList<EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer> _transformers =
    new SafeList<EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer>();

/// <summary>
/// List of transformers that have been registered by the application.
/// </summary>
private readonly SafeList<EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer> _appRegisteredTransformers =
    new SafeList<EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer>();

/// <summary>
/// List of response monitors that were blocking while awaiting response.
/// </summary>
private readonly SafeList<EVRALIX.ZALSAVIO.Common.Framework.Communication.IAsyncResponseMonitor> _asyncResponseList =
    new SafeList<EVRALIX.ZALSAVIO.Common.Framework.Communication.IAsyncResponseMonitor>();

/// <summary>
/// Logger for logging.
/// </summary>
private readonly EVRALIX.Common.Logging.ISystemLogger _log = EVRALIX.Common.Logging.SystemLogger.Instance;

/// <summary>
/// ModelNo as source of truth.
/// </summary>
private readonly EVRALIX.Common.SafeCollections.SafeDictionary<uint, MxMessageSets> _messageSetMap =
    new SafeDictionary<uint, MxMessageSets>();

/// <summary>
/// Maps ConnectionId to DeviceDescription
/// </summary>
private EVRALIX.Common.SafeCollections.SafeDictionary<uint, DeviceDescription> _mapConnectionIdToDeviceDescription =
    new SafeDictionary<uint, DeviceDescription>();
public EVRALIX.Common.SafeCollections.SafeDictionary<uint, DeviceDescription> ConnectionIdDict
{
    get { return _mapConnectionIdToDeviceDescription; }
}

/// <summary>
/// Snapshot of all collected transformers.
/// </summary>
public IEnumerable<EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer> Transformers
{
    get
    {
        lock (_transformers.SyncRoot)
        {
            return new List<EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer>(_transformers);
        }
    }
}

#region ctor and singleton instance
/// <summary>
/// Constructor.
/// </summary>
/// <param name="firstTransformers">The first transformer to consume messages from this controller.</param>
protected TransformController(IEnumerable<EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer> firstTransformers)
    : base(new System.Threading.ThreadExceptionEventHandler(TransformController_ThreadExceptionEventHandler))
{
        // Null entries are dropped, so the single-argument constructor can safely pass null.
        _appRegisteredTransformers.AddRange(firstTransformers.Where(item => item != null));

        // Load object pool for ByteVectors.
        PoolableObject<ByteVector>.ObjectPoolInstance = new ObjectPool<ByteVector>();
        _mapConnectionIdToDeviceDescription.Clear();
}

/// <summary>
/// Constructor.
/// </summary>
/// <param name="firstTransformer">The first transformer to consume messages from this controller.</param>
protected TransformController(EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer firstTransformer)
        : this(new EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer[] {firstTransformer})
{
}

protected override void Dispose(bool disposing)
{
    // The thread is stopped first: it still uses the MatrixNet controller until it shuts down.
    base.Dispose(disposing);
    if(disposing)
    {
        if (_matrixNetController != null)
        {
            _matrixNetController.Dispose();
        }
    }
}

/// <summary>
/// Factory.
/// </summary>
/// <param name="firstTransformer">The first transformer to use this instance.</param>
/// <returns>Returns singleton instance.</returns>
public static EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformController Factory(EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer firstTransformer)
{
    // The singleton controller might be running in a different appdomain.
    // Whether it is or not, we want to start a transformer who is all set-up to receive events in the class callback.

    if (_instance == null || _instance.IsShutdown)
    {
        _instance = new TransformController(firstTransformer);
        _instance.LaunchThread(ApartmentState.MTA);
    }
    else if (firstTransformer != null)
    {
        // Lock it down
        lock(_instance._transformers.SyncRoot)
        {
            // Transformers are matched by exact runtime type. A second instance of the same type
            // replaces the first, and the old one is stopped.
            int i = _instance._transformers.FindIndex(0,
                (item) => { return item.GetType() == firstTransformer.GetType(); });
            if (i < 0)
            {
                _instance._transformers.Add(firstTransformer);
            }
            else
            {
                // Different instance with the same name. Presumeably this newly added transformer will substitute for the old one.
                _instance._transformers[i].StopTransformer();
                _instance._transformers[i] = firstTransformer;
            }
            // Every registration also counts toward the app-registered set. UnRegisterTransformer
            // shuts the singleton down when that set empties.
            _instance._appRegisteredTransformers.Add(firstTransformer);

            // It is started with its type name as the UI description and is not shown at startup.
            // One that fails to start is not kept, so it cannot keep the singleton alive.
            try
            {
                firstTransformer.StartTransformer(firstTransformer.GetType().Name, false);
            }
            catch
            {
                _instance._transformers.Remove(firstTransformer);
                _instance._appRegisteredTransformers.Remove(firstTransformer);
                throw;
            }
        }
    }
    return _instance;
}

/// <summary>
/// Run the thread
/// </summary>
protected override void Run()
{
    try
    {
        // Start the service host as required
        _matrixNetController = (new MatrixNetController());
        // The filter must be installed before InitInstance, so discovery only ever reports devices
        // that pass IsValidUpnpDevice.
        _matrixNetController.SetDeviceDescriptionFilterPredicate(IsValidUpnpDevice);
        _matrixNetController.MessageIn += new EVRALIX.ZALSAVIO.Common.Framework.TCPIP.MessageInEvent(MatrixNetController_MessageIn);
        _matrixNetController.ConnectionChanged += new ConnectionChange(MatrixNetController_ConnectionChanged);
        _matrixNetController.UpnpDiscoveryChanged += new UpnpDiscoveryChange(MatrixNetController_UpnpDiscoveryChanged);
        _matrixNetController.InitInstance();
        // Transformers are loaded before discovery starts, so _messageSetMap is filled before the
        // first UPnP event calls UpnpMetaData.
        instantiateAllTransformers();
        Thread.Sleep(500);
        _matrixNetController.InitMatrixDiscovery();
    }
    catch (ArgumentException ex)
    {
        DacssException dacssException;
        // Only the MulticastTimeToLive message gets the firewall hint. This depends on the exact
        // wording of the exception text.
        if(!ex.Message.Contains("A valid non-negative integer must be passed in for MulticastTimeToLive"))
        {
            dacssException = new DacssException(ex);
        }
        else
        {
            dacssException = new DacssException("Possible cause: Firewall is blocking the port used by the adapter to connect to the TCP/IP transceiver.", ex);
        }
        ThreadException = dacssException;
        // On startup failure, the thread records the error and ends without entering the event
        // loop.
        ThreadState = ThreadStates.Shutdown | ThreadStates.Error;
        return;
    }
    catch(System.ServiceModel.AddressAlreadyInUseException e)
    {
        ThreadException = new DacssException("Possible cause: Firewall is blocking the port used by the adapter to connect to the TCP/IP transceiver.", e);
        ThreadState = ThreadStates.Shutdown | ThreadStates.Error;
        return;
    }
    catch(Exception ex)
    {
        ThreadException = ex;
        ThreadState = ThreadStates.Shutdown | ThreadStates.Error;
        return;
    }

    // Call the base, which runs the eventloop.
    base.Run();
}
#endregion

/// <summary>
/// Thread exception handler.
/// </summary>
/// <param name="sender">Unused.</param>
/// <param name="t">Exceptions.</param>
private static void TransformController_ThreadExceptionEventHandler(object sender, System.Threading.ThreadExceptionEventArgs t)
{
    EVRALIX.Common.Logging.SystemLogger.Instance.LogFatal("TransformController Unhandled exception was thrown outside run range: {0}", t.Exception);
}

/// <summary>
/// Determine if this is one of our Upnp devices.
/// </summary>
/// <param name="device">Device to check.</param>
/// <returns>True to if device is one of our devices. False otherwise.</returns>
/// <remarks>Thread unsafe.</remarks>
private static bool IsValidUpnpDevice(DeviceDescription device)
{
    // This throws if Manufacturer is null. The check is case-insensitive through upper-casing.
    string Manufacturer = device.Manufacturer.ToUpperInvariant();
    if (Manufacturer.Contains("SANFORD") || (Manufacturer.Contains("ECLINICAL") && Manufacturer.Contains("SOLUTIONS")))
    {
        return true;
    }
    return false;
}

private void UpnpMetaData(DeviceDescription device)
{
    // This throws unless ModelNumber parses as a uint. Unknown model numbers leave MessageSetCode
    // unchanged.
    uint modelNo = UInt32.Parse(device.ModelNumber);
    if (!_messageSetMap.ContainsKey(modelNo))
    {
        return;
    }

    device.MessageSetCode = (uint)_messageSetMap[modelNo];
}

/// <summary>
/// Found or lost UPnP devices.
/// </summary>
/// <param name="isFound"></param>
/// <param name="device"></param>
private void MatrixNetController_UpnpDiscoveryChanged(bool isFound, DeviceDescription device)
{
    UpnpMetaData(device);
    DacssEvtGeneralMessage eventMsg = (isFound) ? MxDefUtil.CreateUpnpFoundEvent(device) : MxDefUtil.CreateUpnpLostEvent(device);
    TransformerIncomingBroadcast(eventMsg);
}

/// <summary>
/// Connection to/from change.
/// </summary>
/// <param name="isConnect">True if connection being made. False if connection lost.</param>
/// <param name="connectionId">ID number of connection.</param>
/// <param name="seqNo">Sequence number of the request.</param>
/// <param name="context">Context object. Created by factory.</param>
private void MatrixNetController_ConnectionChanged(bool isConnect, uint connectionId, uint seqNo, object context)
{
    _log.LogTrace(String.Format("Connection #{0} is now {1}.", connectionId, (isConnect) ? "connected" : "DISCONNECTED"));

    // The context is either a DeviceDescription or a ConnectToArgs wrapping one. Anything else
    // throws.
    if (context == null)
    {
        throw new DacssExceptionInvalidValue("context", "null");
    }

    ConnectToArgs connectArgs = context as ConnectToArgs;
    DeviceDescription dd = ((connectArgs != null) ? connectArgs.Context : context) as DeviceDescription;
    if (dd == null)
    {
        throw new DacssExceptionInvalidValue("context", "invalid Object. Not DeviceDescription.");
    }

    UInt32 serial;
    string friendlyName = dd.FriendlyName;
    // The serial number must parse as a uint, because it is carried in the connect and disconnect
    // responses.
    if (!UInt32.TryParse(dd.SerialNumber, out serial))
    {
        throw new DacssExceptionInvalidValue("dd.SerialNumber", "Upnp DeviceDescription.SerialNumber contains a string that is not uint");
    }

    MxMessage eventMsg;
    if (!isConnect)
    {
        eventMsg = new DacssRspDisconnect(friendlyName, serial);
    }
    else
    {
        eventMsg = new DacssRspConnect(true, friendlyName, serial);
    }
    // The request's sequence number is reused, so the waiting connect or disconnect monitor can
    // match this event.
    eventMsg.Header.Seq = seqNo;
    eventMsg.ConnectionId = connectionId;

    ByteVector datagram = eventMsg.ToByteVector();
    TransformerIncomingBroadcast(eventMsg, datagram);
}

/// <summary>
/// Advances the shared sequence counter by one and skips zero on wraparound. For example, after
/// 0xFFFFFFFF the loop runs twice and returns 1. The update runs under a lock, so concurrent
/// callers each receive a distinct number.
/// </summary>
private static uint nextMxSeqNo()
{
    // It is possible to overflow. We wanting seq numbers to bump up by exactly one. 
    // Never return zero, since that has a special meaning: No return expected.
    uint global;
    // The loop runs a second time only when the increment wrapped to zero. Zero means "no return
    // expected", so it is never handed out.
    lock (_mxSeqNoLock)
    {
        do
        {
            global = _mxSeqNo + 1;
            _mxSeqNo = global;
        } while (global == 0);
        return global;
    }
}

/// <summary>
/// Match in of messages.
/// </summary>
/// <param name="connectionId">ID number of connection.</param>
/// <param name="context">Context for this message.</param>
/// <param name="datagram">TCPIP datagram packet.</param>
/// <remarks>Thread unsafe. Called from external thread.</remarks>
private void MatrixNetController_MessageIn(uint connectionId, object context, ByteVector datagram)
{
    DateTime t = DateTime.UtcNow;

    // Create message from datagram
    MxMessage mxMessage;
    try
    {
        mxMessage = MxMessage.Factory(datagram);
        mxMessage.ConnectionId = connectionId;
        mxMessage.Timestamp = t;

        // Check for bad length.
        if (datagram.Cursor < datagram.Length)
        {
            _log.LogError("Length of datagram exceeds the length of this mxMessage. Datagram Length={0}, Cursor (length used)={1}, connectionId={2}", datagram.Length, datagram.Cursor, connectionId);
        }
    }
    catch(Exception ex)
    {
        // A datagram that fails to parse is dropped after logging. Transformers never see it.
        _log.LogError("Bad datagram received. connectionId={0}, datagram=\"{1}\"", connectionId, datagram.ToHexString());
        _log.LogError(ex);
        return;
    }

    try
    {
        TransformerIncomingBroadcast(t, context, mxMessage, datagram);
    }
    catch (Exception ex)
    {
        _log.LogError(ex);
    }
}

/// <summary>
/// The lower levels indicated conditions.
/// </summary>
/// <param name="eventMsg">.NET object composited from datagram.</param>
private void broadcastEvent(EVRALIX.ZALSAVIO.Common.Framework.Communication.MxMessage eventMsg)
{
    try
    {
        TransformerIncomingBroadcast(eventMsg);
    }
    catch (Exception ex)
    {
        EVRALIX.Common.Logging.SystemLogger.Instance.LogError(ex);
    }
}

/// <summary>
/// The action delegate was passed as AsyncState. EndInvoke must be called for each BeginInvoke.
/// </summary>
private void broadcastEventCompleted(IAsyncResult ar)
{
    try
    {
        ((MxMessageAction)ar.AsyncState).EndInvoke(ar);
    }
    catch (Exception ex)
    {
        EVRALIX.Common.Logging.SystemLogger.Instance.LogError("Exception instigated while carrying upstream context. {0}", ex);
    }
}

/// <summary>
/// Method to send MatrixNet messages to all transformers connected.
/// </summary>
/// <param name="mxMsg">Unserialized message being received.</param>
public void TransformerIncomingBroadcast(MxMessage mxMsg)
{
    // Common case. Serialize for delivering to transformer consumer.
    ByteVector datagram = mxMsg.ToByteVector();
    TransformerIncomingBroadcast(DateTime.UtcNow, null, mxMsg, datagram);
}

/// <summary>
/// Method to send MatrixNet messages to all transformers connected.
/// 
/// Client supplies datagram.
/// </summary>
/// <param name="mxMsg">Unserialized message being received.</param>
/// <param name="data">The datagram if available.</param>
public void TransformerIncomingBroadcast(MxMessage mxMsg, ByteVector data)
{
    // Pass along datagram to transformer clients.
    TransformerIncomingBroadcast(DateTime.UtcNow, null, mxMsg, data);
}

/// <summary>
/// Distribute incoming broadcast to all transformers.
/// </summary>
/// <param name="timestamp">UTC Datetime that datagram seen.</param>
/// <param name="context">Context of datagram.</param>
/// <param name="mxMsg">Unserialized message being received.</param>
/// <param name="data">The datagram if available.</param>
/// <remarks>Not thread issues. Assume we're not mutating transformers while incoming messages are happening.</remarks>
protected virtual void TransformerIncomingBroadcast(DateTime timestamp, object context, MxMessage mxMsg, ByteVector data)
{
    // A response with a nonzero error code is always logged as an error, whatever the trace
    // setting.
    if(mxMsg is MxResponseMessage && ((MxResponseMessage)mxMsg).ErrorCode != 0)
    {
        EVRALIX.Common.Logging.SystemLogger.Instance.LogError("Response from connectionId={0} message={1}", mxMsg.ConnectionId, mxMsg.DumpFields());
    }
    else
    {
        if (EVRALIX.Common.Logging.SystemLogger.Instance.IsLoggingTrace)
        {
            // This formats the whole datagram as hex, so it is guarded by the trace check. A null
            // data would throw here when trace is on.
            EVRALIX.Common.Logging.SystemLogger.Instance.LogTrace("TransformController: incoming message to transformer connId={0}, type={1}, datagram={2}", mxMsg.ConnectionId, mxMsg.GetType().Name, data.ToHexString());
        }
    }

    if (mxMsg is DacssCommunicationsStatusMessage)
    {
        EVRALIX.Common.Logging.SystemLogger.Instance.LogInfo("CommunicationsStatus{0}", (mxMsg as DacssCommunicationsStatusMessage).Message);
    }

    mxMsg.Timestamp = timestamp;

    // See if this message satisfies the blocking condition.
    bool processed = false;
    // Every monitor sees the message, not just the first match. Several monitors can therefore
    // each claim the same reply.
    lock (_asyncResponseList.SyncRoot)
    {
        foreach (var asyncResponse in _asyncResponseList)
        {
            try
            {
                if (asyncResponse.MessageIn(mxMsg, data))
                {
                    processed = true;
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex);
                _log.LogError("Exception thrown for an async response message. 3990928667");
            }
        }
    }

    // Issue not sent to a blocking agent:
    // Log unsollicited responses.
    // These are suspected mismatchs in the model number vs. message sets:
    if (!processed)
    {
        // Only service responses outside the cMxDef message set that no monitor claimed are
        // logged. Per the comment above, these suggest a model-number to message-set mismatch.
        if ((mxMsg.Header.Cmd & CMD_TARGET_MASK) == CMD_SVC_RSP && !mxMsg.IsMessageSet(MxMessageSets.cMxDef))
        {
            _log.LogInfo("Async message sent to client but not received: context={0}", mxMsg.DumpFields());
        }
    }

    // All transformers receive every message, whether or not a monitor consumed it.
    lock (_transformers.SyncRoot)
    {
        foreach (EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer transformer in _transformers)
        {
            try
            {
                transformer.IncomingMessage(timestamp, context, mxMsg, data);
            }
            catch (Exception ex)
            {
                _log.LogError(ex);
                string datagramHex = data.ToHexString();
                string fieldDump = mxMsg.DumpFields();
                ByteVector reserialized = PoolableObject<ByteVector>.Factory();
                mxMsg.ToByteVector(reserialized);
                string debugViewOfParse = reserialized.ToHexString();
                PoolableObject<ByteVector>.Recycle(ref reserialized);

                _log.LogError("UpConnection to transformer failed. Datagram Length={0}, Cursor (length used)={1}, datagram=\"{2}\" parsedDisplay=\"{3}\" debyugView=\"{4}\"",
                    data.Length, data.Cursor, datagramHex, fieldDump, debugViewOfParse);
                _log.LogError("Bytes parsed but were lost in up-connection to transformer layer. 3351145874");
            }
        }
    }

    // The datagram goes back to the pool after delivery. Transformers must not keep a reference to
    // it past IncomingMessage.
    PoolableObject<ByteVector>.Recycle(ref data);
}

/// <summary>
/// Method to send certain MatrixNet messages to a transformer type.
/// </summary>
/// <param name="mxMsg">Unserialized message being received.</param>
/// <param name="transformerType">Only transformer of this type to receive messages.</param>
public void TransformerIncomingBroadcast(System.Type transformerType, MxMessage mxMsg)
{
    // This overload does not recycle its datagram, unlike the main broadcast.
    ByteVector messageDatagram = mxMsg.ToByteVector();

    lock (_transformers.SyncRoot)
    {
        EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer[] requestTransformers =
            _transformers.
            Where((item) => { return EVRALIX.Common.ReflectionUtil.IsImplementationOf(item.GetType(), transformerType); }).
            ToArray();

        foreach (EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer transformer in requestTransformers)
        {
            try
            {
                transformer.IncomingMessage(DateTime.UtcNow, null, mxMsg, messageDatagram);
            }
            catch (Exception ex)
            {
                _log.LogError(ex);
            }
        }
    }
}

private void DequeueOutgoingMessageByType(EVRALIX.ZALSAVIO.Common.Framework.Communication.MxMessage eventMsg, ByteVector datagram)
{
    DateTime t = DateTime.UtcNow;

    if (EVRALIX.Common.Logging.SystemLogger.Instance.IsLoggingTrace)
    {
        EVRALIX.Common.Logging.SystemLogger.Instance.LogTrace("TransformController: dequeue message from transmitter connId={0}, type={1}, datagram={2}",
            eventMsg.ConnectionId, eventMsg.GetType().Name, datagram.ToHexString());
    }

    eventMsg.Timestamp = t;

    lock (_transformers.SyncRoot)
    {
        foreach (EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer transformer in _transformers)
        {
            transformer.OutgoingMessageEcho(t, eventMsg, datagram);
        }
    }
}

#region ITransformController implementations

/// <summary>
/// Turn this thing off now.
/// </summary>
protected override void ThreadShuttingDown()
{
    base.ThreadShuttingDown();

    // Inform transformers that we are shutting down.
    lock (_transformers.SyncRoot)
    {
        foreach (EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer transformer in _transformers)
        {
            transformer.StopTransformer();
        }

        // Spin a while
        for (int i = 0; i < 30; i++)
        {
            if (_transformers.All((item) => { return item.IsShutdown; }))
            {
                break;
            }
            Thread.Sleep(100);
        }

        if (_transformers.All((item) => { return item.IsShutdown; }) == false)
        {
            EVRALIX.Common.Logging.SystemLogger.Instance.LogWarning("Not all transformers have shut down. Shutting down forcefully now. 2822785818");
        }

        // Clear away transformers so that when the system actually does shut down, all of them are gone.
        _transformers.Clear();
    }

    if (_matrixNetController != null)
    {
        _matrixNetController.Dispose();
        _matrixNetController = null;
    }
    // Pending monitors are dropped without being completed.
    _asyncResponseList.Clear();
}

#pragma warning disable 1998

protected override void Work(EVRALIX.Common.Threadable.WorkContextInfo workContextInfo)
{
}

#pragma warning restore 1998

private void registerTransformer(EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer transformer)
{
    lock (_transformers.SyncRoot)
    {
        // Duplicates are rejected by reference, so registering the same instance twice is ignored.
        if (_transformers.Find(item => { return item == transformer; }) == null)
        {
            _transformers.Add(transformer);
        }
    }
}

public void UnRegisterTransformer(EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer transformer)
{
    TransformController last = null;
    lock (_transformers.SyncRoot)
    {
        _transformers.Remove(transformer);
        _appRegisteredTransformers.Remove(transformer);

        // Once the last app-registered transformer is removed, the controller stops and the
        // singleton is cleared. The next Factory call then builds a new one.
        if (_appRegisteredTransformers.Count == 0)
        {
            this.Done = true;
            last = _instance;
            _instance = null;
        }
    }
    // Disposed outside the lock: its thread takes the lock to stop the other transformers.
    if (last != null)
    {
        last.Dispose();
    }
}

private void asyncAdd(IAsyncResponseMonitor arm)
{
    EVRALIX.Common.DacssExceptionNullValue.ThrowIfNull(arm, "arm");
    _asyncResponseList.Add(arm);
}

private void asyncRemove(IAsyncResponseMonitor arm)
{
    if (arm == null) return;
    _asyncResponseList.Remove(arm);
}

/// <summary>
/// The logging subsystem can configure itself. This attaches all the appropriate implementations of configures.
/// </summary>
private void instantiateAllTransformers()
{
    string dir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
    string filespec = EVRALIX.Common.SystemUtil.GetSystemDataFilespec("TransformController1.xml");

    // Any parsing failure should result in losing all the transformers:
    string failPoint = "Configuration file: " + filespec;
    List<EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer> readyTransformers = null;
    try
    {
        // Create default
        failPoint = "create config";
        EVRALIX.ZALSAVIO.Common.TransformController.TransformerConfiguration configuration = new TransformerConfiguration();
        // Candidate types come only from this product's transformer assemblies
        // ("EVRALIX.*Transformer*.dll") in this assembly's folder.
        List<Type> transformerTypes = new List<Type>(ReflectionUtil.GetAssemblyTypes(dir, typeof(EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer), new string[] { @"EVRALIX\..*Transformer.*\.dll" }));
        foreach (Type type in transformerTypes)
        {
            configuration.Transformers.Add(new TransformerConfig(String.Format("{0} ({1})", type.FullName, type.Module.Name), null));
        }

        // Remove configuration file
        System.IO.File.Delete(filespec);

        // Instantiate transformers from disk found configuration
        failPoint = "instantiate transformers";
        List<EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer> loadedPredefinedTransformers = new List<EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer>(_appRegisteredTransformers);
        // Types that the app already registered an instance of are skipped, so those are not
        // created a second time.
        IEnumerable<EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer> loadedSavedConfigTransformers = transformerTypes.Where(isNotAppRegistered).
            Select((type) => { return (EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer)EVRALIX.Common.ReflectionUtil.CreateForceful(type); });
        loadedPredefinedTransformers.AddRange(loadedSavedConfigTransformers);

        // Initiailze
        failPoint = "initialize transformers";
        readyTransformers = new List<EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer>();
        // UI transformers are placed first, so they are initialized and started before the others.
        // At least one UI transformer is required.
        readyTransformers.AddRange(
            loadedPredefinedTransformers.Where((item) => { return TransformController.IsUiTransformer(item.GetType()); })
        );
        if(readyTransformers.Count == 0)
        {
            throw new DacssExceptionInvalidCondition("None of the transformers implement a UI");
        }
        readyTransformers.AddRange(
            loadedPredefinedTransformers.Where((item) => { return !TransformController.IsUiTransformer(item.GetType()); })
        );

        // At least one transformer whose type name contains "Transformer" must be present, or
        // loading fails.
        if(readyTransformers.FirstOrDefault((item) => { return IsSimpleTransformer(item.GetType()); })==null)
        {
            throw new DacssExceptionInvalidCondition("None transformers support WPF");
        }

        // Give protocol specifications to matrix net.
        lock (_transformers.SyncRoot)
        {
            failPoint = "Messages sets";
            foreach (EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer protocolTransformer in readyTransformers)
            {
                MatrixMessageSetList mmsList;
                protocolTransformer.Init(this, out mmsList);
                if (mmsList != null)
                {
                    foreach (MatrixMessageSet ms in mmsList)
                    {
                        // Transformers that declare the same model number join their sets:
                        // the device's MessageSetCode is tested bit by bit.
                        MxMessageSets joined;
                        _messageSetMap.TryGetValue(ms.MatrixModelNo, out joined);
                        _messageSetMap[ms.MatrixModelNo] = joined | ms.MessageSet;
                    }
                }
            }

            // Add transformers
            failPoint = "Start each UX ";
            foreach (EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer transformer in readyTransformers)
            {
                SystemLogger.Instance.LogTrace(" - start UX {0}", transformer);
                TransformerConfig config = configuration[transformer];
                transformer.StartTransformer(config.UiDescription, config.ShowAtStartup);
                registerTransformer(transformer);
            }
        }
    }
    catch(Exception ex)
    {
        SystemLogger.Instance.LogError(String.Format("Unhandled exception during configuration section {0}: {1}", failPoint, ex));
        // Transformers initialized before the failure may hold hardware control; none of them is
        // registered yet, so the shutdown would not stop them.
        foreach (EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer transformer in readyTransformers ?? new List<EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer>())
        {
            try
            {
                transformer.StopTransformer();
            }
            catch (Exception stopException)
            {
                SystemLogger.Instance.LogError(stopException);
            }
        }
        // Any failure here propagates out of Run and puts the thread into the Shutdown | Error
        // state.
        throw;
    }
}

static private bool IsSimpleTransformer(System.Type invokingType)
{
    if (invokingType == null)
    {
        throw new DacssExceptionNullValue("invokingType");
    }

    // These checks match on a substring of the type name, ignoring case. Renaming a transformer
    // type changes how it is classified.
    return invokingType.Name.IndexOf("Transformer", 0, invokingType.Name.Length, StringComparison.CurrentCultureIgnoreCase) >= 0;
}
static private bool IsUiTransformer(System.Type invokingType)
{
    return invokingType.Name.IndexOf("Transformer", 0, invokingType.Name.Length, StringComparison.CurrentCultureIgnoreCase) >= 0;
}
static private bool IsWpfTransformer(System.Type invokingType)
{
    return invokingType.Name.IndexOf("Wpf", 0, invokingType.Name.Length, StringComparison.CurrentCultureIgnoreCase) >= 0;
}

/// <summary>
/// Get the UPnP items.
/// </summary>
public void RescanUpnp()
{
    //
    // First, simulate UPNP nodes being found:
    //
    IList<DeviceDescription> devices = UpnpList(null);
    // Devices already known are reported at once as found events. Each is broadcast on the thread
    // pool and is not awaited.
    var foundEvents = from device in devices select EVRALIX.ZALSAVIO.Common.Framework.Communication.MxDefUtil.CreateUpnpFoundEvent(device);
    foreach (DacssEvtGeneralMessage eventMessage in foundEvents)
    {
        MxMessageAction action = broadcastEvent;
        action.BeginInvoke(eventMessage, broadcastEventCompleted, action);
    }

    //
    // Now actually rescan:
    //
    _matrixNetController.RescanUpnp();
}

/// <summary>
/// Get the UPnP items.
/// </summary>
/// <param name="models">If non-null, minimally filter by one of the model numbers in the list</param>
/// <return>A, perhaps empty list.</return>
public IList<DeviceDescription> UpnpList(IEnumerable<uint> models = null)
{
    try
    {
        IList<DeviceDescription> mergeItems = _matrixNetController.UpnpList();

        // Verify that components know message sets for these devices, filter for supplied model numbers.
        // Assign appropriate message set to the UPnP/Device.
        IList<DeviceDescription> devices = mergeItems.
            Select(item => new { dd = item, modelNo = item.ModelNumberAsUint() }).
            Where(pair => { return _messageSetMap.ContainsKey(pair.modelNo) && ((models != null) ? models.Any(modelNo => { return modelNo == pair.modelNo; }) : true); }).
            Select(pair => pair.dd).
            ToList<DeviceDescription>();

        // Fill in fields.
        foreach (var device in devices)
        {
            UpnpMetaData(device);
        }

        return devices;
    }
    catch(Exception ex)
    {
        EVRALIX.Common.Logging.SystemLogger.Instance.LogError("Exception getting the UPnP list for model number set [{0}]",
            (models != null) ? models.Count().ToString(System.Globalization.CultureInfo.InvariantCulture) : "", ex.ToString());
        throw;
    }
}

/// <summary>
/// Return the global shared incoming message queue.
/// </summary>
/// <returns></returns>
public MxMessage DequeueIncomingDeviceMessage()
{
    return null;
}

/// <summary>
/// Get the list of NICs to use in searching for devices.
/// </summary>
public IList<NetworkInterface> NicList(string macAddress = null)
{
    return _matrixNetController.NicList(macAddress);
}

/// <summary>
/// Send a message via matrix.
/// For any UDP service requests coming from the Upnp subsystem (taking place
/// right after the connection is established), the datagram is saved, as is
/// the deviceDescription and connectionId. These are sent in a response along
/// with the "ConnectionFunctional" message. Services waiting for connections
/// use the DeviceDescription as a filter to watch for connection functional
/// message ceheck to be sure that the LocalEndpoint IP Address is the one
/// specified in the filter. This is important because there may be multiple
/// NICs that detect connections to the same node (or nodes with the same friendly
/// name.)
/// </summary>
public IAsyncResult BeginSend(MxMessage message, AsyncCallback callback = null, Object state = null)
{
    AsyncResponse ar = null;
    if (_matrixNetController == null)
    {
        throw new DacssExceptionNullValue("Matrix is null. Is the transceiver service running?");
    }

    try
    {
        // The sequence number must be assigned before serializing, because the AsyncResponse below
        // matches the reply by this value.
        message.Header.Seq = nextMxSeqNo();
        ByteVector datagram = message.ToByteVector();
        // The length is written after serializing, so it reflects the real datagram size. The
        // datagram itself was produced before this assignment.
        message.Header.Len = (UInt32)datagram.Length;

        DequeueOutgoingMessageByType(message, datagram);

        // This is checked only after the echo to transformers, so a short datagram is still echoed
        // before the request fails.
        EVRALIX.Common.DacssExceptionInvalidValue.ThrowIf(datagram.Length < HEADER_SIZE, "datagram.Length", "Datagram must at least be the design-time header size");

        long requestTimeout = message.MillisecondsTimeout();

        // Determine what device needs to be notified upon async response
        Object responseFilter = EVRALIX.Common.ReflectionUtil.FindValue(message, "DestPeer");
        uint specificDeviceModelNo = 0;
        if (responseFilter != null)
        {
            // DestPeer may be any integral type. Values above 32 bits keep only their low 32 bits.
            // For example, 0x1_0000_0005 becomes 5. Zero means no specific device filter.
            ulong v = Convert.ToUInt64(responseFilter);
            if (v > UInt32.MaxValue)
            {
                specificDeviceModelNo = (uint)(v & UInt32.MaxValue);
            }
            else
            {
                specificDeviceModelNo = (uint)v;
            }
        }
        ar = new AsyncResponse(message.Header.Seq, specificDeviceModelNo, callback, state, requestTimeout);
        // The monitor is registered before the message goes out. Otherwise a fast reply could
        // arrive and be broadcast before anything was waiting for it.
        asyncAdd(ar);

        uint connectionId = message.ConnectionId;
        switch (message.Header.Cmd)
        {
            case CMD_MATRIXTCP_CONNECT:
                {
                    DacssCmdConnect connMsg = (DacssCmdConnect)message;
                    DeviceDescription dd = _matrixNetController.FindUpnpDeviceDescription(connMsg.MatrixId);
                    if (dd == null)
                    {
                        throw new DacssExceptionNullValue("DeviceDescription");
                    }

                    // Reassert meta data on this device.
                    UpnpMetaData(dd);

                    System.Net.NetworkInformation.NetworkInterface chosenNic = _matrixNetController.FindNic(dd.LocalIpAddressStr);
                    if (chosenNic == null)
                    {
                        throw new DacssExceptionNullValue(String.Format("Cannot instruct Upnp adapter to use local IP address of {0}", dd.LocalIpAddressStr));
                    }

                    if (dd.ConnectedIp == "0.0.0.0" || dd.ConnectedIp == dd.LocalIpAddressStr)
                    {
                        _matrixNetController.BeginConnect(chosenNic, System.Net.IPAddress.Parse(connMsg.IpAddressStr), message.Header.Seq, dd);
                        break;
                    }
                    else if (dd.ConnectedIp != dd.LocalIpAddressStr)
                    {
                        // The description in the device description list may be stale.
                        // OR the device is already configured as something else.
                        // Either way, let it be re-discovered by the TCPIP adapter,
                        // which verifies device has not been connected to.
                        _matrixNetController.RemoveDeviceFromUpnpList(dd);
                        _log.LogWarning("Request to connect to UPNP Device at [{0}], but device reports it is connected to [{1}]. Reject this request. This situation occurs when connection is attempted by stale initialization data. The UpnpList still contains this entry", connMsg.IpAddressStr, dd.ConnectedIp);
                    }
                    else
                    {
                        _log.LogWarning("Request to connect to UPNP Device at [{0}], but device reports it is connected to [{1}]. Reject this request.", connMsg.IpAddressStr, dd.ConnectedIp);
                    }

                    // Force error response.
                    ar.ErrorCode = ((int)EVRALIX.Common.ClientReturnCodes.CommandUpnpConnectToAnotherPC);
                    asyncRemove(ar);
                    break;
                }
            case CMD_MATRIXTCP_DISCONNECT:
                {
                    DacssCmdDisconnect connMsg = (DacssCmdDisconnect)message;
                    _matrixNetController.Disconnect(connMsg.ConnectionId, message.Header.Seq);
                    DacssRspDisconnect rspMsg = (DacssRspDisconnect)EVRALIX.ZALSAVIO.Common.Framework.Communication.MxMessage.FactoryResponseOf(connMsg.Header.Cmd, connMsg.Header.Seq);
                    rspMsg.UserContextObject = connMsg.UserContextObject;
                    ByteVector datagram2 = rspMsg.ToByteVector();
                    // A disconnect is answered locally with a synthesized response. Nothing waits
                    // for the device to reply.
                    ar.MessageIn(rspMsg, datagram2);
                    break;
                }

            case CMD_TRANSFORMER_STATUS:
                {
                    DacssCmdConnectionStatus connMsg = (DacssCmdConnectionStatus)message;
                    DacssRspConnectionStatus rspMsg = (DacssRspConnectionStatus)EVRALIX.ZALSAVIO.Common.Framework.Communication.MxMessage.FactoryResponseOf(connMsg.Header.Cmd, connMsg.Header.Seq);
                    IList<IConnectionStatus> statuses = _matrixNetController.ConnectionStatuses();
                    StringBuilder sb = new StringBuilder();
                    ByteVector cellWorkspace = PoolableObject<ByteVector>.Factory();
                    foreach (IConnectionStatus connStat in statuses)
                    {
                        try
                        {
                            DacssConnectionStatusRecord cellStatus = new DacssConnectionStatusRecord(connStat.ConnectionId, connStat.IpAddress, connStat.Context == null ? String.Empty : connStat.Context.ToString(), connStat.Done, connStat.ThreadName, connStat.IsShutdown);

                            // Separate each with form feed to make easier to parse at the client side.
                            cellWorkspace.Clear().Append(cellStatus);
                            if (sb.Length > 0)
                            {
                                // The form-feed byte 0x0C separates records, and only between
                                // them. An empty status list yields an empty Data string.
                                sb.Append('\x0C');
                            }
                            sb.Append(cellWorkspace.ToHexString());
                        }
                        catch (Exception ex)
                        {
                            _log.LogError("Unhandled exception while creating or serializing this cell status. 2726474066. {0}", ex);
                        }
                    }
                    rspMsg.Data = sb.ToString();
                    ar.MessageIn(rspMsg, null);
                    PoolableObject<ByteVector>.Recycle(ref cellWorkspace);
                    break;
                }
            case CMD_TRANSFORM_COMMAND:
                {
                    DacssCmdGeneralMessage cmdMsg = (DacssCmdGeneralMessage)message;
                    DacssRspGeneralMessage rspMsg = (DacssRspGeneralMessage)EVRALIX.ZALSAVIO.Common.Framework.Communication.MxMessage.FactoryResponseOf(cmdMsg.Header.Cmd, cmdMsg.Header.Seq);
                    rspMsg.MessageSet = cmdMsg.MessageSet;
                    rspMsg.UserCode = cmdMsg.UserCode;

                    switch (cmdMsg.UserCode)
                    {
                        // UserCode 0, like any code not listed here, does nothing but answer with an
                        // empty response.
                        case 0:
                        default:
                            ar.MessageIn(rspMsg, null);
                            break;
                        case 1:
                            RescanUpnp();
                            ar.MessageIn(rspMsg, null);
                            break;
                        case 2:
                            {
                                IEnumerable<DeviceDescription> iterator = UpnpList();
                                MemoryStream ms = new MemoryStream();
                                foreach (DeviceDescription device in iterator)
                                {
                                    if (ms.Length > 0)
                                    {
                                        ms.WriteByte(0x0C);
                                    }
                                    device.Save(ms);
                                }
                                // Devices are joined by 0x0C, with no leading separator. The bytes
                                // are read back as ASCII, so any non-ASCII byte is replaced.
                                rspMsg.Message = Encoding.ASCII.GetString(ms.ToArray());
                            }
                            ar.MessageIn(rspMsg, null);
                            break;
                        case 3:
                            TransformerShow();
                            ar.MessageIn(rspMsg, null);
                            break;
                        case 4:
                            // The settings dialog runs on a thread-pool thread rather than this
                            // service thread.
                            if (!ThreadPool.QueueUserWorkItem(EditSettings))
                            {
                                throw new DacssException("Could not create a 'Edit Settinsg' dialog.");
                            }
                            ar.MessageIn(rspMsg, null);    // No error. Status bar will indicate error.
                            break;
                        // UserCode 6 also answers with an empty response.
                        case 6:
                            {
                                EVRALIX.ZALSAVIO.Common.Framework.Interfaces.ITransformer top = _transformers.FirstOrDefault((item) => { return EVRALIX.ZALSAVIO.Common.TransformController.TransformController.IsWpfTransformer(item.GetType()); });
                                if (top != null)
                                {
                                    top.Show(this);
                                }

                                // Let the passive messages continue to function.
                                ar.MessageIn(rspMsg, null);
                                break;
                            }
                    }
                    break;
                }
            default:
                // Every other command goes straight to the connection, and its reply is matched
                // later in TransformerIncomingBroadcast by sequence number.
                _matrixNetController.Send(connectionId, datagram);
                break;
        }
    }
    catch (DacssExceptionUnknownIpConnection ex)
    {
        _log.LogError("IP address not recognized as possibly connected: header={0}, ex={1}", message.DumpFields(), ex);
        // ar is null if the failure happened before the monitor was created. In that case null is
        // returned, and EndSend will throw.
        if (ar != null)
        {
            ar.ErrorCode = ((int)EVRALIX.Common.ClientReturnCodes.IpAddressNotConnected);
            asyncRemove(ar);
        }
    }
    catch (Exception ex)
    {
        _log.LogError("header={0}, ex={1}", message.DumpFields(), ex);
        if (ar != null)
        {
            ar.ErrorCode = ((int)EVRALIX.Common.ClientReturnCodes.ProblemCommunicatingWithMatrixUpnp);
            asyncRemove(ar);
        }
    }
    return ar;
}

/// <summary>
/// Hack to get editing working.
/// 
/// Apparently the error is somewehre deep down in TransformController's executing thread
/// that WPF does not like being in.
/// </summary>
/// <param name="threadContext"></param>
private static void EditSettings(Object threadContext)
{
    EVRALIX.Common.Logging.SystemLogger.Instance.Settings.Edit();
}

public int EndSend(System.IAsyncResult ar)
{
    EVRALIX.ZALSAVIO.Common.Framework.Communication.IAsyncResponse asyncResponse = ar as EVRALIX.ZALSAVIO.Common.Framework.Communication.IAsyncResponse;
    if (asyncResponse == null)
    {
        throw new DacssExceptionNullValue("AsyncResponse");
    }

    // A nonzero ErrorCode means BeginSend already failed and removed the monitor, so no response
    // will arrive. Waiting here would block until the monitor's own timeout, if it has one.
    if (asyncResponse.ErrorCode == 0)
    {
        ar.AsyncWaitHandle.WaitOne();
    }
    // Always runs, even when the wait was skipped because BeginSend already set an error code. It
    // unregisters the monitor so later incoming messages are no longer offered to it.
    asyncRemove((IAsyncResponseMonitor)asyncResponse);

    return asyncResponse.ErrorCode;
}

public int Send(MxMessage message, out MxMessage responseMessage)
{
    return Send(message, out responseMessage, null /* no callback */, null /* no context */);
}

public int Send(MxMessage message, out MxMessage responseMessage, System.AsyncCallback callback, object state = null)
{
    // This blocks until the response arrives or the monitor ends the wait. For connect and
    // disconnect, the calls below then keep the connection-id cache in step.
    IAsyncResponse ar = (IAsyncResponse)BeginSend(message, callback, state);
    int errorCode = EndSend(ar);

    responseMessage = ar.ResponseMessage;

    if (message.Header.Cmd == CMD_MATRIXTCP_CONNECT)
    {
        if (errorCode == 0)
        {
            if (ar.ResponseMessage != null)
            {
                EVRALIX.ZALSAVIO.Common.Framework.Communication.DacssCmdConnect requestMessage = message as EVRALIX.ZALSAVIO.Common.Framework.Communication.DacssCmdConnect;
                EVRALIX.ZALSAVIO.Common.Framework.Communication.DacssRspConnect connectResponse = ar.ResponseMessage as EVRALIX.ZALSAVIO.Common.Framework.Communication.DacssRspConnect;

                #region populate DeviceDescription of connectionid
                if (requestMessage != null && connectResponse != null)
                {
                    if (connectResponse.ConnectionMade)
                    {
                        // Remove just in case the return connection identifier is duplicative for some reason. Shouldn't be, but, just in case.
                        if (_mapConnectionIdToDeviceDescription.ContainsKey(connectResponse.ConnectionId))
                        {
                            _mapConnectionIdToDeviceDescription.Remove(connectResponse.ConnectionId);
                        }
                        DeviceDescription dd = _matrixNetController.FindUpnpDeviceDescription(requestMessage.MatrixId);
                        if (dd == null)
                        {
                            throw new DacssExceptionNullValue("DeviceDescription");
                        }

                        // This is a crude size cap. Once more than 100 entries
                        // (MAX_CONNECTION_ID_CACHE) are held, all of them are dropped, including
                        // live connections.
                        if (_mapConnectionIdToDeviceDescription.Count > MAX_CONNECTION_ID_CACHE)
                        {
                            _log.LogWarning("TransformController::Send: Assumed all connections are closed, so clear the number-description cache");
                            _mapConnectionIdToDeviceDescription.Clear();
                        }
                        _mapConnectionIdToDeviceDescription.Add(connectResponse.ConnectionId, dd);
                    }
                }
                #endregion
            }
            else
            {
                SystemLogger.Instance.LogError("No response message returned come yet error code says success.");
            }
        }
        else
        {
            // Issue constructive feedback message into transformers.
            SystemLogger.Instance.LogError("No response message for request. errorCode={0}", errorCode);

            DacssCmdConnect requestMsg = message as DacssCmdConnect;
            if (requestMsg != null)
            {
                DeviceDescription dd = _matrixNetController.FindUpnpDeviceDescription(requestMsg.MatrixId);
                if (dd != null)
                {
                    DacssEvtGeneralMessage feedback = MxDefUtil.CreateMatrixCommFailEvent(dd);
                    ByteVector datagram = feedback.ToByteVector();
                    // Len is set after serializing, as in BeginSend, because the datagram goes to
                    // transformers as-is.
                    feedback.Header.Len = (uint)datagram.Length;

                    TransformerIncomingBroadcast(feedback, datagram);
                }
                else
                {
                    SystemLogger.Instance.LogError("Message set filter predicate matched device description gone missing.: Model no of {0}", requestMsg.MatrixId);
                }
            }
        }
    }
    else if (message.Header.Cmd == CMD_MATRIXTCP_DISCONNECT)
    {
        // The mapping is also dropped when the connection was already unknown
        // (IpAddressNotConnected), so a dead id does not stay cached.
        if ((errorCode == 0 && ar.ResponseMessage != null) || errorCode == ((int)ClientReturnCodes.IpAddressNotConnected))
        {
            DacssCmdDisconnect disconnectRequestMessage = message as DacssCmdDisconnect;
            if (disconnectRequestMessage != null)
            {
                _mapConnectionIdToDeviceDescription.Remove(disconnectRequestMessage.ConnectionId);
            }
        }
    }
    return errorCode;
}

public void TransformerShow()
{
    // Each user of the service will be given the opportunity to select transformers.
    // NOTE: Passive messages will still be delivered to the transformers.
    try
    {
        using (var dlg = new TransformerSelect(Transformers))
        {
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                var selected = dlg.GetSelected();
                if (selected.Count > 0)
                {
                    // Non-UI transformers are shown first, then the UI transformers.
                    foreach (var transformer in selected.Where((item) => { return !EVRALIX.ZALSAVIO.Common.TransformController.TransformController.IsUiTransformer(item.GetType()); }))
                    {
                        transformer.Show(this);
                    }
                    foreach (var t in selected.Where(item => { return EVRALIX.ZALSAVIO.Common.TransformController.TransformController.IsUiTransformer(item.GetType()); }))
                    {
                        t.Show(this);
                    }
                }
                else
                {
                    MessageBox.Show("Please select one or more transformers to view. The previously used transformers remain loaded in the system and can be re-opened via the message 'show transformer tree' or the adapter's task panel UI button for by this same name.");
                }
            }
        }
    }
    catch(Exception ex)
    {
        MessageBox.Show(String.Format("Failed to create transformer selection dialog. Are all the transformer dlls still in the distributions directory. Exceptin message from Winforms was:\"{0}\". If so, unexpected condition occurred.", ex.Message), "Product defect");
    }

}
#endregion

private bool isNotAppRegistered(System.Type type)
{
    return _appRegisteredTransformers.FirstOrDefault((item) => { return item.GetType() == type; }) == null;
}

private delegate void MxMessageAction(MxMessage mxMsg);
}
}
