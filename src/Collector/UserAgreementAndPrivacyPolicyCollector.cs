/*
 * Packs user agreement and privacy policy records for upload in the background.
 * CollectInBackground picks the registration code the same way as the UI-pattern collector: the
 * tenant ID on public cloud, otherwise the data center registration code. It groups every row of
 * T_BAS_USERPRIVACYSTATICS by FOperationTime and has AppendUserBehavior turn each group into one
 * JSON document with every column written as text. The read rows are then deleted, and
 * CollectDirectly adds nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Kingdee.BOS.Contracts;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.VerificationHelper;

namespace Kingdee.BOS.App.LogService.Collector
{
    /// <summary>
    /// Kingdee.BOS.App.LogService.Collector.UserAgreementAndPrivacyPolicyCollector
    /// </summary>
    public class UserAgreementAndPrivacyPolicyCollector : IInfoCollector
    {
        public InfoCollectorEnum InfoCollector
        {
            get { return InfoCollectorEnum.UserAgreementAndPrivacyPolicy; }
        }

        public bool IsCollectByManager
        {
            get { return true; }
        }

        /// <summary>
        /// Hands content back unchanged, where the UIPattern collector returns null.
        /// </summary>
        public object AdjustContent(object content)
        {
            return content;
        }

        public void CollectDirectly(Context ctx, List<UserBehavior> behaviors)
        {
            
        }
        /// <summary>
        /// Reads every consent row in FID order, groups them by FOperationTime, and then deletes
        /// the rows it read.
        /// </summary>
        public List<UserBehavior> CollectInBackground(Context ctx, List<CollectorConfig> configs)
        {
            List<UserBehavior> myBehaviors = new List<UserBehavior>();
            //多组织当前数据中心ProductID
            var pmC = ProductModelContainerFactory.TryGetCurrent(ctx);
            var isPublic = pmC.KDProduct.IsPublicCloud;
            string prod_inst_code = pmC.KDProduct.K3CloudProductInstanceID;//实例ID

            string regCode = string.Empty;
            if (isPublic)
            {
                //因为各个环境的用户池是不断接入的 公有云才需要隔离
                regCode = ctx.TenantId;
            }
            else
            {
                //ISV云注册码授权方式一样
                regCode = Kingdee.BOS.ServiceHelper.DataCenterService.GetUserRegistrationCode(ctx,false);
            }
            var dbService = ServiceFactory.GetDBService(ctx);
            // There is no TOP limit here, so one run loads all rows present at query time.
            string querySql = @"SELECT FID,FUSERID,FInst_Code,FOperationTime,FIsAgree,FDBID,FCLIENTTYPE,FIPADDRESS,FVERSION FROM T_BAS_USERPRIVACYSTATICS ORDER BY FID ASC";
            var pageData = dbService.ExecuteDynamicObject(ctx, querySql);
            // Rows with equal operation times share one document, and a null FOperationTime forms
            // its own group like any other key.
            var list = pageData.GroupBy(d => d["FOperationTime"]);//按采集时间分组
            foreach (var group in list)
            {
                AppendUserBehavior(prod_inst_code, regCode, group, ref myBehaviors);
            }          
            // Only the rows read above go; a row stored after the query stays for the next run.
            CollectorHelper.DeleteReadRows(ctx, "T_BAS_USERPRIVACYSTATICS", pageData);
            return myBehaviors;
        }


        /// <summary>
        /// 添加到用户上报行为集合
        /// </summary>
        /// <param name="group">分组数据</param>
        /// <param name="userBehaviors">行为集合</param>
        private void AppendUserBehavior(string prod_inst_code, string regCode, IGrouping<object, DynamicObject> group, ref List<UserBehavior> userBehaviors)
        {
            // There is no 50-row split here, so a group of 300 rows becomes one document with 300
            // entries.
            JSONArray contents = new JSONArray();
            foreach (var d in group)
            {
                JSONObject content = new JSONObject();
                // Each column maps null to an empty string and any other value through
                // Convert.ToString, so IDs, flags and times all arrive as strings.
                content.Add("userid",d["FUSERID"]==null?string.Empty:Convert.ToString(d["FUSERID"]));
                content.Add("inst_code",d["FInst_Code"]==null? string.Empty:Convert.ToString(d["FInst_Code"]));
                content.Add("operationtime",d["FOperationTime"]==null? string.Empty:Convert.ToString(d["FOperationTime"]));
                content.Add("isagree",d["FIsAgree"]==null? string.Empty:Convert.ToString(d["FIsAgree"]));
                content.Add("dbid",d["FDBID"]==null? string.Empty:Convert.ToString(d["FDBID"]));
                content.Add("clienttype",d["FCLIENTTYPE"]==null? string.Empty:Convert.ToString(d["FCLIENTTYPE"]));
                content.Add("ipaddress",d["FIPADDRESS"]==null? string.Empty:Convert.ToString(d["FIPADDRESS"]));
                content.Add("version",d["FVERSION"]==null? string.Empty:Convert.ToString(d["FVERSION"]));
                contents.Add(content);
            }
            // A group from GroupBy holds at least one row, so this check passes for every group
            // passed in by CollectInBackground.
            if (contents.Count > 0)
            {
                JSONObject lastdocContent = new JSONObject();
                lastdocContent.Add("productregno", regCode);
                lastdocContent.Add("prodinstcode", prod_inst_code);
                // The FOperationTime key goes under stcdate here, and each entry also carries its
                // own operationtime as text.
                lastdocContent.Add("stcdate", group.Key);
                lastdocContent.Add("contents", contents);
                userBehaviors.Add(new UserBehavior
                {
                    InfoCollector = InfoCollectorEnum.UserPrivacyStatics,
                    Content = lastdocContent.ToJSONString()
                });
            }
        }
    }
}
