// Stand-in for the CMS host's scheduled jobs: plain, with only the members the add-on calls.
namespace EPiServer.Scheduler
{
    public abstract class ScheduledJobBase
    {
        public event Action<string>? StatusChanged;

        public bool IsStoppable { get; protected set; }

        public abstract string Execute();

        public virtual void Stop() { }

        protected void OnStatusChanged(string statusMessage) => StatusChanged?.Invoke(statusMessage);
    }
}

namespace EPiServer.PlugIn
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ScheduledPlugInAttribute : Attribute
    {
        public string GUID { get; set; } = "";
        public string LanguagePath { get; set; } = "";
        public bool Restartable { get; set; }
        public bool DefaultEnabled { get; set; }
        public DataAbstraction.ScheduledIntervalType IntervalType { get; set; }
        public int IntervalLength { get; set; }
    }
}

namespace EPiServer.DataAbstraction
{
    public enum ScheduledIntervalType
    {
        None,
        Days
    }
}
