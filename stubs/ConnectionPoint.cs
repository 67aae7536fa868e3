// Stand-in for COM's connection points, which these machines don't have. A ConnectionPoint
// (UCOMIConnectionPoint) keeps each advised sink under its own cookie; a ConnectionPointContainer
// (UCOMIConnectionPointContainer) holds one such point, for one events interface.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Stubs
{
    public class ConnectionPoint : UCOMIConnectionPoint
    {
        const int CONNECT_E_NOCONNECTION = unchecked((int)0x80040200);

        readonly SortedDictionary<int, object> sinks = new SortedDictionary<int, object>();
        int lastCookie;

        public ConnectionPoint(Guid iid)
        {
            Iid = iid;
        }

        public Guid Iid { get; }

        // A copy, so that a sink may be unadvised while the events are raised.
        public object[] Sinks => new List<object>(sinks.Values).ToArray();

        public void Advise(object pUnkSink, out int pdwCookie)
        {
            pdwCookie = ++lastCookie;
            sinks.Add(pdwCookie, pUnkSink);
        }

        public void Unadvise(int dwCookie)
        {
            if (!sinks.Remove(dwCookie))
                throw NoConnection();
        }

        public void GetConnectionInterface(out Guid pIID) => throw new NotImplementedException();

        public void GetConnectionPointContainer(out UCOMIConnectionPointContainer ppCPC) => throw new NotImplementedException();

        public void EnumConnections(out UCOMIEnumConnections ppenum) => throw new NotImplementedException();

        internal static COMException NoConnection() => new COMException("No such connection.", CONNECT_E_NOCONNECTION);
    }

    public class ConnectionPointContainer : UCOMIConnectionPointContainer
    {
        protected ConnectionPointContainer(Type events)
        {
            Point = new ConnectionPoint(events.GUID);
        }

        protected ConnectionPoint Point { get; }

        public void FindConnectionPoint(ref Guid riid, out UCOMIConnectionPoint ppCP)
        {
            if (riid != Point.Iid)
                throw ConnectionPoint.NoConnection();
            ppCP = Point;
        }

        public void EnumConnectionPoints(out UCOMIEnumConnectionPoints ppEnum) => throw new NotImplementedException();
    }
}
