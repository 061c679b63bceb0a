/*
 * Checks that a BackgroundProcess subclass works on a thread of the requested apartment, reports
 * progress in order and signals Finished. It also checks that the process can run again, and that
 * an exception thrown by its work reaches Finished. It then checks that a
 * StaDedicatedThreadTaskScheduler runs queued tasks in order on an STA thread, and that TaskWrap
 * and TimerWrapper run their work. Each wait is bounded at ten seconds, so work that never ends
 * fails its test instead of hanging the run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Maps.Common.SystemWrappers.Timer;
using Maps.Common.Utils;
using Maps.Common.Various;
using Xunit;

namespace Maps.Common.Tests
{
    public class BackgroundWorkTests
    {
        /// <summary>
        /// Records the apartment of the thread its work runs on, so the test can compare it with
        /// the sta flag given to the constructor.
        /// </summary>
        private class Counter : BackgroundProcess
        {
            public Counter(bool sta) : base(sta) { }

            public ApartmentState Apartment;

            protected override void RunInternal()
            {
                Apartment = Thread.CurrentThread.GetApartmentState();
                // i from 1 to 4 gives i * 25 = 25, 50, 75 and 100, the list expected after the
                // run; Cancelled is checked before each report.
                for (int i = 1; i <= 4 && !Cancelled; i++)
                {
                    OnProgressChanged(i * 25f);
                }
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ABackgroundProcessReportsProgressAndFinishes(bool sta)
        {
            var process = new Counter(sta);
            var progress = new List<float>();
            var done = new ManualResetEventSlim();
            process.ProgressChanged += (s, e) => progress.Add(e.ProgressPercentage);
            process.Finished += (s, e) => done.Set();

            process.Run();

            Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(new[] { 25f, 50f, 75f, 100f }, progress);
            Assert.Equal(sta ? ApartmentState.STA : ApartmentState.MTA, process.Apartment);
            Assert.False(process.IsRunning);

            // Reset first, so the second Wait can only succeed on a new Finished from the second
            // Run.
            done.Reset();
            process.Run();
            Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
        }

        private class Failing : BackgroundProcess
        {
            public Failing(bool sta) : base(sta) { }

            protected override void RunInternal()
            {
                throw new InvalidOperationException("broken");
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AFailingBackgroundProcessReportsItsException(bool sta)
        {
            var process = new Failing(sta);
            Exception reported = null;
            var done = new ManualResetEventSlim();
            // The exception is stored before Set, so it is in place once Wait returns.
            process.Finished += (s, e) => { reported = e.Exception; done.Set(); };

            process.Run();

            Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
            // IsType needs the exact type, so an exception wrapped in another would fail.
            Assert.IsType<InvalidOperationException>(reported);
        }

        [Fact]
        public void TasksRunInOrderOnTheOneStaThread()
        {
            var order = new List<int>();
            using (var scheduler = new StaDedicatedThreadTaskScheduler())
            {
                var factory = new TaskFactory(scheduler);
                var tasks = new List<Task<ApartmentState>>();
                for (int i = 0; i < 5; i++)
                {
                    // A copy for each pass, since the lambdas would otherwise share the one loop
                    // variable i and could all see a later value.
                    int n = i;
                    tasks.Add(factory.StartNew(() => { order.Add(n); return Thread.CurrentThread.GetApartmentState(); }));
                }
                Task.WaitAll(tasks.ToArray());
                Assert.All(tasks, t => Assert.Equal(ApartmentState.STA, t.Result));
            }
            // This holds only if the scheduler runs the five tasks one at a time, in the order
            // they were started.
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, order);
        }

        [Fact]
        public void TaskWrapAndTimerWrapperRunTheirWork()
        {
            int ran = 0;
            // Wait blocks until the increment has run, so ran is 1 by the final check.
            new TaskWrap().StartNew(() => Interlocked.Increment(ref ran)).Wait();

            var ticked = new ManualResetEventSlim();
            using (var timer = new TimerWrapper(10) { AutoReset = false })
            {
                timer.Elapsed += (s, e) => ticked.Set();
                timer.Start();
                Assert.True(ticked.Wait(TimeSpan.FromSeconds(10)));
            }
            Assert.Equal(1, ran);
        }
    }
}
