/*
 * Collects usage records from a fixed set of collectors and from plug-in collectors named in
 * T_BAS_ICPLUGININFO, and hands them to CollectorAssistant. Later it packages stored rows of
 * T_BAS_INFOCOLLECTION into upload requests. One process-wide instance, obtained through
 * GetInstance, keeps the collector map, the per-type settings and a global settings entry parsed
 * from the ICINFOConfig user parameter; SaveICConfig rewrites and reparses that parameter.
 * CollectInBackground and CollectDirectly read the global entry for limits and a license gate
 * before passing records on, and CollectInBackground also prunes the table. GetSendInfo reads the
 * oldest rows in blocks, adds a license entry, fills the caller's array with url/data objects and
 * deletes the rows it read, while CanSendICInfoInCurUser caps how many users per database may send
 * within a 20-minute window.
 */
using Kingdee.BOS.BusinessEntity.UserManager;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Const;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Kingdee.BOS.App.LogService.Collector;
using System.Linq;
using System.Web;
using Kingdee.BOS.Util;
using System.IO;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Orm.DataEntity;
using System.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.JSON;
using Kingdee.BOS.App.LogService.Collector.InfoModel;
using Kingdee.BOS.App.Data;

namespace Kingdee.BOS.App.LogService
{
    /// <summary>
    /// The constructor is private, so instances come only from GetInstance; each GetInstance call
    /// swaps the shared _ctx, while collectors and settings persist.
    /// </summary>
    class CollectionManager
    {
        /// <summary>
        /// Holds the context of the latest GetInstance caller. InitManager, LoadICConfig and
        /// SaveICConfig use it, whereas the collect and send methods use the context passed to
        /// them.
        /// </summary>
        private Context _ctx;
        /// <summary>
        /// 收集数据插件
        /// </summary>
        private Dictionary<InfoCollectorEnum, IInfoCollector> _infoDic = new Dictionary<InfoCollectorEnum, IInfoCollector>();
        /// <summary>
        /// 插件的配置
        /// </summary>
        private Dictionary<InfoCollectorEnum, List<CollectorConfig>> _infoConfigs = new Dictionary<InfoCollectorEnum, List<CollectorConfig>>();

        /// <summary>
        /// 发送用户的参数服务
        /// </summary>
        private IUserParameterService _userPara = ServiceHelper.GetService<IUserParameterService>();

        /// <summary>
        /// The {0} slot takes sendCount from GetSendGlobalConfigs, and rows come oldest first.
        /// Columns are read by position: 0 is the id, 1 the content, 2 the type.
        /// </summary>
        private const string selectSql = "SELECT top {0} FID,FContent, FTYPE FROM T_BAS_INFOCOLLECTION ORDER BY FDATETIME";
        private const string delSql = "DELETE FROM T_BAS_INFOCOLLECTION WHERE EXISTS (SELECT 1 FROM TABLE(fn_StrSplit(@IDS,',',2)) B WHERE B.FID=T_BAS_INFOCOLLECTION.FID)";
        /// <summary>
        /// Each row names one plug-in collector type for InitManager to create by reflection.
        /// </summary>
        private const string pluginSQL = "select FPLUGIN from T_BAS_ICPLUGININFO";
        /// <summary>
        /// Template with two format slots for the client id and secret; GetSendInfo builds the same
        /// string inline rather than reading this property.
        /// </summary>
        public string ServerUrl
        {
            get {
                return KDConfiguration.Current.KingdeeApiUrl + "kdcs/syslog/log/no_format?client_id={0}&client_secret={1}";
            }
        }

        /// <summary>
        /// Settings load first, and a failure there is only logged, leaving _infoConfigs empty and
        /// _globalConfig null so every limit falls back to its default. InitManager runs outside
        /// the try, so a failure reading the plug-in table escapes the constructor.
        /// </summary>
        private CollectionManager(Context ctx)
        {
            _ctx = ctx;
            try
            {
                LoadParam(_infoConfigs);
            }
            catch (Exception ex)
            {
                LoggerWithContext.Info(ctx, "BAS", "load info config is error." + "msg:" + ex.Message);
            }
            InitManager();
        }
        private static CollectionManager _collectionManager;
        private static readonly object _instanceLock = new object();
        /// <summary>
        /// The first caller's context builds the collectors and reads the plug-in table. Later
        /// callers only swap the context, so collectors and settings are never
        /// rebuilt here. The collecting and sending methods work with the context they are given
        /// and an assistant of their own, so a swap does not reach a running call.
        /// </summary>
        public static CollectionManager GetInstance(Context ctx)
        {
            lock (_instanceLock)
            {
                if (_collectionManager != null)
                {
                    _collectionManager._ctx = ctx;
                    return _collectionManager;
                }
                // The field is assigned only after construction succeeds, so if the constructor
                // throws it stays null and the next call tries again.
                _collectionManager = new CollectionManager(ctx);
                return _collectionManager;
            }
        }

