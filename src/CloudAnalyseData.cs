/*
 * Builds the JSON packages that carry validation requests and collected usage data, and runs the
 * scheduled background send. Run is the schedule entry: under a static lock it sets the background
 * flag and loads the customer name into the context. It then has CollectionManager collect in the
 * background and BackgroundUESender send. GetSendInfo, GenSendParameters and GetCloudValidateInfo
 * build "actionname"/"params" requests for callers. GenSendParas is the shared builder: it adds a
 * validation entry through GenerateCloudValidateInfo, then the manager's data unless the
 * background sender owns sending. _isBackground is shared state that Run sets and this class never
 * clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Util;
using Kingdee.BOS.ServiceHelper.DataCenter.Validation;
using System.Web;
using Kingdee.BOS.App.LogService.Collector;
using Kingdee.BOS.MC.ServiceFacade.KDServiceClient;


namespace Kingdee.BOS.App.LogService
{
    /// <summary> 云分析数据的发送 </summary>
    public class CloudAnalyseData : IScheduleService, ICloudAnalyseDataService
    {
        /// <summary>
        /// Static, so Run calls from every instance of this class are serialized.
        /// </summary>
        static Object lockObj = new Object();

        private const string clientRequestAcionName = "RequestInternetHttp";

        public void Run(Context ctx, Schedule schedule)
        {
            try
            {
                lock (lockObj)
                {
                    //由于是后台发送，不是用户手动发送，因此无需验证
                    _isBackground = true;
                    // Sets ctx.CustomName from the management site before collection; collectors
                    // such as BaseDataCollector write that value into their JSON.
                    ObtainCustomName(ctx);
                    // 取得采集工的实例
                    CollectionManager manager = CollectionManager.GetInstance(ctx);

                    // 后台收集数据
                    manager.CollectInBackground(ctx);

                    // 处理后台不收集数据，但要发送采集来数据的情形
                    BackgroundUESender backendSend = BackgroundUESender.GetInstance(new GetSendInfo(GenerateSendInfo), manager);
                    // GenerateSendInfo is handed over as the delegate, so the background sender
                    // builds the same "RedirectRequest" package clients receive.
                    backendSend.SendInfo(ctx);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the schedule itself never sees an
                // exception from this run.
                LoggerWithContext.Error(ctx, "ANALYSEDATA", "Run", ex);
            }
        }

        private void ObtainCustomName(Context ctx)
        {
            var proxy = new ProductModelManagerProxy() { HostURL = KDConfiguration.Current.ManagementSiteUrl };
            // Result blocks until the proxy call finishes.
            ctx.CustomName = proxy.GetProductCustomName(ctx).Result;
        }

        public JSONObject GetCloudValidateInfo(Context ctx, JSONObject icInfoConfig, Boolean isConnectInternet, String ip)
        {
            if (KDConfiguration.Current.IsManagementSite)
            {
                return new JSONObject();
            }
            // 开始制造包
            // 制造client端用户体验的包
            JSONArray parameters = new JSONArray();
            // Passes false as the isMastSendCV flag, so NeedContinueSend decides whether an entry
            // is added; otherwise the request carries an empty params array.
            GenerateCloudValidateInfo(ctx, parameters, false, ip);

            JSONObject request = new JSONObject();
            request["actionname"] = clientRequestAcionName;
            request["params"] = parameters;
            return request;
        }

        public JSONObject GetSendInfo(Context ctx, JSONObject icInfoConfig, Boolean isConnectInternet)
        {
            try
            {
                // 将配置数据保存到本地
                CollectionManager manager = CollectionManager.GetInstance(ctx);
                // The config is saved before any early return, so it is stored even when no
                // package is built.
                manager.SaveICConfig(icInfoConfig);
                if (!isConnectInternet || KDConfiguration.Current.IsManagementSite)// 没有外网，不制造包
                {
                    return new JSONObject();
                }

                // A user for whom the manager refuses sending gets an empty object, the same
                // result as having no internet.
                if (!manager.CanSendICInfoInCurUser(ctx))
                {
                    return new JSONObject();
                }
                // 开始制造包
                // 制造client端用户体验的包
                var request = GenerateSendInfo(ctx);

                return request;
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "ANALYSEDATA", "GetSendInfo", ex);
                return new JSONObject();
            }
        }

        /// <summary>
        /// Set to true by Run and never cleared in this class. While it is true,
        /// GenerateCloudValidateInfo adds nothing and GenSendParas no longer returns early for
        /// background-sent data.
        /// </summary>
        private bool _isBackground;
        public JSONObject GetICConfigFromService(Context ctx)
        {
            JSONArray _params = new JSONArray();
            JSONObject param = new JSONObject();

            _params.Add(param);

            JSONObject actionparams = new JSONObject();

            actionparams["actionname"] = "RedirectRequest";
            actionparams["params"] = _params;

            try
            {
                //读取采集工的配置数据
                string configContent = CollectionManager.GetInstance(ctx).LoadICConfig();
                // Set first, so the loaded config is returned unless one of the checks below
                // blanks it.
                param["ICConfig"] = configContent;
                JSONObject json = JSONObject.Parse(configContent);

                if (json == null || !json.Keys.Contains("syncTime"))
                {
                    param["ICConfig"] = "";
                }
                else
                {
                    // syncTime must match "yyyy-MM-dd HH:mm:ss" exactly; a different format makes
                    // ParseExact throw, and the catch blanks the config.
                    DateTime syncTime = DateTime.ParseExact(json["syncTime"].ToString(), "yyyy-MM-dd HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture);

                    // For example, a config synced 3 days and 1 hour ago is blanked, while one
                    // synced 2 days ago is passed on.
                    if (syncTime.AddDays(3) < DateTime.Now)
                    {
                        //超过3天的本地配置，发送不上的问题，采集工回退默认配置
                        param["ICConfig"] = "";
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "BAS", "Analyse Data - Get ICConfig Failed!", ex);
                param["ICConfig"] = "";
            }

            return actionparams;
        }

        public JSONArray GenSendParameters(Context ctx)
        {
            try
            {
                // Passes true as the isMastSendCV flag to NeedContinueSend, unlike the
                // client-facing GenerateSendInfo, which passes false.
                JSONArray parameters = GenSendParas(ctx, true);
                return parameters;
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "ANALYSEDATA", "GenSendParameters", ex);
                return new JSONArray();
            }
        }

        JSONObject GenerateSendInfo(Context ctx)
        {
            JSONObject request = new JSONObject();

            request["actionname"] = "RedirectRequest";
            request["params"] = GenSendParas(ctx, false);
            return request;

        }


        /// <summary>
        /// 制造校验信息
        /// </summary>
        private void GenerateCloudValidateInfo(Context ctx, JSONArray parameters, Boolean isMastSendCV, String ip = "")
        {
            // The method only ever appends to parameters; each early return leaves the array
            // unchanged.
            if (ctx.DatabaseCategory == Context.DataBaseCategory.ProductLearning)
            {// 版本同步库不产生真实性请求
                return;
            }

            if (_isBackground)
            {
                return;
            }

            IDataCenterService service = ServiceHelper.GetService<IDataCenterService>();
            
            bool canCV = service.NeedContinueSend(ctx, isMastSendCV);
            if (!canCV)
            {
                return;
            }

            // A null ip becomes empty, so the encoded form still has an "ip=" field.
            if (ip == null)
            {
                ip = String.Empty;
            }
            
            string sendPara = service.GetCloudValidatePara(ctx);
            JSONObject request = new JSONObject();

            // Target is the configured GenuineUrl with "genuineCheck.asp" appended directly, so
            // GenuineUrl must already end with a path separator.
            request["url"] = KDConfiguration.Current.GenuineUrl + "genuineCheck.asp";

            request["needcallback"] = true;
            // Both values are URL-encoded because they are sent as a form body under the content
            // type set below.
            request["data"] = string.Format("req={0}&ip={1}", HttpUtility.UrlEncode(sendPara), HttpUtility.UrlEncode(ip));
            request["contentType"] = "application/x-www-form-urlencoded";
            request["toRctCaBak"] = true;
            parameters.Add(request);
            Logger.Info("BAS", "GenerateCloudValidateInfo");
        }

        /// <summary>
        /// 生成实际打包的内容
        /// </summary>
        /// <param name="ctx">会话对象</param>
        /// <param name="isMastSendCV">是否强行发真实性</param>
        /// <returns></returns>
        private JSONArray GenSendParas(Context ctx, Boolean isMastSendCV)
        {
            JSONArray parameters = new JSONArray();
            // 生成校验信息
            GenerateCloudValidateInfo(ctx, parameters, isMastSendCV);

            CollectionManager manager = CollectionManager.GetInstance(ctx);
            BackgroundUESender backendSend = BackgroundUESender.GetInstance(new GetSendInfo(GenerateSendInfo), manager);
            // When the background sender handles sending and this is not the background run, only
            // the validation entry, if any, is returned; collected data is left for the background
            // sender.
            if (backendSend.IsSendByBackground(ctx) && !_isBackground)
            {
                return parameters;
            }

            try
            {
                // Manager errors are logged and the entries added so far are still returned.
                manager.GetSendInfo(ctx, parameters);
            }
            catch(Exception ex)
            {
                LoggerWithContext.Error(ctx, "InfoCollectors", ex.Message, ex);
            }
            return parameters;
        }

        public void SaveCouterInfo(Context ctx, List<CounterInfo> counterInfos, bool isValidate = true)
        {
            try
            {
                // With isValidate false the counters are saved directly through
                // UserOperationCollector, bypassing the manager.
                if (!isValidate)
                {
                    new UserOperationCollector().SaveUECounterInfo(ctx, counterInfos);
                    return;
                }
                CollectionManager manager = CollectionManager.GetInstance(ctx);
                List<UserBehavior> behaviors = new List<UserBehavior>();
                // The whole counter list becomes the content of one PromotionButtonCounter
                // behavior.
                UserBehavior behavior = new UserBehavior();
                behavior.Content = counterInfos;
                behavior.InfoCollector = InfoCollectorEnum.PromotionButtonCounter;
                behaviors.Add(behavior);
                manager.CollectDirectly(ctx, behaviors);
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "ANALYSEDATA", "SaveCouterInfo", ex);
            }
        }

        public void SaveUserBehaviors(Context ctx, List<UserBehavior> behaviors)
        {
            try
            {
                CollectionManager manager = CollectionManager.GetInstance(ctx);
                manager.CollectDirectly(ctx, behaviors);
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "ANALYSEDATA", "SaveUserBehaviors", ex);
            }
        }
    }
}
