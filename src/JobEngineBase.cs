/*
 * Runs one job at a time on a thread-pool thread and reports its course through change events.
 * Start checks the job with CanServeJob, resets Progress, stores the job and sets State to Busy.
 * It then queues a worker that calls the subclass's AcquireCurrentJob, which reports progress and
 * text through the protected setters and may ask listeners whether to go on through OnWarning.
 * When that work returns or throws, the worker finishes the job, raises Completed or Error and
 * clears CurrentJob, all on the worker thread.
 */
using System;
using Rendario.Applications.Perseus.Base.Interfaces;

namespace Rendario.Applications.Perseus.Common.Manager
{
	public abstract class JobEngineBase : IJobEngine
	{
		private IJob currentJob;
		private bool canStart;
		private JobState jobState;
		private double progress;
		private string currentActivityDescription;

		public abstract Guid EngineGuid { get; }

		protected abstract void AcquireCurrentJob();

		/// <summary>
		/// Initializes a new instance of the <see cref="JobEngineBase"/> class.
		/// </summary>
		protected JobEngineBase()
		{
		}

		public IJob CurrentJob
		{
			get { return currentJob; }
		}

		#region IJobEngine Members

		public bool CanStart
		{
			get { return canStart; }
			protected set
			{
				// Each change-notifying property here raises its event only when the value
				// actually differs; assigning the same value is silent.
				if (canStart != value)
				{
					canStart = value;
					OnCanStartChanged();
				}
			}
		}

		public event EventHandler CanStartChanged;

		private void OnCanStartChanged()
		{
			EventHandler handler = CanStartChanged;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		public void Start(IJob job)
		{
			if (!CanServeJob(job))
				throw new ArgumentException("Wrong job type.");

			// Resetting here means a repeat run whose last Progress was 1 raises ProgressChanged
			// for the drop to 0.
			Progress = 0.0;

			currentJob = job;
			State = JobState.Busy;
			// Returns at once; the work runs through the private AcquireCurrentJob(object)
			// overload, which matches the WaitCallback signature.
			System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(AcquireCurrentJob));
		}

		public abstract bool CanServeJob(IJob job);

		public abstract bool SupportsStop { get;}
		/// <summary>
		/// Throws unless a subclass overrides it; callers can check SupportsStop first.
		/// </summary>
		public virtual void Stop()
		{ 
			throw new NotSupportedException();
		}

		public JobState State
		{
			get { return jobState; }
			private set
			{
				if (value != jobState)
				{
					jobState = value;
					OnStateChanged();
				}
			}
		}

		public event EventHandler StateChanged;

		private void OnStateChanged()
		{
			EventHandler handler = StateChanged;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		public double Progress
		{
			get { return progress; }
			protected set
			{
				if (progress != value)
				{
					progress = value;
					OnProgressChanged();
				}
			}
		}

		public event EventHandler ProgressChanged;

		private void OnProgressChanged()
		{
			EventHandler handler = ProgressChanged;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		public event EventHandler Stopped;

		private void OnStopped()
		{
			EventHandler handler = Stopped;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		public event EventHandler Completed;

		private void OnCompleted()
		{
			EventHandler handler = Completed;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		public string CurrentActivityDescription
		{
			get { return currentActivityDescription; }
			protected set
			{
				if (currentActivityDescription != value)
				{
					currentActivityDescription = value;
					OnCurrentActivityDescriptionChanged();
				}
			}
		}

		public event EventHandler CurrentActivityDescriptionChanged;

		private void OnCurrentActivityDescriptionChanged()
		{
			EventHandler handler = CurrentActivityDescriptionChanged;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		public event EventHandler<WarningEventArgs> Warning;

		/// <summary>
		/// With no subscriber the job may go on; otherwise the handler decides by setting
		/// CanContinue on the arguments it receives.
		/// </summary>
		protected void OnWarning(string warningMessage, out bool canContinue)
		{
			EventHandler<WarningEventArgs> handler = Warning;
			if (handler != null)
			{
				WarningEventArgs warnArgs = new WarningEventArgs(warningMessage);
				handler(this, warnArgs);
				canContinue = warnArgs.CanContinue;
			}
			else
				canContinue = true;
		}

		public event EventHandler<System.IO.ErrorEventArgs> Error;

		private void OnError(Exception ex)
		{
			EventHandler<System.IO.ErrorEventArgs> handler = Error;
			if (handler != null)
				handler(this, new System.IO.ErrorEventArgs(ex));
		}

		private void AcquireCurrentJob(object o)
		{
			try
			{
				AcquireCurrentJob();
				Progress = 1;
				State = JobState.Done;
				CurrentActivityDescription = "Job done";
				OnCompleted();
			}
			catch (Exception ex)
			{
				// On failure Error is raised before State becomes Done, so StateChanged listeners
				// see Done only after Error handlers ran; on success the order is Progress, State,
				// description, then Completed.
				Logging.Log.WriteException("Exception while acquiring preview image", "InternalError", "PreviewJobEngineBase", ex);
				Progress = 1;
				CurrentActivityDescription = "Job error";
				OnError(ex);
				State = JobState.Done;
			}
			// Cleared last, so handlers of Completed, Error and StateChanged can still read
			// CurrentJob.
			currentJob = null;
		}

		#endregion
	}
}
