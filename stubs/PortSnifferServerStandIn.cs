// Stand-in for the PortSniff COM server, which these machines don't have: Start() raises Alarm(n)
// on every sink advised on its one connection point, for _IPortSnifferServerEvents.
using PortSniffLib;

namespace Stubs
{
    public class PortSnifferServerStandIn : ConnectionPointContainer, IPortSnifferServer
    {
        readonly int number;

        public PortSnifferServerStandIn(int number) : base(typeof(_IPortSnifferServerEvents))
        {
            this.number = number;
        }

        public void Start()
        {
            foreach (_IPortSnifferServerEvents sink in Point.Sinks)
                sink.Alarm(number);
        }
    }
}
