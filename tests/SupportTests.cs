/*
 * Checks that PCQueue hands items in order to one worker thread other than the caller, and that a
 * bounded PCQueue refuses TryEnqueue when full. It also checks the weather sensor's text for a
 * present and an absent sensor, and that SkuKey survives a JSON round trip unchanged.
 */
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class SupportTests
    {
        [Fact]
        public void QueueHandsItemsInOrderToItsWorker()
        {
            // Only the worker writes seen and threads; the test reads them after done.Wait, which
            // orders those reads after the writes.
            var seen = new List<int>();
            var done = new ManualResetEventSlim();
            var caller = Thread.CurrentThread;
            var threads = new HashSet<Thread>();
            using var queue = new PCQueue<int>("test");
            queue.onDequeued = item =>
            {
                seen.Add(item);
                threads.Add(Thread.CurrentThread);
                if (item == 3) done.Set();
            };
            queue.Enqueue(1);
            queue.Enqueue(2);
            queue.Enqueue(3);

            Assert.True(done.Wait(5000));
            Assert.Equal(new[] { 1, 2, 3 }, seen);
            // One thread for all three items, and not the caller's.
            Assert.Single(threads);
            Assert.DoesNotContain(caller, threads);
        }

        [Fact]
        public void TryEnqueueRefusesWhenFull()
        {
            var taken = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            // The third argument bounds the queue at one item.
            using var queue = new PCQueue<int>("full", ThreadPriority.Normal, 1);
            // The worker holds each item until release is set, which keeps a taken item from
            // finishing.
            queue.onDequeued = item => { taken.Set(); release.Wait(5000); };

            Assert.True(queue.TryEnqueue(1));
            // Waiting until item 1 has been taken empties the queue; without this, 2 could be
            // refused too.
            Assert.True(taken.Wait(5000));
            Assert.True(queue.TryEnqueue(2));
            // Item 1 is held by the worker, item 2 fills the one slot, so item 3 is refused.
            Assert.False(queue.TryEnqueue(3));
            // Releasing lets the worker finish before the queue is disposed.
            release.Set();
        }

        [Fact]
        public void WeatherSensorTellsPresentFromAbsent()
        {
            var sensor = new SOLNOTECWeatherSensor { id = "1", name = "Roof", temperature = 21.04, isPresent = true };
            // The temperature prints with one decimal, so 21.04 shows as 21.0, and the unset
            // humidity shows as -1.
            Assert.Equal("ID 1, Name Roof, Kind temperature , Temperature 21.0, Humidity -1, Value 0, IsWet False", sensor.ToString());
            sensor.isPresent = false;
            // Only the text after the kind changes when the sensor is absent.
            Assert.Equal("ID 1, Name Roof, Kind temperature NOT PRESENT, Temperature 21.0, Humidity -1, Value 0, IsWet False", sensor.ToString());
        }

        [Fact]
        public void SkuKeyGoesThroughJson()
        {
            var text = "{\"sku\":\"S1\",\"key\":\"K\",\"id\":\"7\",\"version\":\"2\",\"bundle\":\"B\",\"isEntry\":true}";
            var key = JsonConvert.DeserializeObject<SkuKey>(text);
            Assert.Equal("S1", key.sku);
            Assert.True(key.isEntry);
            // The serialized text equals the input exactly, so the property names and their order
            // match it and no extra property is written.
            Assert.Equal(text, JsonConvert.SerializeObject(key));
        }
    }
}
