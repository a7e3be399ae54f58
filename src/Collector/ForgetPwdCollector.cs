/*
 * Reads forgot-password statistic rows from T_BAS_FORGETPWDSTATISTIC and turns them into
 * UserBehavior payloads tagged SafeConfirm. CollectInBackground looks up the product instance code
 * and a registration code, runs the query, and groups the rows by their FSTCTIME text. It then
 * hands each group to AppendUserBehavior, which packs the rows into JSON payloads, and finally
 * deletes the rows it read. CollectDirectly adds nothing and AdjustContent returns null, so every
 * behavior here comes from the background path.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS.VerificationHelper;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.App.LogService.Collector
{
    public class ForgetPwdCollector : IInfoCollector
    {
        public InfoCollectorEnum InfoCollector => InfoCollectorEnum.SafeConfirm;

        public bool IsCollectByManager => false;

        /// <summary>
        /// Returns null for any content it is given.
        /// </summary>
        public object AdjustContent(object content)
        {
            return null;
        }

        /// <summary>
        /// Adds nothing to the list; behaviors come only from CollectInBackground.
        /// </summary>
        public void CollectDirectly(Context ctx, List<UserBehavior> behaviors)
        {
        }

        public List<UserBehavior> CollectInBackground(
          Context ctx,
          List<CollectorConfig> configs)
        {
            List<UserBehavior> userBehaviors = new List<UserBehavior>();
            ProductModelContainer productModelContainer = ProductModelContainerFactory.TryGetCurrent(ctx);
            bool isPublicCloud = productModelContainer.KDProduct.IsPublicCloud;
            string prod_inst_code = productModelContainer.KDProduct.K3CloudProductInstanceID;
            IDataCenterService service = ServiceHelper.GetService<IDataCenterService>();
            string prod_reg_code = string.Empty;
            // On public cloud the tenant id is used as the registration code; otherwise the code
            // is fetched from the data center service.
            prod_reg_code = isPublicCloud ? ctx.TenantId : service.GetUserRegistrationCode(ctx, false);
            IDBService dbService = ServiceFactory.GetDBService(ctx);
            // Reads at most 540000 rows in FID order; the delete below takes no row past the
            // largest FID read here.
            string sqlcom = @"select top 540000 FID, FUSERID, FCLIENTTYPE, FSENDMETHOR, FISRESETPWD, FSTCTIME from T_BAS_FORGETPWDSTATISTIC order by FID asc";
            var rows = dbService.ExecuteDynamicObject(ctx, sqlcom, (IDataEntityType)null, (IDictionary<string, System.Type>)null, CommandType.Text);
            // Rows whose FSTCTIME values print as the same string share one group, and that string
            // becomes the stcdate of the group's payloads.
            var groups = rows.GroupBy(d => d["FSTCTIME"].ToString());
            foreach(var group in groups)
            {
                AppendUserBehavior(prod_inst_code, prod_reg_code, group, ref userBehaviors);
            }
            // Runs only after every group is packed, so if building a payload throws, no rows are
            // deleted.
            CollectorHelper.DeleteReadRows(ctx, "T_BAS_FORGETPWDSTATISTIC", rows);
            return userBehaviors;
        }
        
        /// <summary>
        /// Splits one group into payloads of up to 50 rows. For example, 120 rows give payloads of
        /// 50, 50 and 20, and each payload repeats the registration code, the instance code and the
        /// group key.
        /// </summary>
        private void AppendUserBehavior(string prod_inst_code, string regCode, IGrouping<object, DynamicObject> group, ref List<UserBehavior> userBehaviors)
        {
            int rowCount = 0;
            JSONArray jsonArrayRows = new JSONArray();
            foreach (DynamicObject dynamicObject in group)
            {
                ++rowCount;
                JSONObject jsonObjectRows = new JSONObject();
                jsonObjectRows.Add("userid", Convert.ToInt64(dynamicObject["FUSERID"]));
                jsonObjectRows.Add("clienttype", Convert.ToInt32(dynamicObject["FCLIENTTYPE"]));
                // A null send method or reset flag is stored as an empty string rather than passed
                // to Convert.
                jsonObjectRows.Add("sendmethor", dynamicObject["FSENDMETHOR"] == null ? "" : Convert.ToString(dynamicObject["FSENDMETHOR"]));
                jsonObjectRows.Add("isresetpwd", dynamicObject["FISRESETPWD"] == null ? "" : Convert.ToString(dynamicObject["FISRESETPWD"]));
                jsonObjectRows.Add("stctime", Convert.ToString(dynamicObject["FSTCTime"]));
                jsonArrayRows.Add(jsonObjectRows);
                // Every 50th row closes a payload. The array is replaced afterwards so the rows
                // already sent are not added to again.
                if (rowCount % 50 == 0)
                {
                    JSONObject jsonobject_groups = new JSONObject();
                    jsonobject_groups.Add("productregno", regCode);
                    jsonobject_groups.Add("prodinstcode", prod_inst_code);
                    jsonobject_groups.Add("stcdate", group.Key);
                    jsonobject_groups.Add("contents", jsonArrayRows);
                    userBehaviors.Add(new UserBehavior()
                    {
                        InfoCollector = InfoCollectorEnum.SafeConfirm,
                        Content = jsonobject_groups.ToJSONString()
                    });
                    jsonArrayRows = new JSONArray();
                }
            }
            // Sends the leftover rows. When the group size is a multiple of 50 this branch is
            // skipped, so no empty payload is added.
            if (jsonArrayRows.Count > 0)
            {
                JSONObject jsonobject_groups = new JSONObject();
                jsonobject_groups.Add("productregno", regCode);
                jsonobject_groups.Add("prodinstcode", prod_inst_code);
                jsonobject_groups.Add("stcdate", group.Key);
                jsonobject_groups.Add("contents", jsonArrayRows);
                userBehaviors.Add(new UserBehavior()
                {
                    InfoCollector = InfoCollectorEnum.SafeConfirm,
                    Content = jsonobject_groups.ToJSONString()
                });
            }
        }
    }
}
