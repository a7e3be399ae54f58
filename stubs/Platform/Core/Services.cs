// Stand-in for the platform's service registry (ServiceHelper, ServiceFactory): a service interface resolves to
// the class that implements it, in the log-service assembly first, then in this stand-in library.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using Kingdee.BOS.Contracts;

namespace Kingdee.BOS.Stubs
{
    public static class Registry
    {
        private static readonly ConcurrentDictionary<Type, object> services = new ConcurrentDictionary<Type, object>();

        /// <summary>Tests and the host may put an instance in place of the one found.</summary>
        public static void Set<T>(T instance) { services[typeof(T)] = instance; }

        public static void Reset() { services.Clear(); }

        public static T Resolve<T>()
        {
            return (T)services.GetOrAdd(typeof(T), Create);
        }

        private static object Create(Type contract)
        {
            Assembly own = typeof(Registry).Assembly;
            Assembly logService = null;
            try { logService = Assembly.Load("Kingdee.BOS.App.LogService"); } catch (Exception) { }
            foreach (Assembly asm in new[] { logService, own })
            {
                if (asm == null) continue;
                Type impl = asm.GetTypes().FirstOrDefault(t => contract.IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface
                    && t.GetConstructor(Type.EmptyTypes) != null);
                if (impl != null) return Activator.CreateInstance(impl);
            }
            throw new NotSupportedException("No implementation of " + contract.FullName + " in the stand-in");
        }
    }
}

namespace Kingdee.BOS.App
{
    public static partial class ServiceHelper
    {
        public static T GetService<T>() { return Kingdee.BOS.Stubs.Registry.Resolve<T>(); }
    }
}

namespace Kingdee.BOS.Contracts
{
    public static partial class ServiceFactory
    {
        public static T GetService<T>(Context ctx) { return Kingdee.BOS.Stubs.Registry.Resolve<T>(); }
    }

    public interface IScheduleService
    {
        void Run(Context ctx, Kingdee.BOS.Core.Schedule schedule);
    }
}

namespace Kingdee.BOS.Core
{
    public partial class Schedule
    {
        public string ParameterFormId { get; set; }
    }
}

namespace Kingdee.BOS.App.Core.ScheduleService
{
    public interface IAsyncService
    {
        void Excute(Context ctx, object arg);
        string GetDataInfo(object arg);
    }
}
