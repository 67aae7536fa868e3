// Both libraries' event jobs on the stand-in servers: Example.exe NUMBER, NUMBER being the one
// that the PortSniff stand-in raises Alarm with.
using System;
using ConnPtsLib;
using PortSniffLib;
using Stubs;

static class Program
{
    static void Main(string[] args)
    {
        // args[0] must be present and parse as an int, or the indexer or int.Parse throws before
        // anything runs. Every Alarm handler prints this number.
        var server = new PortSnifferServerStandIn(int.Parse(args[0]));
        var alarms = ComEvents.Of<_IPortSnifferServerEvents_Event>(server);
        // The handler is held in a variable so that Play can later remove this same delegate.
        _IPortSnifferServerEvents_AlarmEventHandler first = n => Console.WriteLine("  first handler: Alarm " + n);
        alarms.Alarm += first;
        alarms.Alarm += n => Console.WriteLine("  second handler: Alarm " + n);
        Play("PortSniff", server.Start, () => alarms.Alarm -= first, (IDisposable)alarms);

        var testClass = new TestClassStandIn();
        var messages = ComEvents.Of<_ITestClassEvents_Event>(testClass);
        _ITestClassEvents_GotMessageEventHandler firstMessage = () => Console.WriteLine("  first handler: GotMessage");
        messages.GotMessage += firstMessage;
        messages.GotMessage += () => Console.WriteLine("  second handler: GotMessage");
        Play("ConnPts", testClass.Start, () => messages.GotMessage -= firstMessage, (IDisposable)messages);
    }

    /// <summary>
    /// Runs start three times, so the output shows both handlers, then only the second, then none
    /// after the provider is disposed. removeFirst leaves the second handler in place, and Dispose
    /// is what ends it.
    /// </summary>
    static void Play(string server, Action start, Action removeFirst, IDisposable provider)
    {
        Console.WriteLine(server + ": Start with two handlers");
        start();
        removeFirst();
        Console.WriteLine(server + ": Start after the first handler is removed");
        start();
        provider.Dispose();
        Console.WriteLine(server + ": Start after Dispose");
        start();
    }
}
