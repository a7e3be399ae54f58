/*
 * Records per-user operation timings and turns them into upload packages. CollectDirectly gathers
 * counter lists from behaviors, and SaveUECounterInfo bulk-writes one row per counter into the raw
 * table. CollectInBackground then works in a fixed order: SaveCounterForSend rolls raw rows from
 * days before today into the send table, ClearCounter marks those raw rows as done and prunes both
 * tables, the newest unsent rows are read, DealComData nests them into per-user JSON packages, and
 * the rows it read are marked sent. Registration and software codes are cached on the instance
 * across calls.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DataCenter;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.VerificationHelper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Kingdee.BOS.App.LogService.Collector
{
	public class UserOperationCollector: IInfoCollector
	{
		
		private string ProductVer = DataCenterProductInfo.PublishedProductVersion.ToString();
		private IDataCenterService dataCenterService = ServiceHelper.GetService<IDataCenterService>();

		/// <summary>
		/// Filled on the first DealComData call for a site that is not public cloud, then reused;
		/// it stays empty on public cloud because the tenant id is sent instead.
		/// </summary>
		private string regCode = string.Empty;

		/// <summary>
		/// Fetched once by the first DealComData call, then reused for every later package from
		/// this instance.
		/// </summary>
		private string softwareCode = string.Empty;

		//保存到发送表保留天数
		private const int keepForSendDuration = -7;
		//保存天数
		private const int keepDuration = -3;
		//插入语句
		private const string insertSql = "INSERT INTO {0} (FID, FACCOUNTUSER, FPERIOD, FFUNCTIONKEY, FPREFUNCTIONKEY, FOPERATIONCOUNT, FMAXRESPONSE, FAVGRESPONSE) VALUES(@FID, @FACCOUNTUSER, @FPERIOD, @FFUNCTIONKEY, @FPREFUNCTIONKEY, @FOPERATIONCOUNT, @FMAXRESPONSE, @FAVGRESPONSE)";
		//统计语句,现在取的总数
		private const string statisticsSql = @"INSERT INTO T_BAS_USEREXPERIENCEFORSEND(FID, FACCOUNTUSER, FPERIOD, FFUNCTIONKEY, FOPERATIONCOUNT, FMAXRESPONSE, FAVGRESPONSE, FSTATUS, FPREFUNCTIONKEY, KDPASSPORTID) SELECT NEWID(), FACCOUNTUSER, FPERIOD, FFUNCTIONKEY, SUM(FOPERATIONCOUNT) AS FOPERATIONCOUNT, MAX(FMAXRESPONSE) AS FMAXRESPONSE, CONVERT(DECIMAL(19, 0),SUM(FAVGRESPONSE*FOPERATIONCOUNT)/SUM(FOPERATIONCOUNT)) AS FAVGRESPONSE, '0', FPREFUNCTIONKEY, KDPASSPORTID FROM T_BAS_USEREXPERIENCE WHERE FSTATUS = '0' GROUP BY FACCOUNTUSER, FPERIOD, FFUNCTIONKEY, FPREFUNCTIONKEY, KDPASSPORTID HAVING FPERIOD < @FPERIOD";
		//更新语句
		private const string deleteSourceTableSQL = @" UPDATE T_BAS_USEREXPERIENCE SET FSTATUS = '1' WHERE FPERIOD < @FPERIOD";
		//发送统计信息
		private const string sendSQLInfo = @"SELECT * FROM (SELECT TOP {0} FID, FACCOUNTUSER, KDPASSPORTID, FPERIOD, FFUNCTIONKEY, FPREFUNCTIONKEY, FOPERATIONCOUNT, FMAXRESPONSE, FAVGRESPONSE FROM T_BAS_USEREXPERIENCEFORSEND WHERE FSTATUS = '0' ORDER BY FPERIOD DESC) T0 ORDER BY FACCOUNTUSER";//为发送的记录 0

		private const string deleteSendInfoSql = @"UPDATE T_BAS_USEREXPERIENCEFORSEND SET FSTATUS = '1' WHERE EXISTS (SELECT 1 FROM TABLE(fn_StrSplit(@IDS,',',2)) B WHERE B.FID=T_BAS_USEREXPERIENCEFORSEND.FID)";

		//删除发送表过期数据语句
		private const string deleteForSendExpireAgoData = @"DELETE FROM T_BAS_USEREXPERIENCEFORSEND WHERE FPERIOD < @FPERIOD";

		//删除过期数据
		private const string deleteExpireAgoData = "DELETE FROM T_BAS_USEREXPERIENCE WHERE FPERIOD < @FPERIOD";

		/// <summary>
		/// Builds one object array per counter in exactly the column order of PrepareDataUETable,
		/// because LoadDataRow matches values by position.
		/// </summary>
		private object[][] StatCounterInfo(Context ctx, List<CounterInfo> counterInfos)
		{
			// Counters flagged IsOnlyRecordTimeConst are dropped. Each remaining counter counts as
			// one operation, and its ProcessTime fills both max and average, so SUM and MAX in
			// statisticsSql work out correctly later. Function keys are cut to 255 characters and
			// previous keys to 2000, so a 300-character key keeps only its first 255.
			return counterInfos.Where(counter => !counter.IsOnlyRecordTimeConst).Select(counter =>
			new object[] {
						Guid.NewGuid().ToString(),
						ctx.UserId,
						ctx.KDPassportId,
						counter.ExecuteTime.ToString("yyyyMMdd"),
						counter.FunctionKey.Length > 255 ? counter.FunctionKey.Substring(0, 255) : counter.FunctionKey,counter.PreFunctionKey.Length > 2000 ? counter.PreFunctionKey.Substring(0, 2000) : counter.PreFunctionKey,
						1,
						counter.ProcessTime,
						counter.ProcessTime,
						counter.ExecuteTime }).ToArray();
		}

		#region 统计ux
		/// <summary>
		/// Writes raw counter rows for the current user, unless the site fails the identity check
		/// below.
		/// </summary>
		internal void SaveUECounterInfo(Context ctx, List<CounterInfo> counterInfos)
		{
			var isPrivateCloud = KDConfiguration.Current.IsManagementSite;
			string customName;
			string regcoe;
			ProductModelContainer lastKnownGoodVerificationResult = ProductModelContainerFactory.TryGetCurrent(ctx);
			// On public cloud both the registration value and the customer name are the tenant id;
			// otherwise they come from the context and the data center service.
			if (lastKnownGoodVerificationResult.KDProduct.IsPublicCloud)
			{
				regcoe = ctx.TenantId;
				customName = ctx.TenantId;//公有云上传租户
			}
			else
			{
				customName = ctx.CustomName;
				regcoe = (dataCenterService.GetUserRegistrationCode(ctx, false));
			}

			// Except on a management site, nothing is saved when either value is blank or the
			// customer name contains either of two fixed substrings (the second match ignores
			// case).
			if ((!isPrivateCloud) && (string.IsNullOrWhiteSpace(regcoe) || string.IsNullOrWhiteSpace(customName) || customName.IndexOf("wellania") > -1 || customName.IndexOf("kingdee", StringComparison.OrdinalIgnoreCase) > -1))
			{
				return;
			}
			var statCounterInfo = StatCounterInfo(ctx, counterInfos);
			// An empty counter list still runs through here and bulk-inserts a table with no rows.
			DataTable data = PrepareDataUETable();
			data.BeginLoadData();
			foreach (var item in statCounterInfo)
			{
				data.LoadDataRow(item, true);
			}
			data.EndLoadData();
			DBUtils.BulkInserts(ctx, data);
		}

		/// <summary>
		/// Columns are added in the positional order that StatCounterInfo relies on; reordering
		/// either side shifts values into the wrong columns.
		/// </summary>
		private DataTable PrepareDataUETable()
		{
			var dataTable = new DataTable("T_BAS_USEREXPERIENCE");
			DataColumn dataColumn = new DataColumn();
			dataColumn.DataType = Type.GetType("System.String");
			dataColumn.ColumnName = "FID";
			dataTable.Columns.Add(dataColumn);
			dataColumn = new DataColumn();
			dataColumn.DataType = Type.GetType("System.Int32");
			dataColumn.ColumnName = "FACCOUNTUSER";
			dataTable.Columns.Add(dataColumn);
			dataColumn = new DataColumn();
			dataColumn.DataType = Type.GetType("System.String");
			dataColumn.ColumnName = "KDPASSPORTID";
			dataTable.Columns.Add(dataColumn);
			dataColumn = new DataColumn();
			dataColumn.DataType = Type.GetType("System.String");
			dataColumn.ColumnName = "FPERIOD";
			dataTable.Columns.Add(dataColumn);
			dataColumn = new DataColumn();
			dataColumn.DataType = Type.GetType("System.String");
			dataColumn.ColumnName = "FFUNCTIONKEY";
			dataTable.Columns.Add(dataColumn);
			dataColumn = new DataColumn();
			dataColumn.DataType = Type.GetType("System.String");
			dataColumn.ColumnName = "FPREFUNCTIONKEY";
			dataTable.Columns.Add(dataColumn);
			dataColumn = new DataColumn();
			dataColumn.DataType = Type.GetType("System.Int32");
			dataColumn.ColumnName = "FOPERATIONCOUNT";
			dataTable.Columns.Add(dataColumn);
			dataColumn = new DataColumn();
			dataColumn.DataType = Type.GetType("System.Int64");
			dataColumn.ColumnName = "FMAXRESPONSE";
			dataTable.Columns.Add(dataColumn);
			dataColumn = new DataColumn();
			dataColumn.DataType = Type.GetType("System.Int64");
			dataColumn.ColumnName = "FAVGRESPONSE";
			dataTable.Columns.Add(dataColumn);
			dataColumn = new DataColumn();
			dataColumn.DataType = Type.GetType("System.DateTime");
			dataColumn.ColumnName = "FOPTIME";
			dataTable.Columns.Add(dataColumn);
			return dataTable;
		}

		public object AdjustContent(object content)
		{
			// No adjustment is made; every content yields null.
			return null;
		}
		public void CollectDirectly(Context ctx,List<UserBehavior> behaviors)
		{
			var counterInfos = new List<CounterInfo>();
			foreach (var b in behaviors)
			{
				// Behaviors whose Content is not a List<CounterInfo> are skipped, so mixed input
				// keeps only the counter lists.
				var infos = b.Content as List<CounterInfo>;
				if(infos != null)
				{
					counterInfos.AddRange(infos);
				}
			}
			SaveUECounterInfo(ctx, counterInfos);
		}

		public List<UserBehavior> CollectInBackground(Context ctx,List<CollectorConfig> configs)
		{
			var behaviors = new List<UserBehavior>();
			//定时保存发送数据,小时统计
			SaveCounterForSend(ctx);
			//清理数据
			ClearCounter(ctx);
			// Aggregation and cleanup above have already run, so they happen even when there is no
			// config and nothing is sent.
			if (configs == null || configs.Count == 0 || configs[0].Config == null || configs[0].Config.Count == 0)
			{
				return new List<UserBehavior>();
			}
			// Only the first entry of the first config is read; if either "count" or
			// "countInOnePackage" cannot be read, no behaviors are returned.
			var jconfig = configs[0].Config[0] as JSONObject;
			//读配置读取需要发送多少个行
			if(!jconfig.TryGetValue("count",int.MaxValue,out int needSendCount))
			{
				return behaviors;
			}
			if (!jconfig.TryGetValue("countInOnePackage", int.MaxValue, out int countInOnePackage))
			{
				return behaviors;
			}
			// needSendCount goes into TOP, so the newest periods win; the outer ORDER BY
			// FACCOUNTUSER then groups each user's rows together, which the package counter in
			// DealComData depends on.
			string summarySQLInfo = string.Format(sendSQLInfo, needSendCount);
			DynamicObjectCollection statisticsDynamicObjs = DBUtils.ExecuteDynamicObject(ctx, summarySQLInfo);
			if (statisticsDynamicObjs.Count == 0)
			{
				return new List<UserBehavior>();
			}
			// DealComData fills this with the FID of every row it reads, including rows it skips
			// for lacking a function key.
			List<string> fidList = new List<string>();
			//处理发送数据
			var content = DealComData(ctx, statisticsDynamicObjs, fidList, countInOnePackage);
			// Each top-level JSON object is one package and becomes one behavior tagged with this
			// collector's type.
			foreach(var t in content)
			{
				var b = new UserBehavior();
				b.InfoCollector = InfoCollector;
				b.Content = t;
				behaviors.Add(b);
			}
			// Rows are flagged as sent as soon as they are packaged, before any upload, so the
			// next run reads only newer rows.
			if(fidList.Count > 0)
			{
				DBUtils.Execute(ctx, deleteSendInfoSql,new List<SqlParam> {
					new SqlParam("@IDS", KDDbType.udt_varchartable, fidList.ToArray())});
			}
			return behaviors;
		}

		/// <summary>
		/// Builds an array of packages. Each package holds FAccountUser and a "para" object with
		/// identity fields plus FOperationDays, where each day lists FFunctions and each function
		/// holds three statistics. The counter caps how many rows one package holds.
		/// </summary>
		private JSONArray DealComData(Context ctx, DynamicObjectCollection statisticsDynamicObjs, List<string> fidList,int countInOnePackage)
		{
			var globalData = new JSONArray();
			if (statisticsDynamicObjs.Count == 0)
			{
				return globalData;
			}
			//全局设置这两个属性（一次sql查询时执行相同的sql语句信息）
			ProductModelContainer lastKnownGoodVerificationResult = ProductModelContainerFactory.TryGetCurrent(ctx);
			bool publicCloud = lastKnownGoodVerificationResult.KDProduct.IsPublicCloud;
			var instanceCode = lastKnownGoodVerificationResult.KDProduct.K3CloudProductInstanceID;
			//原来的调用方式会受云测权限影响，改为直接调用SDK方式获取
			IDataCenterService dataCenterService = ServiceHelper.GetService<IDataCenterService>();
			ServiceFactory.GetService<IUserService>(ctx);
			// Codes are fetched only while the cached fields are still empty, so later calls on
			// this instance skip the service.
			if (!publicCloud && regCode == string.Empty)
			{
				regCode = dataCenterService.GetUserRegistrationCode(ctx, false);
			}
			if (softwareCode == string.Empty)
			{
				softwareCode = dataCenterService.GetSoftwareUniqueCode(ctx);
			}
			// Unlike the two codes above, the product version is fetched on every call.
			var productVersion = dataCenterService.GetProductVersion(ctx);
			// Counts rows in the current package. It is shared across users, which works only
			// because rows arrive sorted by user.
			int counter = 0;
			foreach (var item in statisticsDynamicObjs)
			{
				fidList.Add(item["FID"].ToString());
				if (item != null && item["FFUNCTIONKEY"] != null)
				{
					string curAccountUser = item["FACCOUNTUSER"].ToString();
					string curKDPassportId = item["KDPASSPORTID"] == null ? "" : item["KDPASSPORTID"].ToString();
					string curFunctionKey = item["FFUNCTIONKEY"].ToString();
					string curFPreFunctionKey = item["FPREFUNCTIONKEY"] == null ? "" : item["FPREFUNCTIONKEY"].ToString();
					string curFOperationDayKey = item["FPERIOD"].ToString();
					string opreationCount = item["FOPERATIONCOUNT"].ToString();

					JSONObject curUserJsonObj;
					// A miss has already appended a fresh package holding FAccountUser. For
					// example, with countInOnePackage 2 and three rows for one user: row 1 misses
					// (counter 1), row 2 is found (counter 2, kept), row 3 makes counter 3, which
					// exceeds 2, so a second package starts at 1.
					if (!HasCurJsonObj("FAccountUser", curAccountUser, globalData, out curUserJsonObj))
					{
						//新打包，新用户从0开始计数
						counter = 1;
						JSONObject userJsonObjPara = new JSONObject();
						curUserJsonObj.Add("para", userJsonObjPara);
						userJsonObjPara.Add("FAccountUser", curAccountUser);
						userJsonObjPara.Add("FKDPassportId", curKDPassportId);
                      userJsonObjPara.Add("FIsPublicCloud", publicCloud);
                        userJsonObjPara.Add("FProductVer", ProductVer);
                        userJsonObjPara.Add("FProductRegNO", publicCloud ? ctx.TenantId : regCode);
                        userJsonObjPara.Add("FAccountName", ctx.DBId);
                       userJsonObjPara.Add("FAdditionalInfo", softwareCode);
						userJsonObjPara.Add("FProductVersion", productVersion);
						 userJsonObjPara.Add("FProdInstCode", instanceCode);

                    }
					else if ((++counter) > countInOnePackage)
					{
						//记录的个数大于发送限额则从新打包
						counter = 1;
						// The new package is appended last, so the backward search in
						// HasCurJsonObj finds it first for the user's following rows.
						curUserJsonObj = new JSONObject();
						globalData.Add(curUserJsonObj);
						curUserJsonObj.Add("FAccountUser", curAccountUser);
						JSONObject userJsonObjPara = new JSONObject();
						curUserJsonObj.Add("para", userJsonObjPara);
						userJsonObjPara.Add("FAccountUser", curAccountUser);
						userJsonObjPara.Add("FKDPassportId", curKDPassportId);
                       userJsonObjPara.Add("FIsPublicCloud", publicCloud);
                         userJsonObjPara.Add("FProductVer", ProductVer);
                        userJsonObjPara.Add("FProductRegNO", publicCloud ? ctx.TenantId : regCode);
                        userJsonObjPara.Add("FAccountName", ctx.DBId);
                        userJsonObjPara.Add("FAdditionalInfo", softwareCode);
						userJsonObjPara.Add("FProductVersion", productVersion);
						userJsonObjPara.Add("FProdInstCode", instanceCode);
					}

					// From here on the variable points at the package's para object, which is
					// where the day list lives.
					curUserJsonObj = curUserJsonObj["para"] as JSONObject;

					JSONArray curOperationDayJsonArr = GetJsonArr("FOperationDays", curUserJsonObj);
					JSONObject curDayJsonObj;
					// The return value is ignored: a found day is reused, and a missing one has
					// already been appended to the day list.
					HasCurJsonObj("FOperationDay", curFOperationDayKey, curOperationDayJsonArr, out curDayJsonObj);

					// Every row appends its own function entry, with no merging of repeated
					// function keys within a day.
					JSONArray curFunctionsJsonArr = GetJsonArr("FFunctions", curDayJsonObj);
					curDayJsonObj = new JSONObject();
					curFunctionsJsonArr.Add(curDayJsonObj);
					curDayJsonObj.Add("FFunctionKey", curFunctionKey);
					curDayJsonObj.Add("FPreFunctionKey", curFPreFunctionKey);
					// Count, AvgResponse and MaxResponse are stored as separate entries, all
					// values as strings.
					JSONArray statisticalDatasJsonArr = new JSONArray();
					curDayJsonObj.Add("statisticalDatas", statisticalDatasJsonArr);
					curDayJsonObj = new JSONObject();
					curDayJsonObj.Add("FColumn", "Count");
					curDayJsonObj.Add("FOperationCount", opreationCount);
					statisticalDatasJsonArr.Add(curDayJsonObj);
					curDayJsonObj = new JSONObject();
					string avgRes = item["FAVGRESPONSE"].ToString();
					curDayJsonObj.Add("FColumn", "AvgResponse");
					curDayJsonObj.Add("FFunctionValue", avgRes);
					statisticalDatasJsonArr.Add(curDayJsonObj);
					curDayJsonObj = new JSONObject();
					string maxRes = item["FMAXRESPONSE"].ToString();
					curDayJsonObj.Add("FColumn", "MaxResponse");
					curDayJsonObj.Add("FFunctionValue", maxRes);
					statisticalDatasJsonArr.Add(curDayJsonObj);
				}
			}
			return globalData;
		}

		/// <summary>
		/// Returns the array under curKey, creating and attaching an empty one when the key is
		/// absent or does not hold an array.
		/// </summary>
		private JSONArray GetJsonArr(string curKey, JSONObject sourceJsonObj)
		{
			JSONArray jsonArr = null;
			if (sourceJsonObj.ContainsKey(curKey))
			{
				jsonArr = sourceJsonObj[curKey] as JSONArray;
			}
			if (null == jsonArr)
			{
				jsonArr = new JSONArray();
				sourceJsonObj.Add(curKey, jsonArr);
				return jsonArr;
			}
			return jsonArr;
		}

		/// <summary>
		/// Searches from the end so the latest matching object wins. On a miss it appends a new
		/// object that already carries curKey, so every object in the array can be compared by that
		/// key later.
		/// </summary>
		private bool HasCurJsonObj(string curKey, string curValue, JSONArray sourceJsonObjs, out JSONObject curJsonObj)
		{
			int curCnt = sourceJsonObjs.Count;
			for (int i = curCnt - 1; i >= 0; i--)
			{
				JSONObject item = sourceJsonObjs[i] as JSONObject;
				if (item[curKey].ToString() == curValue)
				{
					curJsonObj = item;
					return true;
				}
			}
			curJsonObj = new JSONObject();
			curJsonObj.Add(curKey, curValue);
			sourceJsonObjs.Add(curJsonObj);
			return false;
		}
		//插入发送表
		private void SaveCounterForSend(Context ctx)
		{
			// Aggregates unsent raw rows from before today into the send table, weighting the
			// average by count: averages 100 over 1 operation and 300 over 3 give (100 + 900) / 4
			// = 250. This must run before ClearCounter, which marks those same rows done; the
			// reverse order would mark them without sending them.
			DBUtils.Execute(ctx, statisticsSql, new List<SqlParam>
			{
				new SqlParam("@FPERIOD", KDDbType.AnsiString, DateTime.Now.ToString("yyyyMMdd"))
			});
		}
        //清理
        private void ClearCounter(Context ctx)
		{
			//更新原始表
			DBUtils.Execute(ctx, deleteSourceTableSQL, new List<SqlParam>
			{
				new SqlParam("@FPERIOD", KDDbType.AnsiString, DateTime.Now.ToString("yyyyMMdd"))
			});
			//清理原始表
			DBUtils.Execute(ctx, deleteExpireAgoData, new List<SqlParam>
			{
				new SqlParam("@FPERIOD", KDDbType.AnsiString, DateTime.Now.AddDays(keepDuration).ToString("yyyyMMdd"))
			});
			//清理发送表
			DBUtils.Execute(ctx, deleteForSendExpireAgoData, new List<SqlParam>
			{
				new SqlParam("@FPERIOD", KDDbType.AnsiString, DateTime.Now.AddDays(keepForSendDuration).ToString("yyyyMMdd"))
			});
			//目前统计信息需要立即使用插入数据后对表进行分析
			//SQL Server
			if (ctx.DatabaseType == DatabaseType.MS_SQL_Server)
			{
				// On SQL Server both tables are reindexed after the inserts and deletes so their
				// statistics are current.
				DBUtils.Execute(ctx, "/*dialect*/ dbcc dbreindex(T_BAS_USEREXPERIENCEFORSEND)");
				DBUtils.Execute(ctx, "/*dialect*/ dbcc dbreindex(T_BAS_USEREXPERIENCE)");
			}
			//Oracle
			else if (ctx.DatabaseType == DatabaseType.Oracle || ctx.DatabaseType == DatabaseType.Oracle10 || ctx.DatabaseType == DatabaseType.Oracle9)
			{
				// On the listed Oracle types the tables are analyzed instead; other database types
				// skip this step.
				DBUtils.Execute(ctx, "/*dialect*/ analyze table T_BAS_USEREXPERIENCEFORSEND compute statistics");
				DBUtils.Execute(ctx, "/*dialect*/ analyze table T_BAS_USEREXPERIENCE compute statistics");
			}
		}
		#endregion
		/// <summary>
		/// Tags each behavior built in CollectInBackground.
		/// </summary>
		public InfoCollectorEnum InfoCollector
		{
			get
			{
				return InfoCollectorEnum.InfoUserOperation;
			}
		}


		/// <summary>
		/// Always false for this collector.
		/// </summary>
		public bool IsCollectByManager
		{
			get { return false; }
		}
	}
}
