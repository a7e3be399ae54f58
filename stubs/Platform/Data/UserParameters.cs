// Stand-in for the platform's user-parameter store: IUserParameterService, its implementation UserParameterService and
// UserParamterServiceHelper. The values are kept in the business database (table T_BAS_USERPARAMETER, src/schema.sql).
using System.Collections.Generic;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Contracts
{
    public interface IUserParameterService
    {
        string Load(Context ctx, string parameterObjectId, long userId, string formId);
        void Save(Context ctx, string parameterObjectId, long userId, string value);
        void Save(Context ctx, string parameterObjectId, long userId, string value, string formId, bool isSync);
    }
}

namespace Kingdee.BOS.App.Core
{
    public partial class UserParameterService : Kingdee.BOS.Contracts.IUserParameterService
    {
        /// <summary>The stored value, or "" when nothing is stored.</summary>
        public string Load(Context ctx, string parameterObjectId, long userId, string formId)
        {
            string value = DBUtils.ExecuteScalar<string>(ctx,
                "SELECT FPARAMETERS FROM T_BAS_USERPARAMETER WHERE FPARAMETEROBJID=@OBJID AND FUSERID=@USERID AND FFORMID=@FORMID",
                null, Params(parameterObjectId, userId, formId));
            return value ?? "";
        }

        public void Save(Context ctx, string parameterObjectId, long userId, string value)
        {
            Save(ctx, parameterObjectId, userId, value, "", true);
        }

        public void Save(Context ctx, string parameterObjectId, long userId, string value, string formId, bool isSync)
        {
            List<SqlParam> ps = new List<SqlParam>(Params(parameterObjectId, userId, formId));
            ps.Add(new SqlParam("@VALUE", KDDbType.String, value));
            DBUtils.Execute(ctx, "/*dialect*/ INSERT INTO T_BAS_USERPARAMETER (FPARAMETEROBJID, FUSERID, FFORMID, FPARAMETERS) "
                + "VALUES (@OBJID, @USERID, @FORMID, @VALUE) ON CONFLICT (FPARAMETEROBJID, FUSERID, FFORMID) DO UPDATE SET FPARAMETERS = EXCLUDED.FPARAMETERS", ps);
        }

        /// <summary>Rows (FUserId, FPARAMETERS) stored under the given parameter keys.</summary>
        public DynamicObjectCollection QueryParametersByKey(Context ctx, List<string> keys)
        {
            return DBUtils.ExecuteDynamicObject(ctx,
                "/*dialect*/ SELECT CAST(FUSERID AS int) AS FUserId, FPARAMETERS FROM T_BAS_USERPARAMETER WHERE FPARAMETEROBJID = ANY(@KEYS) ORDER BY FUSERID",
                null, null, System.Data.CommandType.Text, new SqlParam("@KEYS", KDDbType.String, (keys ?? new List<string>()).ToArray()));
        }

        private static SqlParam[] Params(string parameterObjectId, long userId, string formId)
        {
            return new[]
            {
                new SqlParam("@OBJID", KDDbType.String, parameterObjectId),
                new SqlParam("@USERID", KDDbType.Int64, userId),
                new SqlParam("@FORMID", KDDbType.String, formId ?? "")
            };
        }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static partial class UserParamterServiceHelper
    {
        public static string Load(Context ctx, string parameterObjectId, long userId, string formId)
        {
            return Kingdee.BOS.App.ServiceHelper.GetService<Kingdee.BOS.Contracts.IUserParameterService>().Load(ctx, parameterObjectId, userId, formId);
        }

        public static void Save(Context ctx, string parameterObjectId, long userId, string value, string formId, bool isSync)
        {
            Kingdee.BOS.App.ServiceHelper.GetService<Kingdee.BOS.Contracts.IUserParameterService>().Save(ctx, parameterObjectId, userId, value, formId, isSync);
        }
    }
}
