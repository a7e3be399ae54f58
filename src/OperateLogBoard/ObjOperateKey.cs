using System;

namespace Kingdee.BOS.App.LogService.OperateLogBoard
{
    /// <summary>
    /// The key that LogBoardReader groups daily statistics by: an object type and an operation, equal by value.
    /// </summary>
    public class ObjOperateKey : IEquatable<ObjOperateKey>
    {
        public string ObjectTypeId { get; set; }

        public string OperateName { get; set; }

        public bool Equals(ObjOperateKey other)
        {
            return other != null && string.Equals(ObjectTypeId, other.ObjectTypeId) && string.Equals(OperateName, other.OperateName);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ObjOperateKey);
        }

        public override int GetHashCode()
        {
            return ((ObjectTypeId ?? "").GetHashCode() * 397) ^ (OperateName ?? "").GetHashCode();
        }
    }
}
