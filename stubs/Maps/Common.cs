// Stand-in for the host application's framework (Maps.Common.*): the service container, the log,
// colour utilities and the job director. Plain: it holds what the host's part puts in and records
// what the plug-in hands it.
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace Maps.Common.Services.ServiceContainer
{
    public interface IServiceFactory
    {
        T GetService<T>();
    }

    /// <summary>A container that the host's part fills; GetService returns what was put in, or null.</summary>
    public class ServiceFactory : IServiceFactory
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public ServiceFactory Add<T>(T service)
        {
            services[typeof(T)] = service;
            return this;
        }

        public T GetService<T>()
        {
            object service;
            return services.TryGetValue(typeof(T), out service) ? (T)service : default(T);
        }
    }
}

namespace Maps.Common.Services
{
    using Maps.Common.Services.ServiceContainer;

    /// <summary>Static access to the host's container, which the host's part sets.</summary>
    public static class MapsServices
    {
        public static IServiceFactory Factory { get; set; }

        public static T GetService<T>() => Factory.GetService<T>();
    }
}

namespace Maps.Common.Utils.Logging
{
    public static class LogEntryCategory
    {
        public const string InternalError = "InternalError";
    }

    public static class Log
    {
        public static void WriteException(string message, string category, string source, Exception exception)
        {
            Console.Error.WriteLine("[{0}] {1}: {2} ({3})", category, source, message, exception?.Message);
        }
    }
}

namespace Maps.Common.Various
{
    public static class ColorUtilities
    {
        /// <summary>Black text on light colours, white text on dark ones.</summary>
        public static Color DetermineTextColor(Color background)
        {
            var luminance = 0.299 * background.R + 0.587 * background.G + 0.114 * background.B;
            return luminance > 128 ? Colors.Black : Colors.White;
        }
    }
}

namespace Maps.Common.PerseusBase
{
    public interface IJob
    {
    }

    public enum JobState
    {
        Idle,
        Running
    }

    public interface IJobDirector
    {
        JobState State { get; }

        event EventHandler StateChanged;

        event EventHandler QueuedJobsChanged;

        event EventHandler CurrentJobChanged;

        void PreemptJob(IJob job);

        bool CanPreemptJob();

        bool CanQueueJob(IJob job);
    }

    /// <summary>Keeps the jobs it is handed, a preempted one first; it runs none of them.</summary>
    public class JobDirector : IJobDirector
    {
        private JobState state = JobState.Idle;

        public List<IJob> QueuedJobs { get; } = new List<IJob>();

        public JobState State
        {
            get { return state; }
            set
            {
                state = value;
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler StateChanged;

        public event EventHandler QueuedJobsChanged;

        public event EventHandler CurrentJobChanged { add { } remove { } }

        public void PreemptJob(IJob job)
        {
            QueuedJobs.Insert(0, job);
            QueuedJobsChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool CanPreemptJob() => State == JobState.Idle;

        public bool CanQueueJob(IJob job) => State == JobState.Idle;
    }
}
