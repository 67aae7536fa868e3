// Stand-in for the ConnPts COM server's TestClass, which these machines don't have: Start() raises
// GotMessage() on every sink advised on its one connection point, for _ITestClassEvents.
using ConnPtsLib;

namespace Stubs
{
    public class TestClassStandIn : ConnectionPointContainer, ITestClass
    {
        public TestClassStandIn() : base(typeof(_ITestClassEvents))
        {
        }

        public void Start()
        {
            foreach (_ITestClassEvents sink in Point.Sinks)
                sink.GotMessage();
        }
    }
}
