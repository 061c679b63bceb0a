/*
 * Runs the string cache, the loader, the queued job worker, the TCP link and the bitmap and image
 * caches through small subclasses, real loopback sockets and real bitmaps. The subclasses record
 * what they run (filenames, job ids) under locks, because the classes under test may call them
 * from other threads. Each test then compares those records with an expected order. Waits are
 * bounded to a few seconds, so a hang shows up as a failed assertion instead of a stuck run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Maps.Common.TcpConnection.Factories;
using Maps.Common.Various;
using Rendario.Applications.Common;
using Rendario.Imaging;
using Xunit;

namespace Maps.Common.Tests
{
    public class CachesAndQueuesTests
    {
        /// <summary>
        /// Sizes each string by its character count, with null counting as zero, so the capacity is
        /// a number of characters.
        /// </summary>
        private class TextCache : Cache<string>
        {
            public TextCache(long capacity) : base(capacity) { }

            protected override long GetSize(string val) => val?.Length ?? 0;
        }

        [Fact]
        public void TheCacheEvictsTheLeastRecentlyUsedEntriesPastItsCapacity()
        {
            // With capacity 10 and four-character values, two entries fit (8) and a third (12)
            // forces one eviction.
            var cache = new TextCache(10);
            cache.Add("a", "aaaa");
            // Spaces the calls apart in time so each entry's last use is distinct even if the
            // cache stamps uses with a clock.
            Thread.Sleep(2);
            cache.Add("b", "bbbb");
            Thread.Sleep(2);
            // Reading "a" makes it more recently used than "b", so "b" is the one the next add
            // must evict.
            Assert.Equal("aaaa", cache.Get("a"));
            Thread.Sleep(2);

            cache.Add("c", "cccc");

            Assert.False(cache.Contains("b"));
            Assert.True(cache.Contains("a"));
            Assert.True(cache.Contains("c"));
            // The test expects re-adding "c" with a two-character value to leave room: counted as
            // 2, a(4) + c(2) + d(4) = 10 fits, whereas a size of 4 would give 12 and evict "a",
            // the least recently used.
            cache.Add("c", "cc");
            cache.Add("d", "dddd");
            Assert.True(cache.Contains("a"));
        }

        /// <summary>
        /// Blocks on Gate before recording the filename, so the test can hold loads back while it
        /// queues and removes requests; Gate starts set, so loads run at once until it is reset.
        /// </summary>
        private class SlowLoader : Loader<LoadRequest, string>
        {
            public readonly List<string> Loaded = new List<string>();
            public readonly ManualResetEventSlim Gate = new ManualResetEventSlim(true);

            public SlowLoader(Cache<string> cache) : base(cache) { }

            protected override string Load(LoadRequest request)
            {
                Gate.Wait();
                lock (Loaded) Loaded.Add(request.Filename);
                return "loaded " + request.Filename;
            }
        }

        [Fact]
        public void TheLoaderAnswersFromItsCacheOrLoadsAndDropsRemovedRequests()
        {
            var cache = new TextCache(1000);
            cache.Add("cached", "from cache");
            using (var loader = new SlowLoader(cache))
            {
                var results = new List<string>();
                var second = new ManualResetEventSlim();
                loader.ResultAvailable += (s, e) => { lock (results) results.Add(e.Result); if (e.Request.Filename == "second") second.Set(); };

                loader.AddRequest(new LoadRequest("cached"));
                // Checked with no wait, so a request whose key is already cached is expected to be
                // answered inside AddRequest, from the cache and without calling Load.
                Assert.Equal(new[] { "from cache" }, results);

                // With the gate closed, "first" cannot finish, so "dropped" is still pending when
                // it is removed.
                loader.Gate.Reset();
                var first = new LoadRequest("first");
                var dropped = new LoadRequest("dropped");
                loader.AddRequest(first);
                loader.AddRequest(dropped);
                loader.AddRequest(new LoadRequest("second"));
                loader.RemoveRequest(dropped);
                loader.Gate.Set();

                Assert.True(second.Wait(TimeSpan.FromSeconds(10)));
                // Loaded must hold exactly first and second in request order, which shows the
                // removed request was never loaded.
                Assert.Equal(new[] { "first", "second" }, loader.Loaded);
                // A loaded result is expected to be stored in the cache under the request's
                // filename.
                Assert.Equal("loaded first", cache.Get("first"));
            }
        }

        private class Job : JobBase
        {
            public int Id;
            public int FailuresLeft;
            public bool Throws;
        }

        private class Worker : QueuedJobWorker<Job>
        {
            public readonly List<int> Runs = new List<int>();

            /// <summary>
            /// Returns whether the job is done; the post-decrement compares the old count, so
            /// FailuresLeft = 2 gives false (2), false (1), then true (0), three runs. Throws is
            /// cleared before the throw, so only the first run throws.
            /// </summary>
            protected override bool DoWork(Job job)
            {
                lock (Runs) Runs.Add(job.Id);
                if (job.Throws)
                {
                    job.Throws = false;
                    throw new InvalidOperationException("job failed");
                }
                return job.FailuresLeft-- <= 0;
            }

            public void SuspendWork() => Suspend();

            public void ResumeWork() => Resume();
        }

        [Fact]
        public void AQueuedJobWorkerRunsJobsInOrderAndRetriesFailedOnes()
        {
            using (var worker = new Worker())
            {
                var jobs = new[] { new Job { Id = 1 }, new Job { Id = 2, FailuresLeft = 2 }, new Job { Id = 3 } };
                var dequeued = new List<int>();
                worker.JobDequeued += (s, e) => { lock (dequeued) dequeued.Add(e.Value.Id); };

                worker.EnqueueJobs(jobs);

                foreach (var job in jobs)
                    Assert.True(job.Finished.WaitOne(TimeSpan.FromSeconds(10)));
                worker.Stop();
                // Runs counts every attempt: job 2 is retried until it succeeds, before job 3
                // starts.
                Assert.Equal(new[] { 1, 2, 2, 2, 3 }, worker.Runs);
                // JobDequeued is expected once per job, not once per attempt.
                Assert.Equal(new[] { 1, 2, 3 }, dequeued);
                Assert.False(worker.IsReady());
            }
            using (var suspended = new Worker())
            {
                var job = new Job { Id = 4 };
                suspended.SuspendWork();
                suspended.EnqueueJob(job);
                suspended.ResumeWork();
                Assert.True(job.Finished.WaitOne(TimeSpan.FromSeconds(10)));
                suspended.Stop();
            }
            using (var failing = new Worker())
            {
                // A job that throws ends the thread; the next enqueue starts a new one.
                failing.EnqueueJob(new Job { Id = 5, Throws = true });
                Assert.True(SpinWait.SpinUntil(() => failing.HasTerminated, TimeSpan.FromSeconds(10)));
                var next = new Job { Id = 6 };
                failing.EnqueueJob(next);
                Assert.True(next.Finished.WaitOne(TimeSpan.FromSeconds(10)));
                failing.Stop();
                // Job 5 appears twice before 6: it stays queued after throwing, and the new thread
                // runs it again first, now succeeding since Throws was cleared and FailuresLeft is
                // 0.
                Assert.Equal(new[] { 5, 5, 6 }, failing.Runs);
            }
        }

        [Fact]
        public void TheTcpLinkSendsCommandsReceivesMessagesAndReportsAClosedPort()
        {
            var peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            int peerPort = ((IPEndPoint)peer.LocalEndpoint).Port;
            // ReadToEnd returns only when the link's side ends the stream, so the completed wait
            // below shows SendData ends its connection after the command.
            var received = Task.Run(() =>
            {
                using (var client = peer.AcceptTcpClient())
                using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
                    return reader.ReadToEnd();
            });
            var factory = new TcpConnectionFactory();
            using (var link = factory.CreateTcpConnection("127.0.0.1", peerPort, CancellationToken.None, TimeSpan.FromSeconds(5)))
            {
                link.SendData("MOVE {0} {1}", 3, 4);
                Assert.True(received.Wait(TimeSpan.FromSeconds(10)));
                // The arguments are expected to be formatted into the pattern, with CR LF added.
                Assert.Equal("MOVE 3 4\r\n", received.Result);

                int port = link.StartListening();
                using (var sender = new TcpClient("127.0.0.1", port))
                {
                    var bytes = Encoding.ASCII.GetBytes("DONE");
                    sender.GetStream().Write(bytes, 0, bytes.Length);
                }
                // The sender wrote four ASCII bytes and closed before the link is asked for a
                // message.
                Assert.True(link.TryReceiveMessage(out var message, TimeSpan.FromSeconds(5)));
                Assert.Equal("DONE", message);
                link.StopListening();
            }
            peer.Stop();

            using (var closed = factory.CreateTcpConnection("127.0.0.1", peerPort, CancellationToken.None, TimeSpan.FromMilliseconds(500)))
            {
                // Nothing listens on the stopped peer's port, so within the 500 ms timeout the
                // attempt is expected to fail and leave the link Faulted.
                Assert.False(closed.TryConnection());
                Assert.Equal(TcpConnection.ConnectionState.Faulted, closed.State);
            }
        }

        [Fact]
        public void MemoryLimitedCachesKeepReferencedItemsAndFreeOthersPastTheLimit()
        {
            // Each 10×10 32-bit bitmap is expected to count as its 400 pixel bytes plus 1024, 1424
            // in all, so the cache holds exactly two.
            var bitmapSize = 10 * 10 * 4 + 1024;
            using (var cache = new PerseusBitmapCache(2 * bitmapSize))
            {
                var first = new Bitmap(10, 10, PixelFormat.Format32bppArgb);
                var second = new Bitmap(10, 10, PixelFormat.Format32bppArgb);
                cache.Add("first", first);
                var held = cache.Get("first");
                cache.Add("second", second);
                Assert.Equal(2 * bitmapSize, cache.CurrentCacheSize);

                Thread.Sleep(5);
                // GetFreeItem is expected to pass over "first", which is referenced, hand back the
                // unreferenced "second" itself, and take it out of the cache.
                Assert.Same(second, cache.GetFreeItem(b => true, TimeSpan.Zero));
                Assert.False(cache.IsCached("second"));

                cache.Add("third", new Bitmap(10, 10, PixelFormat.Format32bppArgb));
                // "third" fits beside "first", but "fourth" goes past 2 × 1424 and evicts "first",
                // the least recently used.
                cache.Add("fourth", new Bitmap(10, 10, PixelFormat.Format32bppArgb));
                Assert.False(cache.IsCached("first"));
                // The evicted bitmap stays usable while the held reference lives; disposing that
                // last reference disposes it, and reading Width from a disposed Bitmap throws
                // ArgumentException.
                Assert.Equal(10, held.Resource.Width);
                held.Dispose();
                Assert.Throws<ArgumentException>(() => first.Width);
                // 100 × 100 × 4 + 1024 = 41024 bytes exceeds the whole 2848-byte capacity, so Add
                // refuses it.
                Assert.False(cache.Add("huge", new Bitmap(100, 100, PixelFormat.Format32bppArgb)));

                // The invalid mark follows its bitmap when two keys swap.
                cache.Invalidate("third");
                Assert.True(cache.Swap("third", "fourth"));
                Assert.True(cache.IsInvalid("fourth"));
                Assert.False(cache.IsInvalid("third"));
            }

            using (var rawCache = new RawImageCache(3000))
            {
                rawCache.Add("a", new RawImage(10, 10, RawImage.Encoding.UInteger, 16, RawImage.Access.ReadWrite));
                // 10 rows of 20 bytes plus the same 1024 give 1224, within the 3000 limit.
                Assert.Equal(10 * 20 + 1024, rawCache.CurrentCacheSize);
            }
        }
    }
}
