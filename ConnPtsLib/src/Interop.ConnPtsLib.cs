/*
 * Declares COM interop types for a dispatchable object that has a Start method and a GotMessage
 * outgoing event, along with the managed code that turns .NET event subscriptions into
 * connection-point advises. The ComEventInterface attribute on _ITestClassEvents_Event names the
 * provider class, whose constructor receives the connection-point container as a plain object.
 * Adding a handler finds the connection point on first use, wraps the delegate in a sink helper,
 * advises that sink and keeps the returned cookie. Removing a handler finds the matching sink and
 * unadvises its cookie; when the last sink goes, the connection point is released. The provider
 * locks on its own instance before changing the sink list or the connection point.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ConnPtsLib
{
    // Summary:
    //     Provides the connection-point event sink functionality for the _ITestClassEvents_Event
    //     interface.
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class _ITestClassEvents_SinkHelper : _ITestClassEvents
    {
        /// <summary>
        /// Set by the provider's add accessor after Advise returns; GotMessage invokes it and does
        /// nothing while it is null.
        /// </summary>
        public _ITestClassEvents_GotMessageEventHandler m_GotMessageDelegate;
        /// <summary>
        /// Cookie returned by Advise; the provider passes it to Unadvise when this sink is removed
        /// or disposed.
        /// </summary>
        public int m_dwCookie;

        /// <summary>
        /// Called through the connection point when the object raises its event, and forwards the
        /// call to the stored delegate.
        /// </summary>
        public void GotMessage()
        {
            if (m_GotMessageDelegate != null)
            {
                m_GotMessageDelegate();
            }
        }

        /// <summary>
        /// Starts with no cookie and no delegate; the provider fills in both after advising the
        /// sink.
        /// </summary>
        internal _ITestClassEvents_SinkHelper()
        {
            m_dwCookie = 0;
            m_GotMessageDelegate = null;
        }
    }

    internal sealed partial class _ITestClassEvents_EventProvider : _ITestClassEvents_Event, IDisposable
    {
        /// <summary>
        /// Cast from the constructor argument, then asked for the connection point on the first
        /// subscription.
        /// </summary>
        UCOMIConnectionPointContainer m_ConnectionPointContainer;
        /// <summary>
        /// Holds one sink helper per added handler, in the order they were added; null before Init
        /// runs and after the last handler is removed.
        /// </summary>
        System.Collections.ArrayList m_aEventSinkHelpers;
        /// <summary>
        /// Null until the first add and again after the last remove; the add accessor checks for
        /// null here to decide whether to run Init.
        /// </summary>
        UCOMIConnectionPoint m_ConnectionPoint;

        private void Init()
        {
            UCOMIConnectionPoint pCP = null;

            // Interface ID passed by ref to FindConnectionPoint to select the event connection
            // point.
            Guid g_ITestClassEvents = new Guid(new byte[] { 0xdb, 0x73, 0xf, 0xc7, 0xb2, 0x77, 0x7f, 0x46, 0x91,
                                                0x92, 0xac, 0x9d, 0x63, 0xec, 0x12,
                                                0xc5 });
            m_ConnectionPointContainer.FindConnectionPoint(ref g_ITestClassEvents, out pCP);
            m_ConnectionPoint = pCP;
            // A new list is made on every Init, so subscribing again after all handlers were
            // removed starts from an empty list.
            m_aEventSinkHelpers = new System.Collections.ArrayList();
        }

        public _ITestClassEvents_EventProvider(object pConnectionPointContainerAsObj)
        {
            m_ConnectionPointContainer = (UCOMIConnectionPointContainer)pConnectionPointContainerAsObj;
        }

        #region _ITestClassEvents_Event

        public event _ITestClassEvents_GotMessageEventHandler GotMessage
        {
            // Adds a new event to the event sink list.
            add
            {
                // Locks on this instance so that add, remove and Finalize cannot interleave their
                // changes to the list and the connection point.
                System.Threading.Monitor.Enter(this);

                try
                {
                    if (m_ConnectionPoint == null)
                    {
                        // lazy initialization
                        Init();
                    }

                    _ITestClassEvents_SinkHelper EvSink = new _ITestClassEvents_SinkHelper();
                    int dwCookie = 0;
                    // Advise runs before the sink is stored, so if it throws, the list is left
                    // unchanged.
                    m_ConnectionPoint.Advise(EvSink, out dwCookie);

                    EvSink.m_dwCookie = dwCookie;
                    EvSink.m_GotMessageDelegate = value;
                    m_aEventSinkHelpers.Add(EvSink);
                }
                finally
                {
                    System.Threading.Monitor.Exit(this);
                }
            }

            // Removes an event from the list of sinks.
            remove
            {
                System.Threading.Monitor.Enter(this);

                try
                {
                    // A remove before any add finds a null list and does nothing.
                    int count = m_aEventSinkHelpers == null ? 0 : m_aEventSinkHelpers.Count;
                    for (int i = 0; i < count; i++)
                    {
                        var helper = (_ITestClassEvents_SinkHelper)m_aEventSinkHelpers[i];
                        // Only the first matching sink is removed, so a handler added twice must
                        // be removed twice; delegate Equals compares both target and method.
                        if (helper.m_GotMessageDelegate != null
                            && helper.m_GotMessageDelegate.Equals(value))
                        {
                            m_aEventSinkHelpers.RemoveAt(i);
                            m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                            // count is the size before RemoveAt, so a count of 1 means the list is
                            // now empty; for example, one handler added then removed releases the
                            // connection point and nulls both fields, so the next add runs Init
                            // again.
                            if (count <= 1)
                            {
                                Marshal.ReleaseComObject(m_ConnectionPoint);
                                m_ConnectionPoint = null;
                                m_aEventSinkHelpers = null;
                            }
                            break;
                        }
                    }
                }
                finally
                {
                    System.Threading.Monitor.Exit(this);
                }
            }
        }

        #endregion

        #region Implementation of IDisposable

        // Releases the connection point.
        public void Dispose()
        {
            // Unadvises any remaining sinks and releases the connection point, then suppresses
            // finalization because that cleanup has already been done.
            Finalize();

            GC.SuppressFinalize(this);
        }

        #endregion
    }

    internal sealed partial class _ITestClassEvents_EventProvider
    {
        // Unadvises every sink still held by its cookie and releases the connection point.
        void Finalize()
        {
            System.Threading.Monitor.Enter(this);

            try
            {
                // Skipped when nothing was ever subscribed or every handler was removed, since the
                // remove accessor already released the connection point in that case.
                if (m_ConnectionPoint != null)
                {
                    // An exception from any Unadvise or from the release is swallowed, so disposal
                    // does not throw, but sinks after the failing one are not unadvised.
                    foreach (_ITestClassEvents_SinkHelper helper in m_aEventSinkHelpers)
                    {
                        m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                    }
                    Marshal.ReleaseComObject(m_ConnectionPoint);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }
    }

    /// <summary>
    /// Dispatch-only source interface the object calls back on; DispId 1 is GotMessage.
    /// </summary>
    [ComImport, TypeLibType(TypeLibTypeFlags.FDispatchable), Guid("C70F73DB-77B2-467F-9192-AC9D63EC12C5"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _ITestClassEvents
    {
        // Receives a message from the object.
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        void GotMessage();
    }

    [ComImport,
    TypeLibType(TypeLibTypeFlags.FCanCreate),
    ClassInterface(ClassInterfaceType.None),
    Guid("AC166683-9F09-4055-96E3-3502C57C4B36"),
    ComSourceInterfaces("ConnPtsLib._ITestClassEvents\0\0")]
    public partial class TestClassClass : ITestClass, TestClass, _ITestClassEvents_Event
    {
        /// <summary>
        /// Has no managed body; the call goes to the COM object through DispId 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        public virtual extern void Start();
    }

    public partial class TestClassClass
    {
        /// <summary>
        /// Declared extern, so adding and removing handlers has no managed body in this class.
        /// </summary>
        public virtual extern event _ITestClassEvents_GotMessageEventHandler GotMessage;
    }

    /// <summary>
    /// Uses the same interface ID as ITestClass; the CoClass attribute lets code write new
    /// TestClass(), which creates a TestClassClass.
    /// </summary>
    [ComImport, Guid("972521F9-4766-47DD-B28A-62A8FF99D244"), CoClass(typeof(TestClassClass))]
    public interface TestClass : ITestClass, _ITestClassEvents_Event
    {
    }

    /// <summary>
    /// Names the source interface and the provider class that supplies this event for COM objects.
    /// </summary>
    [ComEventInterface(typeof(_ITestClassEvents), typeof(_ITestClassEvents_EventProvider))]
    public interface _ITestClassEvents_Event
    {
        event _ITestClassEvents_GotMessageEventHandler GotMessage;
    }

    /// <summary>
    /// Dual interface that carries Start at DispId 1.
    /// </summary>
    [ComImport,
     Guid("972521F9-4766-47DD-B28A-62A8FF99D244"),
     TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDual)]
    public interface ITestClass
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        void Start();
    }


    /// <summary>
    /// Handler shape for GotMessage, with no arguments and no return value; hidden from COM.
    /// </summary>
    [ComVisible(false)]
    public delegate void _ITestClassEvents_GotMessageEventHandler();

}
