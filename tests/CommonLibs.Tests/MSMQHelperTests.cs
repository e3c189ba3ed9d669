/*
 * Tests for MSMQHelper: sending and receiving id and body pairs, the empty result after a timeout,
 * clearing a queue and deleting it. Each test works on a fresh queue named with a GUID, so runs
 * share no messages, and removes it at the end. Receive collects the helper's two out values into
 * one array for comparison.
 */
using System;
using System.Diagnostics;
using Xunit;
using dalveLix.CommonLibs;

// Needs the RabbitMQ broker that setup.sh starts; Mono's System.Messaging hands the queues to it.
public class MSMQHelperTests
{
    static string NewName(string job) { return "CommonLibsTests_" + job + "_" + Guid.NewGuid().ToString("N"); }

    static string[] Receive(MSMQHelper queue, long timeOut)
    {
        string id, body;
        queue.Receive(timeOut, out id, out body);
        return new[] { id, body };
    }

    [Fact]
    public void SentMessagesAreReceivedInOrder()
    {
        MSMQHelper queue = new MSMQHelper(NewName("send"));
        queue.Send("1", "第一条 message");
        queue.Send("2", "second");
        // Messages come out in the order they were sent, and a body with Chinese characters is
        // unchanged.
        Assert.Equal(new[] { "1", "第一条 message" }, Receive(queue, 5000));
        Assert.Equal(new[] { "2", "second" }, Receive(queue, 5000));
        queue.Delete();
    }

    [Fact]
    public void AnEmptyQueueGivesEmptyStringsAfterItsTimeout()
    {
        MSMQHelper queue = new MSMQHelper(NewName("empty"));
        Stopwatch watch = Stopwatch.StartNew();
        // An empty queue gives two empty strings rather than null or an exception.
        Assert.Equal(new[] { "", "" }, Receive(queue, 500));
        // The lower bound of 400 ms shows the call really waits for most of the 500 ms timeout.
        Assert.InRange(watch.ElapsedMilliseconds, 400, 5000);
        queue.Delete();
    }

    [Fact]
    public void ClearEmptiesTheQueue()
    {
        MSMQHelper queue = new MSMQHelper(NewName("clear"));
        queue.Send("1", "one");
        queue.Send("2", "two");
        queue.Clear();
        Assert.Equal(new[] { "", "" }, Receive(queue, 500));
        queue.Delete();
    }

    [Fact]
    public void DeleteRemovesTheQueueWithItsMessages()
    {
        string name = NewName("delete");
        MSMQHelper queue = new MSMQHelper(name);
        queue.Send("1", "one");
        queue.Delete();
        // Opening the same name again finds no message, so Delete drops what the queue held.
        Assert.Equal(new[] { "", "" }, Receive(new MSMQHelper(name), 500));
    }
}
