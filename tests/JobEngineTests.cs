/*
 * Checks ExampleJobEngine through its events: a normal run, a failing run, a refused job, and each
 * answer to a warning. xUnit makes a new instance for each test, so every test gets its own engine
 * and done event. Each test sets done from an event handler and waits up to five seconds for it,
 * since the run is expected to end on a pool thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Example;
using Rendario.Applications.Perseus.Base.Interfaces;
using Xunit;

namespace Tests
{
    public class JobEngineTests
    {
        private readonly ExampleJobEngine engine = new ExampleJobEngine();
        private readonly ManualResetEventSlim done = new ManualResetEventSlim();

        [Fact]
        public void StartedJobRunsOnPoolThreadAndEndsDone()
        {
            List<JobState> states = new List<JobState>();
            bool onPoolThread = false;
            engine.StateChanged += (sender, e) => states.Add(engine.State);
            engine.Completed += (sender, e) =>
            {
                // Read inside the handler, because only there is the raising thread current.
                onPoolThread = Thread.CurrentThread.IsThreadPoolThread;
                done.Set();
            };
            ExampleJob job = new ExampleJob { Steps = 3 };

            engine.Start(job);

            Assert.True(done.Wait(5000));
            Assert.True(onPoolThread);
            // No Idle entry is expected, only the changes into Busy and then Done.
            Assert.Equal(new[] { JobState.Busy, JobState.Done }, states);
            // Expected to be 1 although the job's own last value is 0.75, so the engine must set
            // it when the job ends.
            Assert.Equal(1, engine.Progress);
            Assert.Equal("Job done", engine.CurrentActivityDescription);
            Assert.Equal(3, job.StepsDone);
        }

        [Fact]
        public void FailingJobRaisesErrorAndEndsDoneWithoutCompleted()
        {
            Exception error = null;
            bool completed = false;
            engine.Error += (sender, e) => error = e.GetException();
            engine.Completed += (sender, e) => completed = true;
            // Waits on StateChanged because Completed is not expected for a failing job.
            engine.StateChanged += (sender, e) => { if (engine.State == JobState.Done) done.Set(); };

            engine.Start(new ExampleJob { Steps = 2, Fail = true });

            Assert.True(done.Wait(5000));
            Assert.IsType<InvalidOperationException>(error);
            Assert.False(completed);
            Assert.Equal(1, engine.Progress);
            Assert.Equal("Job error", engine.CurrentActivityDescription);
        }

        [Fact]
        public void JobOfWrongTypeIsRefused()
        {
            // null is not an ExampleJob, so CanServeJob refuses it.
            Assert.Throws<ArgumentException>(() => engine.Start(null));
            Assert.Equal(JobState.Idle, engine.State);
        }

        [Theory]
        [InlineData(null, 2)]
        [InlineData(true, 2)]
        [InlineData(false, 0)]
        public void WarningLetsJobGoOnUnlessHandlerSaysNo(bool? answer, int stepsDone)
        {
            string warning = null;
            if (answer.HasValue)
                engine.Warning += (sender, e) =>
                {
                    warning = e.Message;
                    e.CanContinue = answer.Value;
                };
            // Completed is waited on in every case, so a job refused at the warning must still
            // complete.
            engine.Completed += (sender, e) => done.Set();
            ExampleJob job = new ExampleJob { Steps = 2, Warning = "Lamp is warming up" };

            engine.Start(job);

            Assert.True(done.Wait(5000));
            Assert.Equal(stepsDone, job.StepsDone);
            // The message is expected to be seen only when a handler was attached.
            Assert.Equal(answer.HasValue ? job.Warning : null, warning);
        }
    }
}
