// Stand-in for the platform services that the operation-log service calls: the time service, paths, the
// simple-passport and light-app services, the log object type of a form, and organisation names (contract only).
using System;
using System.IO;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Stubs;

namespace Kingdee.BOS.Contracts
{
    public partial interface ITimeService
    {
        DateTime GetSystemDateTime(Context ctx);
    }

    /// <summary>The server's clock (the stand-in server runs on this machine).</summary>
    public partial class TimeService : ITimeService
    {
        public DateTime GetSystemDateTime(Context ctx) { return DateTime.Now; }
    }

    public partial interface ISimplePassportService
    {
        void DeleteSimpleUrlInfo(Context ctx);
        void ClearSimpleEntityInfo(Context ctx);
    }

    public partial interface ILightAppService
    {
        void ClearLogInfo(Context ctx);
    }

    /// <summary>The simple-passport store is no part of this project: nothing is kept, so there is nothing to clear.</summary>
    public partial class SimplePassportService : ISimplePassportService
    {
        public void DeleteSimpleUrlInfo(Context ctx) { Kingdee.BOS.Log.Logger.Debug("SimplePassport", "DeleteSimpleUrlInfo: nothing kept"); }
        public void ClearSimpleEntityInfo(Context ctx) { Kingdee.BOS.Log.Logger.Debug("SimplePassport", "ClearSimpleEntityInfo: nothing kept"); }
    }

    /// <summary>The light-app login log is no part of this project: nothing is kept, so there is nothing to clear.</summary>
    public partial class LightAppService : ILightAppService
    {
        public void ClearLogInfo(Context ctx) { Kingdee.BOS.Log.Logger.Debug("LightApp", "ClearLogInfo: nothing kept"); }
    }

    public static partial class ServiceFactory
    {
        public static ISimplePassportService GetSimplePassportService() { return Registry.Resolve<ISimplePassportService>(); }
        public static ILightAppService GetLightAppService(string name) { return Registry.Resolve<ILightAppService>(); }
    }

    public partial interface IMetaDataService
    {
        /// <summary>The object type id that the log rows carry for a form id.</summary>
        string GetLogObjectTypeId(Context ctx, string formId);
    }

    public partial interface IOrganizationService
    {
        LocaleValue GetOrgNameById(Context ctx, long orgId);
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static partial class TimeServiceHelper
    {
        /// <summary>The time in the user's zone: the server's clock here.</summary>
        public static DateTime GetUserDateTime(Context ctx) { return DateTime.Now; }
    }
}

namespace Kingdee.BOS.Stubs
{
    public partial class MetaDataService
    {
        /// <summary>The form id itself: the log rows carry the form id as their object type.</summary>
        public string GetLogObjectTypeId(Context ctx, string formId) { return formId; }
    }
}

namespace Kingdee.BOS.Util
{
    public static partial class PathUtils
    {
        /// <summary>The server's physical path for a virtual path and folder: under the setting WebSitePath
        /// (default: the program's folder).</summary>
        public static string GetPhysicalPath(string virtualPath, string dirName)
        {
            string root = Settings.Get("WebSitePath", AppDomain.CurrentDomain.BaseDirectory);
            return Path.Combine(Path.GetFullPath(root), virtualPath ?? string.Empty, dirName ?? string.Empty);
        }
    }

    public static partial class CultureInfoUtils
    {
        public static void SetCurrentLanguage(Context ctx)
        {
            System.Threading.Thread.CurrentThread.CurrentUICulture = ctx.UserLocale;
        }
    }
}
