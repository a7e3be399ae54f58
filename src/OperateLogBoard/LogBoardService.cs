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
            // The initial instance is replaced by the reader's result, so a null from the reader
            // reaches the caller unchanged.
            ObjOperatesCompAvgTime objOpTimeComp = new ObjOperatesCompAvgTime();
            // Each call builds a fresh reader bound to the caller's context; no reader state is
            // shared between calls.
            var logBoardReader = new LogBoardReader(ctx);
            objOpTimeComp = logBoardReader.GetObjOpTimeConsumed(objOpCompPara);
            return objOpTimeComp;
        }
        /// <summary>
        /// 获取操作对象类型操作平均耗时趋势信息
        /// </summary>
        public ObjOperatesAvgTime GetObjOpTimeTrend(Context ctx, ObjOperatesAvgTimePara objOpAvgTimePara)
        {
            ObjOperatesAvgTime objOpTimeTrend = new ObjOperatesAvgTime();
            var logBoardReader = new LogBoardReader(ctx);
            objOpTimeTrend = logBoardReader.GetObjOpTimeTrend(objOpAvgTimePara);
            return objOpTimeTrend;
        }
        /// <summary>
        /// 获取操作次数前X的操作的操作信息及耗时
        /// </summary>
        public List<ObjOperateNumAndTime> GetObjOpTimeTop(Context ctx, ObjOperatesAvgTimeTopPara objOpTimeTopPara)
        {
            // As in the other methods, the empty list is discarded; the reader's return value is
            // what the caller sees.
            List<ObjOperateNumAndTime> objInfoTopTime = new List<ObjOperateNumAndTime>();
            var logBoardReader = new LogBoardReader(ctx);
            objInfoTopTime = logBoardReader.GetObjOpTimeTop(objOpTimeTopPara);
            return objInfoTopTime;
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
