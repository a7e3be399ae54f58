using Kingdee.BOS.Contracts;
using Kingdee.BOS.BusinessEntity.OperateLogBoard;
using System.Collections.Generic;

namespace Kingdee.BOS.App.LogService.OperateLogBoard
{
    /// <summary>
    /// 操作日志看板
    /// </summary>
    public class LogBoardService : ILogBoardService
    {
        /// <summary>
        /// 获取操作对象类型操作耗时对比信息
        /// </summary>
        public ObjOperatesCompAvgTime GetObjOpTimeComp(Context ctx, ObjOperatesCompPara objOpCompPara)
        {
            // A null from the reader reaches the caller unchanged.
            // Each call builds a fresh reader bound to the caller's context; no reader state is
            // shared between calls.
            var logBoardReader = new LogBoardReader(ctx);
            return logBoardReader.GetObjOpTimeConsumed(objOpCompPara);
        }
        /// <summary>
        /// 获取操作对象类型操作平均耗时趋势信息
        /// </summary>
        public ObjOperatesAvgTime GetObjOpTimeTrend(Context ctx, ObjOperatesAvgTimePara objOpAvgTimePara)
        {
            var logBoardReader = new LogBoardReader(ctx);
            return logBoardReader.GetObjOpTimeTrend(objOpAvgTimePara);
        }
        /// <summary>
        /// 获取操作次数前X的操作的操作信息及耗时
        /// </summary>
        public List<ObjOperateNumAndTime> GetObjOpTimeTop(Context ctx, ObjOperatesAvgTimeTopPara objOpTimeTopPara)
        {
            // As in the other methods, the reader's return value is what the caller sees.
            var logBoardReader = new LogBoardReader(ctx);
            return logBoardReader.GetObjOpTimeTop(objOpTimeTopPara);
        }
        /// <summary>
        /// 获取操作列表
        /// </summary>
        public List<string> GetOperationList(Context ctx)
        {
            var logBoardReader = new LogBoardReader(ctx);
            return logBoardReader.GetOperationList();
        }
    }
}
