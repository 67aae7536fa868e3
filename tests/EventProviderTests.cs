using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using ConnPtsLib;
using PortSniffLib;
using Stubs;
using Xunit;

public class EventProviderTests
{
    // Neither test removes a handler's last sink: that releases the connection point through
    // Marshal.ReleaseComObject, which takes only a real COM object.
    [Fact]
    public void AlarmReachesEachAdvisedHandlerUntilDisposed()
    {
        var server = new PortSnifferServerStandIn(8080);
        var alarms = ComEvents.Of<_IPortSnifferServerEvents_Event>(server);
        var got = new List<string>();
        _IPortSnifferServerEvents_AlarmEventHandler first = n => got.Add("first " + n);
        alarms.Alarm += first;
        alarms.Alarm += n => got.Add("second " + n);
        // first is added twice, so the first Start calls three sinks in cookie order: first,
        // second, first.
        alarms.Alarm += first;
        server.Start();
        // The expected list shows that this removes the earlier first sink, so the next Start
        // gives second, first; the next removal leaves only second.
        alarms.Alarm -= first;
        server.Start();
        alarms.Alarm -= first;
        server.Start();
        ((IDisposable)alarms).Dispose();
        // No handler runs after Dispose, so this Start adds nothing to got.
        server.Start();
        Assert.Equal(new[] { "first 8080", "second 8080", "first 8080", "second 8080", "first 8080", "second 8080" }, got);
    }

    [Fact]
    public void GotMessageReachesEachAdvisedHandlerUntilDisposed()
    {
        var server = new TestClassStandIn();
        var messages = ComEvents.Of<_ITestClassEvents_Event>(server);
        var got = new List<string>();
        _ITestClassEvents_GotMessageEventHandler first = () => got.Add("first");
        messages.GotMessage += first;
        messages.GotMessage += () => got.Add("second");
        // This is the same sequence as the Alarm test, for an event with no argument.
        messages.GotMessage += first;
        server.Start();
        messages.GotMessage -= first;
        server.Start();
        messages.GotMessage -= first;
        server.Start();
        ((IDisposable)messages).Dispose();
        server.Start();
        Assert.Equal(new[] { "first", "second", "first", "second", "first", "second" }, got);
    }

    [Fact]
    public void ProvidersNeedTheirServersConnectionPoint()
    {
        // new object() is no connection point container, so the provider's constructor throws
        // InvalidCastException, which Activator.CreateInstance wraps in TargetInvocationException.
        var notAContainer = Assert.Throws<TargetInvocationException>(() => ComEvents.Of<_IPortSnifferServerEvents_Event>(new object()));
        Assert.IsType<InvalidCastException>(notAContainer.InnerException);
        notAContainer = Assert.Throws<TargetInvocationException>(() => ComEvents.Of<_ITestClassEvents_Event>(new object()));
        Assert.IsType<InvalidCastException>(notAContainer.InnerException);

        // Creating a provider over the wrong server succeeds. The first add fails instead, because
        // FindConnectionPoint has no point for that events IID and throws CONNECT_E_NOCONNECTION.
        var alarms = ComEvents.Of<_IPortSnifferServerEvents_Event>(new TestClassStandIn());
        var noPoint = Assert.Throws<COMException>(() => alarms.Alarm += n => { });
        Assert.Equal(unchecked((int)0x80040200), noPoint.ErrorCode);
        var messages = ComEvents.Of<_ITestClassEvents_Event>(new PortSnifferServerStandIn(1));
        noPoint = Assert.Throws<COMException>(() => messages.GotMessage += () => { });
        Assert.Equal(unchecked((int)0x80040200), noPoint.ErrorCode);
    }
}
