// Stand-in for the platform's operation-log board entities (Kingdee.BOS.BusinessEntity.OperateLogBoard) and its
// service contract ILogBoardService.
using System;
using System.Collections.Generic;
using Kingdee.BOS.BusinessEntity.OperateLogBoard;

namespace Kingdee.BOS.BusinessEntity.OperateLogBoard
{
    public partial class ObjOperatesCompPara
    {
        public string ObjectTypeId { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
        public DateTime CompareBeginTime { get; set; }
        public DateTime CompareEndTime { get; set; }
        public List<string> OperateNames { get; set; }
    }

    public partial class ObjOperatesCompAvgTime
    {
        public string ObjectTypeId { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
        public DateTime CompareBeginTime { get; set; }
        public DateTime CompareEndTime { get; set; }
        public List<OperateCompareAvgTime> OperateCompareTimes { get; set; }
    }

    public partial class OperateCompareAvgTime
    {
        public string OperateName { get; set; }
        public decimal AvgTimeConsumed { get; set; }
        public decimal CompareAvgTimeConsumed { get; set; }
    }

    public partial class ObjOperatesAvgTimePara
    {
        public string ObjectTypeId { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
        public List<string> OperateNames { get; set; }
    }

    public partial class ObjOperatesAvgTimeTopPara
    {
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
        public int TopNum { get; set; }
    }

    public partial class ObjOperatesAvgTime
    {
        public string ObjectTypeId { get; set; }
        public List<OperatesDateAvgTime> OperatesDateAvgTimes { get; set; }
    }

    public partial class OperatesDateAvgTime
    {
        public DateTime SpeciDate { get; set; }
        public List<OperateAvgTime> OperateAvgTimes { get; set; }
    }

    public partial class OperateAvgTime
    {
        public string OperateName { get; set; }
        public decimal AvgTimeConsumed { get; set; }
    }

    public partial class ObjOperateDayStastic
    {
        public string ObjectTypeId { get; set; }
        public string OperateName { get; set; }
        public DateTime OperateDate { get; set; }
        public decimal AvgTimeConsumed { get; set; }
        public decimal SumTimeConsumed { get; set; }
        public int NumOfTimes { get; set; }
    }

    public partial class ObjOperateNumAndTime
    {
        public string ObjectTypeId { get; set; }
        public string OperateName { get; set; }
        public int Rank { get; set; }
        public decimal AvgTimeConsumed { get; set; }
        public decimal SumTimeConsumed { get; set; }
        public int NumOfTimes { get; set; }
    }
}

namespace Kingdee.BOS.Contracts
{
    public partial interface ILogBoardService
    {
        ObjOperatesCompAvgTime GetObjOpTimeComp(Context ctx, ObjOperatesCompPara objOpCompPara);
        ObjOperatesAvgTime GetObjOpTimeTrend(Context ctx, ObjOperatesAvgTimePara objOpAvgTimePara);
        List<ObjOperateNumAndTime> GetObjOpTimeTop(Context ctx, ObjOperatesAvgTimeTopPara objOpTimeTopPara);
        List<string> GetOperationList(Context ctx);
    }
}
