/*
 * Wraps a COM server that has a Start method and one Alarm event carrying an int, so .NET code can
 * call it and subscribe to the event. Subscribing to Alarm goes through the event provider. On the
 * first subscription it looks up the connection point on the server's container. Each handler then
 * gets its own sink helper, which is advised to the connection point and kept with its cookie, and
 * the sink forwards COM callbacks to the stored delegate. Removing a handler unadvises its sink,
 * the last removal releases the connection point, and Dispose or the finalizer unadvises whatever
 * sinks remain.
 */
namespace PortSniffLib {
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    
    
    [ComImport()]
    [TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDual)]
    [Guid("0A590994-997C-4B35-B679-1A2B3109B053")]
    public interface IPortSnifferServer {
        
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Start();
    }
    
    /// <summary>
    /// The CoClass attribute lets C# code write new PortSnifferServer() and get a
    /// PortSnifferServerClass instance behind this interface.
    /// </summary>
    [ComImport()]
    [Guid("0A590994-997C-4B35-B679-1A2B3109B053")]
    [CoClass(typeof(PortSnifferServerClass))]
    public interface PortSnifferServer : IPortSnifferServer, _IPortSnifferServerEvents_Event {
    }
    
    [ComImport()]
    [ClassInterface(ClassInterfaceType.None)]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [Guid("9628E269-452A-4F42-B80C-B3CA15F06FA2")]
    [ComSourceInterfaces("PortSniffLib._IPortSnifferServerEvents\0\0")]
    public class PortSnifferServerClass : IPortSnifferServer, PortSnifferServer, _IPortSnifferServerEvents_Event {
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Start();
        
        public virtual extern event _IPortSnifferServerEvents_AlarmEventHandler Alarm;
    }

    [ComImport()]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    [Guid("2F21143A-11C3-4768-826A-947CC524D320")]
    public interface _IPortSnifferServerEvents {
        
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Alarm([In()] int i);
    }

    /// <summary>
    /// Links the managed event interface to the provider class that turns event add and remove into
    /// connection-point Advise and Unadvise calls.
    /// </summary>
    [ComEventInterface(typeof(_IPortSnifferServerEvents), typeof(_IPortSnifferServerEvents_EventProvider))]
    public interface _IPortSnifferServerEvents_Event {
        
        event _IPortSnifferServerEvents_AlarmEventHandler Alarm;
    }

    [ComVisible(false)]
    public delegate void _IPortSnifferServerEvents_AlarmEventHandler([In()] int i);

    /// <summary>
    /// Passed to Advise as the callback object, with one instance per subscribed handler.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class _IPortSnifferServerEvents_SinkHelper : _IPortSnifferServerEvents {
        
        /// <summary>
        /// Cookie returned by Advise, which is needed later to Unadvise this sink.
        /// </summary>
        public int m_dwCookie;
        
        public _IPortSnifferServerEvents_AlarmEventHandler m_AlarmDelegate;
        
        internal _IPortSnifferServerEvents_SinkHelper() {
            m_dwCookie = 0;
            m_AlarmDelegate = null;
        }
        
        /// <summary>
        /// With no delegate stored, the callback is ignored.
        /// </summary>
        public void Alarm(int a) {
            if (m_AlarmDelegate != null) {
                m_AlarmDelegate(a);
            }
        }
    }
    
    internal sealed partial class _IPortSnifferServerEvents_EventProvider : _IPortSnifferServerEvents_Event, IDisposable {
        
        private System.Collections.ArrayList m_aEventSinkHelpers;
        
        private System.Runtime.InteropServices.UCOMIConnectionPoint m_ConnectionPoint;
        
        private System.Runtime.InteropServices.UCOMIConnectionPointContainer m_ConnectionPointContainer;
        
        /// <summary>
        /// Needs m_ConnectionPointContainer, which the constructor sets, and starts a fresh empty
        /// sink list.
        /// </summary>
        private void Init() {
            System.Runtime.InteropServices.UCOMIConnectionPoint tempConnectionPoint = null;
            // Interface id of the events interface, built from 16 raw bytes and passed by ref to
            // FindConnectionPoint.
            System.Guid g_IPortSnifferServerEvents = new System.Guid(new System.Byte[] {
                        58, 20, 33, 47, 195, 17, 104, 71, 130, 106, 148, 124, 197, 36, 211, 32});
            m_ConnectionPointContainer.FindConnectionPoint(ref g_IPortSnifferServerEvents, out tempConnectionPoint);
            m_ConnectionPoint = tempConnectionPoint;
            m_aEventSinkHelpers = new System.Collections.ArrayList();
        }
        
        /// <summary>
        /// Locking on this serializes add, remove and the finalizer. Every call advises a new sink
        /// even for a delegate already added, so adding one handler twice takes two removes.
        /// </summary>
        public void add_Alarm(_IPortSnifferServerEvents_AlarmEventHandler h) {
            System.Threading.Monitor.Enter(this);
            try {
                if (m_ConnectionPoint == null) {
                    Init();
                }
                _IPortSnifferServerEvents_SinkHelper tempSinkHelper = new _IPortSnifferServerEvents_SinkHelper();
                int tempCookie = 0;
                // Advise runs before the delegate is stored, so a callback arriving in between
                // finds a null delegate and is dropped.
                m_ConnectionPoint.Advise(tempSinkHelper, out tempCookie);
                tempSinkHelper.m_dwCookie = tempCookie;
                tempSinkHelper.m_AlarmDelegate = h;
                m_aEventSinkHelpers.Add(tempSinkHelper);
            }
            finally {
                System.Threading.Monitor.Exit(this);
            }
        }
        
        /// <summary>
        /// Before any add the list is null and the count is 0, so the call does nothing. Only the
        /// first sink whose delegate equals h is removed.
        /// </summary>
        public void remove_Alarm(_IPortSnifferServerEvents_AlarmEventHandler h) {
            System.Threading.Monitor.Enter(this);
            try {
                int tempCount = m_aEventSinkHelpers != null ? m_aEventSinkHelpers.Count : 0;
                for (int i = 0; i < tempCount; i++) {
                    _IPortSnifferServerEvents_SinkHelper tempSinkHelper = (_IPortSnifferServerEvents_SinkHelper)m_aEventSinkHelpers[i];
                    if (tempSinkHelper.m_AlarmDelegate != null
                                && tempSinkHelper.m_AlarmDelegate.Equals(h)) {
                        // The method returns right after RemoveAt, so the shifted indices are
                        // never read.
                        m_aEventSinkHelpers.RemoveAt(i);
                        m_ConnectionPoint.Unadvise(tempSinkHelper.m_dwCookie);
                        // A count of 1 was taken before removal, so this was the only sink. For
                        // example, add then remove one handler: the connection point is released
                        // and both fields are nulled, so the next add runs Init again.
                        if (tempCount == 1) {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
                            m_ConnectionPoint = null;
                            m_aEventSinkHelpers = null;
                        }
                        return;
                    }
                }
            }
            finally {
                System.Threading.Monitor.Exit(this);
            }
        }
        
        /// <summary>
        /// The container must implement the connection-point container interface, or the cast
        /// throws.
        /// </summary>
        public _IPortSnifferServerEvents_EventProvider(object container) {
            m_ConnectionPointContainer = (System.Runtime.InteropServices.UCOMIConnectionPointContainer)container;
        }
        
        public void Dispose() {
            // Runs the finalizer through reflection, then suppresses it so cleanup does not run a
            // second time at collection.
            this.GetType().GetMethod("Finalize", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(this, null);
            System.GC.SuppressFinalize(this);
        }
    }
    
    internal sealed partial class _IPortSnifferServerEvents_EventProvider {
        
        /// <summary>
        /// Explicit implementation of the interface event that forwards to add_Alarm and
        /// remove_Alarm.
        /// </summary>
        event _IPortSnifferServerEvents_AlarmEventHandler _IPortSnifferServerEvents_Event.Alarm {
            add {
                add_Alarm(value);
            }
            remove {
                remove_Alarm(value);
            }
        }
        
        /// <summary>
        /// Releases the connection point: every sink still advised is unadvised by its cookie.
        /// </summary>
        ~_IPortSnifferServerEvents_EventProvider() {
            System.Threading.Monitor.Enter(this);
            try {
                if (m_ConnectionPoint != null) {
                    // Sinks stay in the list and the fields are not nulled here, and any exception
                    // during cleanup is caught and discarded.
                    int tempCount = m_aEventSinkHelpers.Count;
                    for (int i = 0; i < tempCount; i++) {
                        _IPortSnifferServerEvents_SinkHelper tempSinkHelper = (_IPortSnifferServerEvents_SinkHelper)m_aEventSinkHelpers[i];
                        m_ConnectionPoint.Unadvise(tempSinkHelper.m_dwCookie);
                    }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
                }
            }
            catch (System.Exception) {
            }
            finally {
                System.Threading.Monitor.Exit(this);
            }
        }
    }
}