        /// <summary>
        /// Registers the built-in collectors, then the plug-ins. Dictionary.Add throws on a
        /// repeated key; in the plug-in loop that is caught and logged, so a plug-in whose
        /// InfoCollector matches one already registered is skipped and the existing collector kept.
        /// </summary>
        private void InitManager()
        {
            _infoDic.Add(InfoCollectorEnum.BaseData, new BaseDataCollector());
            _infoDic.Add(InfoCollectorEnum.LicInfo, new LicInfoCollector());
            _infoDic.Add(InfoCollectorEnum.IDEBehavior, new IDEBehaviorCollector());
            _infoDic.Add(InfoCollectorEnum.TimeCost, new TimeCostCollector());
            _infoDic.Add(InfoCollectorEnum.UserOperation, new UserOperationCollector());
            _infoDic.Add(InfoCollectorEnum.SqlConSum, new SqlConSumCollector());
            _infoDic.Add(InfoCollectorEnum.UserList, new UserListCollector());
            _infoDic.Add(InfoCollectorEnum.SpecialBillCount, new SpecialBillDataCollector());
            _infoDic.Add(InfoCollectorEnum.ClientType, new ClientTypeCollector());
            _infoDic.Add(InfoCollectorEnum.FINUserList, new FINUserListCollector());
            _infoDic.Add(InfoCollectorEnum.SMSInfo, new SMSInfoBigDataCollection());
            _infoDic.Add(InfoCollectorEnum.UIPattern, new UIPatternCollector());
            _infoDic.Add(InfoCollectorEnum.Logged, new LoggedUserInfoCollector());
            _infoDic.Add(InfoCollectorEnum.OnlineAction, new OnlineActionCollector());
            _infoDic.Add(InfoCollectorEnum.SafeConfirm, new ForgetPwdCollector());
            _infoDic.Add(InfoCollectorEnum.UserAgreementAndPrivacyPolicy, new UserAgreementAndPrivacyPolicyCollector());
            // 自定义插件
            List<string> plugins = new List<string>();
            // Names are read fully into a list first, so the reader is closed before any plug-in
            // is created.
            using (IDataReader reader = Kingdee.BOS.App.Data.DBUtils.ExecuteReader(_ctx, pluginSQL))
            {
                while (reader.Read())
                {
                    if (reader[0] != null)
                    {
                        plugins.Add(reader[0].ToString());
                    }
                }
            }
            foreach (var tempInfo in plugins)
            {
                try
                {
                    // 反射插件创建
                    IInfoCollector tmpCollector = Kingdee.BOS.Core.Util.PlugInUtil<IInfoCollector>.CreatePlugIn(tempInfo);
                    // Keyed by the collector's own InfoCollector value, which CollectDirectly and
                    // CollectByManager later look up using each record's type.
                    _infoDic.Add(tmpCollector.InfoCollector, tmpCollector);
                }
                catch (Exception ex)
                {
                    LoggerWithContext.Error(_ctx, string.Format("InfoCollectors-{0}", tempInfo), ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Fills the given dictionary from the stored ICINFOConfig text. An entry is skipped unless
        /// it has a type that parses into InfoCollectorEnum plus lic, modifyTime and config values,
        /// and several entries of one type are kept in order as a list.
        /// </summary>
        private void LoadParam(Dictionary<InfoCollectorEnum,List<CollectorConfig>> infoConfigs )
        {
            string json = LoadICConfig();
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }
            var jsonObj = JSONObject.Parse(json);
            JSONArray configs;
            // Text without a configs array leaves the dictionary empty and _globalConfig
            // unchanged.
            if (!jsonObj.TryGetValue("configs", null, out configs))
            {
                return;
            }
            foreach (JSONObject config in configs)
            {
                string typeStr;
                if (!config.TryGetValue("type", string.Empty, out typeStr))
                {
                    continue;
                }
                InfoCollectorEnum type;
                string myLic;
                DateTime modifyTime;
                JSONArray configItem;
                if (Enum.TryParse(typeStr, out type)
                    && config.TryGetValue("lic", string.Empty, out myLic)
                    && config.TryGetValue("modifyTime", DateTime.Now, out modifyTime)
                    && config.TryGetValue("config", null, out configItem)
                    )
                {
                    // The None entry goes to _globalConfig instead of the dictionary, and if
                    // several appear the last one wins. Text with no None entry leaves the
                    // previous global entry in place, even when SaveICConfig is reloading into a
                    // fresh dictionary.
                    if (type == InfoCollectorEnum.None)
                    {
                        _globalConfig = new CollectorConfig();
                        _globalConfig.Config = configItem;
                        _globalConfig.InfoCollector = type;
                        _globalConfig.Lic = myLic;
                        _globalConfig.ModifyTime = modifyTime;
                        continue;
                    }
                    List<CollectorConfig> collectorConfigs;

                    if (!infoConfigs.TryGetValue(type, out collectorConfigs))
                    {
                        collectorConfigs = new List<CollectorConfig>();
                        infoConfigs.Add(type, collectorConfigs);
                    }
                    var collectConfig = new CollectorConfig();
                    collectConfig.Config = configItem;
                    collectConfig.InfoCollector = type;
                    collectConfig.Lic = myLic;
                    collectConfig.ModifyTime = modifyTime;
                    collectorConfigs.Add(collectConfig);
                    
                }
            }
        }



        /// <summary>
        /// Reads up to sendCount of the oldest rows and groups them into blocks of at most
        /// singleBlockSize entries, one url/data object per block. For example, with
        /// singleBlockSize 6, 14 valid rows give blocks of 6, 6 and 2, and a ready license entry
        /// joins the last block, making it 3. With 12 rows the counter has just reset but curArr
        /// still points at the second block, which grows to 7.
        /// </summary>
        public void GetSendInfo(Context ctx, JSONArray paramArray)
        {
            int sendCount = int.MaxValue;
            int singleBlockSize = int.MaxValue ;
            GetSendGlobalConfigs(ref sendCount, ref singleBlockSize);
            var delList = new List<string>();
            var list = new List<JSONArray>();
            JSONArray curArr = null;
            int curCount = 0;
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, string.Format(selectSql, sendCount)))
            {
                while (reader.Read())
                {
                    // Rows with blank content are neither sent nor deleted, so they stay in the
                    // table.
                    var info = reader[1] as string;
                    if (!string.IsNullOrWhiteSpace(info))
                    {
                        var json = new JSONObject();
                        // The id is queued for deletion before the type is checked, so a row whose
                        // FTYPE does not parse into InfoCollectorEnum is deleted without being
                        // sent.
                        delList.Add(reader[0] as string);
                        if (curCount == 0)
                        {
                            curArr = new JSONArray();
                            list.Add(curArr);
                        }
                        InfoCollectorEnum tmpInfoEnum;
                        if (Enum.TryParse(reader[2].ToString(), out tmpInfoEnum))
                        {
                            json["logtype"] = tmpInfoEnum.ToString().ToLower();
                            json["message"] = info;
                            curArr.Add(json);
                            curCount++;
                            // A singleBlockSize of 1 or less resets the counter after every row,
                            // so each row becomes its own block.
                            if (curCount >= singleBlockSize)
                            {
                                curCount = 0;
                            }
                        }
                    }
                }
            }

            //添加 license
            LicInfoCollector aa = new LicInfoCollector();
            // The license entry is added only when the collector reports ready; when no stored
            // rows were read, it becomes a block of its own.
            if (aa.IsReady())
            {
                if (curArr == null)
                {
                    curArr = new JSONArray();
                    list.Add(curArr);
                }
                var json = new JSONObject();
                InfoCollectorEnum tmpInfoEnum;
                // The numeric text parses to the enum value 2, and its lower-cased ToString text
                // becomes logtype.
                if (Enum.TryParse("2", out tmpInfoEnum))
                {
                    json["logtype"] = tmpInfoEnum.ToString().ToLower();
                    json["message"] = aa.GetLicDetail(ctx).ToString();
                    curArr.Add(json);
                }
            }

            if (list.Count > 0)
            {
                JSONObject sendData;
                foreach (var item in list)
                {
                    sendData = new JSONObject();
                    // Each block gets its own request object, with the PassportConst client id and
                    // secret filling the query string.
                    sendData["url"] = string.Format(KDConfiguration.Current.KingdeeApiUrl + "kdcs/syslog/log/no_format?client_id={0}&client_secret={1}", Kingdee.BOS.Core.Const.PassportConst.ClientId, Kingdee.BOS.Core.Const.PassportConst.ClientSecret);
                    sendData["data"] = item.ToJSONString();
                    paramArray.Add(sendData);
                }
            }
            // Rows are deleted as soon as they are packaged here, before the caller sends
            // anything, so their removal does not depend on a later upload succeeding.
            if (delList.Count > 0)
            {
                DBUtils.Execute(ctx, delSql, new List<SqlParam>() { new SqlParam("@IDS", KDDbType.String, delList.Distinct().ToArray()) });
            }


        }

        /// <summary>
        /// Reads the first element of the global entry's config array. With no global entry, or a
        /// first element that is not an object, both limits keep the caller's int.MaxValue.
        /// </summary>
        private void GetSendGlobalConfigs(ref int sendCount,ref int singleBlockSize)
        {
            if (_globalConfig != null)
            {
                var configs = _globalConfig.Config.FirstOrDefault() as JSONObject;
                if (configs == null)
                {
                    return;
                }
                configs.TryGetValue("sendCount", int.MaxValue, out sendCount);
                configs.TryGetValue("singleBlockSize", int.MaxValue, out singleBlockSize);
            }
        }

        const string deleteExpireAgoData = "DELETE FROM T_BAS_INFOCOLLECTION WHERE FDATETIME < @FPERIOD ";//删除按时间段
        const int keepDuration = -7;//保留根据过期时间(天)
        const int recordCount = 1000000;//保留数据库记录条数(当超过100w时清空全部数据)
        /// <summary>
        /// Only types present in both _infoConfigs and _infoDic run, so a registered collector with
        /// no settings entry is never called here. Records kept from each collector get the global
        /// data center id appended before going to a new CollectorAssistant.
        /// </summary>
        public void CollectInBackground(Context ctx)
        {
            var assistant = new CollectorAssistant(ctx);
            var gobalCtx = Kingdee.BOS.ServiceHelper.DataCenterService.GetGlobalDCIDByContext(ctx);

            // The dictionary reference is taken once, so a SaveICConfig that swaps _infoConfigs
            // during the run does not change the set being iterated.
            var configs = _infoConfigs;
            int collectCount = int.MaxValue;
            int collectSize = int.MaxValue;
            string lic = string.Empty;
            JSONArray importentCollectors;
            GetCollectGlobalConfigs(ref collectCount, ref collectSize, ref lic, out importentCollectors);
            HashSet<InfoCollectorEnum> importentInfoCollecotr = new HashSet<InfoCollectorEnum>();
            // Entries may be enum names or numbers; Enum.TryParse also accepts numbers that match
            // no defined member.
            foreach (var temp in importentCollectors)
            {
                InfoCollectorEnum collecotrTemp;
                if (temp == null)
                {
                    continue;
                }
                if (Enum.TryParse(temp.ToString(), out collecotrTemp))
                {
                    importentInfoCollecotr.Add(collecotrTemp);
                }
            }
            var dataCenterService = ServiceHelper.GetService<IDataCenterService>();
            var curLic = dataCenterService.GetUserRegistrationCode(ctx, true);
            // A non-blank global lic must equal the current registration code after trimming both.
            // Otherwise the whole run, table pruning included, is skipped.
            if (!string.IsNullOrWhiteSpace(lic))
            {
                if (curLic == null)
                {
                    return;
                }
                if (lic.Trim() != curLic.Trim())
                {
                    return;
                }
            }
            var behaviors = new List<UserBehavior>();
            IInfoCollector targetCollector;
            List<CollectorConfig> tmpItem;
            foreach (InfoCollectorEnum tmpInfoEnum in configs.Keys)
            {

                if (!_infoDic.TryGetValue(tmpInfoEnum, out targetCollector) || !configs.TryGetValue(tmpInfoEnum, out tmpItem) || tmpItem.Count == 0)
                {
                    continue;
                }
                // The per-type check uses only the first settings entry and compares without
                // trimming. A null curLic never matches a non-blank lic.
                if (!string.IsNullOrWhiteSpace(tmpItem[0].Lic)
                    && tmpItem[0].Lic != curLic)
                {
                    continue;
                }
                List<UserBehavior> tmpBehaviors;
                try
                {
                    tmpBehaviors = targetCollector.CollectInBackground(ctx, tmpItem);
                }
                catch (Exception ex)
                {
                    LoggerWithContext.Error(ctx, string.Format("InfoCollectors-{0}", tmpInfoEnum.ToString()), ex.Message, ex);
                    continue;
                }
                if (tmpBehaviors == null || tmpBehaviors.Count == 0)
                {
                    continue;
                }
                // The cap restarts for each collector. With collectCount 3 and five records of a
                // type not in importentCollectors, the first three are kept. Records of listed
                // types pass the check even past the cap, but the first unlisted record after the
                // cap ends that collector's loop, including any listed records after it. Null
                // content is skipped without counting.
                int importentCount = 0;
                foreach (var tmp in tmpBehaviors)
                {
                    if (tmp.Content == default(string))
                    {
                        continue;
                    }
                    if (importentCount >= collectCount && !importentInfoCollecotr.Contains(tmp.InfoCollector))
                    {
                        break;
                    }
                    tmp.Content = string.Format("{0}{1}{2}", tmp.Content, '\u0001', gobalCtx);
                    behaviors.Add(tmp);
                    importentCount++;
                }
            }

            //在此清除无用的信息
            ClearUnuseLessInfo(ctx, importentCollectors);

            // Pruning has already run even when nothing was collected. The assistant is started
            // with the record count, fed each record with the collectSize limit, then ended; an
            // empty run returns before it is started.
            int behaviorsCount = behaviors.Count();
            if (behaviorsCount == 0)
            {
                return;
            }
            assistant.BeginCollect(behaviorsCount);
            foreach (var b in behaviors)
            {
                assistant.CollectInfoForSend(b, collectSize);
            }
            assistant.EndCollect();
        }


        /// <summary>
        /// Truncates the table when it holds more than recordCount rows. It then deletes rows older
        /// than seven days, except those whose FTYPE is listed in importentCollectors, and
        /// refreshes indexes or statistics for the database type.
        /// </summary>
        public void ClearUnuseLessInfo(Context ctx, JSONArray importentCollectors)
        {

            string unClearTypes=string.Empty;
            //查询出需要保留的类型，这些类型的采集项不予自动清理
            if (importentCollectors.Count>0) //需要保留一部分信息
            {
                var keepTypes = new List<string>();
                foreach (var item in importentCollectors)
                {
                    long typeValue;
                    // Only entries that parse as long are kept and re-formatted, so only digits
                    // reach the SQL; names that CollectInBackground would accept as enum text are
                    // ignored here. For example, [10, 2, 1] yields " and FTYPE NOT IN (10,2,1) ".
                    if (item != null && long.TryParse(item.ToString(), out typeValue))
                    {
                        keepTypes.Add(typeValue.ToString());
                    }
                }
                //拼接成Sql能使用的格式，假如有三个需保留的信息，拼接成 (1,2,3)的格式
                if (keepTypes.Count > 0)
                {
                    unClearTypes = string.Format(" and FTYPE NOT IN ({0}) ", string.Join(",", keepTypes));
                }
            }

            //数据量过大时直接清掉无用的采集数据(预防患者在极小时间内数据剧烈增长时保证其顺利登录)
            var total=DBUtils.ExecuteScalar<int>(ctx," SELECT COUNT(1) FROM T_BAS_INFOCOLLECTION ",0);
            // Truncation ignores the kept types, so listed records are removed too.
            if (total > recordCount)
            {
                DBUtils.Execute(ctx," TRUNCATE TABLE T_BAS_INFOCOLLECTION ");
            }
            //清理过期数据 
            DBUtils.Execute(ctx, deleteExpireAgoData+ unClearTypes, new List<SqlParam>() {
                new SqlParam("@FPERIOD", KDDbType.DateTime, DateTime.Now.AddDays(keepDuration)) });
            //压缩表性能   sql 约定 ：  /*dialect*/ 后的Sql语句，根据不同数据库执行不同分支
            if (ctx.DatabaseType == Kingdee.BOS.DatabaseType.MSSqlServer)
            {
                // Only SQL Server rebuilds indexes, and only Oracle, KingbaseR6 and DM refresh
                // statistics; any other database type gets neither.
                DBUtils.Execute(ctx, "/*dialect*/ dbcc dbreindex(T_BAS_INFOCOLLECTION)");
            }
            if (ctx.DatabaseType == Kingdee.BOS.DatabaseType.Oracle || ctx.DatabaseType == Kingdee.BOS.DatabaseType.KingbaseR6 || ctx.DatabaseType == Kingdee.BOS.DatabaseType.DM)
            {
                DBUtils.Execute(ctx, "/*dialect*/ analyze table T_BAS_INFOCOLLECTION compute statistics");
            }
        }

        /// <summary>
        /// With no global entry, all ref values stay as passed and importentCollectors is empty. If
        /// the first config element is not an object, lic also stays as passed, so the license gate
        /// is off. Otherwise collectSize is given 1024 as its default rather than int.MaxValue.
        /// </summary>
        private void GetCollectGlobalConfigs(ref int collectCount, ref int collectSize,ref string lic,out JSONArray importentCollectors)
        {
            if (_globalConfig != null)
            {
                var configs = _globalConfig.Config.FirstOrDefault() as JSONObject;
                if (configs == null)
                {
                    importentCollectors = new JSONArray();
                    return;
                }
                lic = _globalConfig.Lic;
                configs.TryGetValue("collectCount", int.MaxValue, out collectCount);
                configs.TryGetValue("collectSize", 1024, out collectSize);
                configs.TryGetValue("importentCollectors", new JSONArray(), out importentCollectors);
                return;
            }
            importentCollectors = new JSONArray();
        }

        
        /// <summary>
        /// Records whose collector reports IsCollectByManager go through CollectByManager. The rest
        /// are grouped per collector and handed to that collector's CollectDirectly, and records of
        /// a type with no registered collector are dropped. The license gate works as in
        /// CollectInBackground.
        /// </summary>
        public void CollectDirectly(Context ctx,List<UserBehavior> behaviors)
        {
            int collectCount = int.MaxValue;
            int collectSize = int.MaxValue;
            string lic = string.Empty;
            JSONArray importentCollectors;
            GetCollectGlobalConfigs(ref collectCount, ref collectSize,ref lic,out importentCollectors);
            if (!string.IsNullOrWhiteSpace(lic))
            {
                var dataCenterService = ServiceHelper.GetService<IDataCenterService>();
                var curLic = dataCenterService.GetUserRegistrationCode(ctx, true);
                if (curLic == null)
                {
                    return;
                }
                if (lic.Trim() != curLic.Trim())
                {
                    return;
                }
            }
            if (behaviors.Count() == 0)
            {
                return;
            }
            var noManagerBehaviors = new List<UserBehavior>();
            var hasColletor = new Dictionary<InfoCollectorEnum, List<UserBehavior>>();
            IInfoCollector tmpCollector;
            foreach (var temp in behaviors)
            {
                if (_infoDic.TryGetValue(temp.InfoCollector, out tmpCollector))
                {
                    if (tmpCollector.IsCollectByManager)
                    {
                        noManagerBehaviors.Add(temp);
                    }
                    else
                    {
                        List<UserBehavior> hasCollectorItem;
                        if (!hasColletor.TryGetValue(tmpCollector.InfoCollector, out hasCollectorItem))
                        {
                            hasCollectorItem = new List<UserBehavior>();
                            hasColletor.Add(tmpCollector.InfoCollector, hasCollectorItem);
                        }
                        hasCollectorItem.Add(temp);
                    }
                }
            }
            IInfoCollector tmpOperator;
            List<UserBehavior> tmpHasOperatorItem;
            foreach (var temp in hasColletor.Keys)
            {
                if (_infoDic.TryGetValue(temp, out tmpOperator))
                {
                    tmpHasOperatorItem = hasColletor[temp];
                    try
                    {
                        // A failure in one collector is logged and the remaining groups still run.
                        tmpOperator.CollectDirectly(ctx, tmpHasOperatorItem);
                    }
                    catch (Exception ex)
                    {
                        LoggerWithContext.Error(ctx, string.Format("InfoCollectors-{0}", temp.ToString()), ex.Message, ex);
                        continue;
                    }
                }
            }
            CollectByManager(ctx, noManagerBehaviors, collectCount, collectSize);
        }

        /// <summary>
        /// Unlike CollectInBackground, collectCount caps the whole call rather than each collector,
        /// and skipped records still use up the count. With collectCount 2 and three records where
        /// the first has no collector, only the second is stored. No data center id is appended
        /// here.
        /// </summary>
        private void CollectByManager(Context ctx, List<UserBehavior> behaviors, int collectCount, int collectSize)
        {
            var assistant = new CollectorAssistant(ctx);
            int count = behaviors.Count();
            if (count == 0)
            {
                return;
            }
            // BeginCollect receives the full count even when collectCount stops the loop earlier.
            assistant.BeginCollect(count);
            for (int i = 0; i < count && i < collectCount; i++)
            {
                var behavior = behaviors[i];
                IInfoCollector collector;
                if (!_infoDic.TryGetValue(behavior.InfoCollector, out collector))
                {
                    continue;
                }
                try
                {
                    // A record whose AdjustContent throws is logged and skipped, not stored.
                    behavior.Content = collector.AdjustContent(behavior.Content);
                }
                catch (Exception ex)
                {
                    LoggerWithContext.Error(ctx, string.Format("InfoCollectors-{0}", behavior.InfoCollector.ToString()), ex.Message, ex);
                    continue;
                }
                assistant.CollectInfoForSend(behavior, collectSize);
            }
            assistant.EndCollect();
        }

        #region 用户发送控制
        /// <summary>
        /// 检查当前用户是否能发送信息
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public bool CanSendICInfoInCurUser(Context ctx)
        {
            // One static lock guards the lists of every database, which live in application-wide
            // state keyed by DBId.
            lock (lockObject)
            {
                var applicationKey = ApplicationConst.GetDBSendUserExpaInfo(ctx.DBId);
                var userList = HttpContext.Current.Application[applicationKey] as List<SendUserInfo>;
                if (userList == null)
                {
                    userList = new List<SendUserInfo>();
                    HttpContext.Current.Application.Add(ApplicationConst.GetDBSendUserExpaInfo(ctx.DBId), userList);
                }
                List<SendUserInfo> delItem = new List<SendUserInfo>();
                SendUserInfo current = null;
                // Other users idle for more than 20 minutes are dropped. The caller's own entry is
                // never dropped here, only refreshed.
                foreach (var temp in userList)
                {
                    if (temp.UserId == ctx.UserId)
                    {
                        current = temp;
                        continue;
                    }
                    if (temp.sendTime.AddMinutes(20) < DateTime.Now)
                    {
                        delItem.Add(temp);
                    }
                }
                foreach (var temp in delItem)
                {
                    userList.Remove(temp);
                }
                // The limit is 5 unless the first global config element supplies clientNo.
                int clientNo = 5;
                if (_globalConfig != null && _globalConfig.Config.Count > 0)
                {
                    var tempConfig = _globalConfig.Config[0] as JSONObject;
                    tempConfig.TryGetValue("clientNo", 5, out clientNo);
                }
                // With clientNo 10 and ten other users who sent within 20 minutes, a new user is
                // refused, while any user already listed is accepted and refreshed.
                if (current == null && userList.Count >= clientNo)
                {
                    return false;
                }
                if (current == null)
                {
                    current = new SendUserInfo();
                    current.UserId = ctx.UserId;
                    current.sendTime = DateTime.Now;
                    userList.Add(current);
                }
                else
                {
                    current.sendTime = DateTime.Now;
                }
                return true;
            }
        }
        #endregion 用户发送控制

        #region 配置项 载入 展示 保存

        /// <summary>
        /// Set only by LoadParam from the None-typed entry; read by both global-config readers and
        /// by CanSendICInfoInCurUser.
        /// </summary>
        private CollectorConfig _globalConfig;

        /// <summary>
        /// Static, so one lock covers all instances; only CanSendICInfoInCurUser takes it.
        /// </summary>
        static object lockObject = new object();

        /// <summary>
        /// Null or empty input is ignored. The text is saved first, then read back through
        /// LoadParam into a new dictionary that replaces _infoConfigs in one assignment; collectors
        /// are not rebuilt. If parsing throws, the new text is already stored and _infoConfigs
        /// keeps its old value.
        /// </summary>
        public void SaveICConfig(JSONObject icInfoConfig)
        {
            if (icInfoConfig == null || icInfoConfig.Keys.Count < 1)
            {
                return;
            }
            _userPara.Save(_ctx, "ICINFOConfig", -1, icInfoConfig.ToJSONString(), "", true);
            var newConfig = new Dictionary<InfoCollectorEnum, List<CollectorConfig>>();
            LoadParam(newConfig);
            _infoConfigs = newConfig;
        }

        /// <summary>
        /// Reads through the context of the latest GetInstance caller, not a context passed in.
        /// </summary>
        public string LoadICConfig()
        {
            return _userPara.Load(_ctx, "ICINFOConfig", -1, "");
        }

        /// <summary>
        /// A path without a colon is taken as relative to the application base directory, with
        /// slashes trimmed from both ends of each part before Path.Combine joins them. When the
        /// setting is absent or the file is missing, the built-in text is returned. The result is
        /// only returned; nothing here loads it into the manager.
        /// </summary>
        public string LoadDefaultIcInfoConfig()
        {
            if (KDConfiguration.Current.GetAppSettingItemValue("_icinfoconfig") != null)
            {
                string filePath = KDConfiguration.Current.GetAppSettingItemValue("_icinfoconfig");
                if (!filePath.Contains(":"))
                {
                    string baseDir = AppDomain.CurrentDomain.BaseDirectory.Trim(new char[] { '\\', '/' });
                    filePath = Path.Combine(baseDir, filePath.Trim(new char[] { '\\', '/' }));
                }

                if (File.Exists(filePath))
                {
                    return File.ReadAllText(filePath);
                }
            }
            // Single quotes are used for readability and every one becomes a double quote before
            // return, so the text cannot carry a literal single quote. The entry holding
            // sendCount, singleBlockSize, collectCount, clientNo and importentCollectors carries
            // the keys the global-entry readers look up; it lists no collectSize.
            return @"{
    'configs': [{
        'lic': '',
        'type': 8,
        'modifyTime': '2015-09-15 17:00:00.000',
        'config': [{
            'count': 100000,
            'countInOnePackage': 10
        }]
    },
    {
        'lic': '',
        'type': 0,
        'modifyTime': '2015-09-15 17:00:00.000',
        'config': [{
            'sendCount': 300,
            'singleBlockSize': 6,
            'collectCount': 10000,
            'clientNo': 10,
            'importentCollectors': [10, 2, 1]
        }]
    },
    {
        'lic': '',
        'type': 1,
        'modifyTime': '2015-09-15 17:00:00.000',
        'config': ['T_SAL_ORDER', 'T_PRD_MO', 'T_BD_CUSTOMER', 'T_BD_Supplier', 'T_BD_MATERIAL', 'T_PUR_POORDER', 'T_ORG_ORGANIZATIONS', 'T_SAL_OUTSTOCK', 'T_STK_InStock', 'T_IOS_SETTLETRANLST']
    },
    {
        'lic': '',
        'type': 11,
        'modifyTime': '2015-09-17 17:10:14.347',
        'config': [{
            'isopen': 1,
            'consum': 300000
        }]
    },
    {
        'lic': '',
        'type': 10,
        'modifyTime': '2015-09-18 21:34:14.517',
        'config': [{
            'count': 100,
            'countInOnePackage': 10
        }]
    },
    {
        'lic': '',
        'type': 2,
        'modifyTime': '2015-07-06 10:21:05.000',
        'config': []
    },
    {
        'lic': '',
        'type': 12,
        'modifyTime': '2016-03-04 00:00:00.000',
        'config': []
    },
    {
        'lic': '',
        'type': 13,
        'modifyTime': '2016-03-04 00:00:00.000',
        'config': [{
            'SUC': '*',
            'InstallCloudHubMode': 2,
            'Target': 1,
            'GFO': 1
        }]
    },
    {
        'lic': '',
        'type': 100,
        'modifyTime': '2016-03-04 00:00:00.000',
        'config': [{
            'DataType': '1',
            'Enabled': 1
        },
		{
            'DataType': 2,
            'Enabled': 1
        },
		{
            'DataType': 3,
            'Enabled': 1
        },
		{
            'DataType': 4,
            'Enabled': 1
        },
		{
            'DataType': 5,
            'Enabled': 1
        },
		{
            'DataType': 6,
            'Enabled': 1
        },
		{
            'DataType': 7,
            'Enabled': 1
        },
		{
            'DataType': 8,
            'Enabled': 0
        },
		{
            'DataType': 9,
            'Enabled': 0
        },
		{
            'DataType': 10,
            'Enabled': 0
        }]
    }]
}".Replace("'", "\"");
        }
        #endregion 配置项 载入 展示 保存
    }
}
