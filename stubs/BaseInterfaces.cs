// Stand-in for the host application's job interfaces that JobEngineBase implements and uses.
using System;

namespace Rendario.Applications.Perseus.Base.Interfaces
{
    public interface IJob
    {
    }

    public interface IJobEngine
    {
    }

    public enum JobState
    {
        Idle,
        Busy,
        Done
    }

    /// <summary>
    /// Raised for a warning during a job; the handler sets CanContinue to let the job go on.
    /// </summary>
    public class WarningEventArgs : EventArgs
    {
        public WarningEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }

        public bool CanContinue { get; set; }
    }
}
