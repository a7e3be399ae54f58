// Stand-in for the platform's Context: the session of one user on one database.
using System.Globalization;

namespace Kingdee.BOS
{
    public enum DatabaseType
    {
        MSSQL = 1, MSSqlServer = 1, MS_SQL_Server = 1,
        Oracle = 2, Oracle9 = 2, Oracle10 = 2,
        DB = 3, DB2 = 3,
        DM = 4,
        KINGBASE = 5, KINGBASEDB = 5, KingbaseR = 5, KingbaseR6 = 5,
        HighGo = 6,
        PostgreSQL = 100
    }

    public enum ClientType { Silverlight, Html, WPF, Mobile, WebApi, Background }

    public class ClientInfo
    {
        public bool IsDefaultInfo { get; set; }
        public string IpAddress { get; set; }
        public string MacAddress { get; set; }
        public string HostName { get; set; }
    }

    public class LightAppContext
    {
        public string DeviceId { get; set; }
    }

    public class OrganizationInfo
    {
        public long ID { get; set; }
        public string Name { get; set; }
    }

    public partial class Context
    {
        public enum DataBaseCategory { Normal, ProductLearning }

        public Context()
        {
            DatabaseType = DatabaseType.PostgreSQL;
            UserLocale = new CultureInfo(2052);
            ClientType = ClientType.Background;
        }

        /// <summary>Stand-in only: the Npgsql connection string of this Context's database.</summary>
        public string ConnectionString { get; set; }

        public DatabaseType DatabaseType { get; set; }
        public DataBaseCategory DatabaseCategory { get; set; }
        public Context LogDBContext { get; set; }
        public string DBId { get; set; }
        public long UserId { get; set; }
        public string UserName { get; set; }
        public CultureInfo UserLocale { get; set; }
        public ClientInfo ClientInfo { get; set; }
        public ClientType ClientType { get; set; }
        public LightAppContext LightApp { get; set; }
        public OrganizationInfo CurrentOrganizationInfo { get; set; }
        public string TenantId { get; set; }
        public string CustomName { get; set; }
        public string DataCenterName { get; set; }
        public string DataCenterNumber { get; set; }
        public string FullClientIP { get; set; }
        public string IpAddress { get; set; }
        public string GateWayIp { get; set; }
        public string ComputerName { get; set; }
        public string KDPassportId { get; set; }
        public string DisplayVersion { get; set; }
    }

    public class KDException : System.Exception
    {
        public KDException(string code, string message) : base(message) { Code = code; }
        public KDException(string code, string message, System.Exception inner) : base(message, inner) { Code = code; }
        public string Code { get; private set; }
    }
}
