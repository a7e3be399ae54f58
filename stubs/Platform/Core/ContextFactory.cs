// Stand-in support: builds the Context that the application server would hand to a service, from the settings.
using System.Globalization;

namespace Kingdee.BOS.Stubs
{
    public static class ContextFactory
    {
        public static Context FromSettings()
        {
            string logConnection = Settings.Get("LogConnection");
            return Create(Settings.Get("BizConnection"), string.IsNullOrEmpty(logConnection) ? null : logConnection);
        }

        public static Context Create(string bizConnection, string logConnection)
        {
            Context ctx = NewContext(bizConnection);
            if (logConnection != null) ctx.LogDBContext = NewContext(logConnection);
            return ctx;
        }

        private static Context NewContext(string connection)
        {
            return new Context
            {
                ConnectionString = connection,
                DBId = Settings.Get("DBId", "kd_biz"),
                UserId = Settings.Get("UserId", 100001L),
                UserName = Settings.Get("UserName", "administrator"),
                UserLocale = new CultureInfo(Settings.Get("LCID", 2052)),
                TenantId = Settings.Get("TenantId", ""),
                DataCenterName = Settings.Get("DataCenterName", Settings.Get("DBId", "kd_biz")),
                DataCenterNumber = Settings.Get("DataCenterNumber", ""),
                CurrentOrganizationInfo = new OrganizationInfo { ID = Settings.Get("OrgId", 1L), Name = Settings.Get("OrgName", "") },
                ClientInfo = Settings.Get<ClientInfo>("ClientInfo", null)
            };
        }
    }
}
