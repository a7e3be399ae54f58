// Stand-in for the platform's form metadata: FormMetadata/BusinessInfo/Field and
// MetaDataServiceHelper.Load, which knows the two operation-log backup forms whose field lists the backup reads.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Metadata;

namespace Kingdee.BOS.Core.Metadata
{
    public abstract partial class AbstractMetadata
    {
        public string Id { get; set; }
    }

    public partial class AbstractBusinessMetadata : AbstractMetadata
    {
    }

    public partial class FormMetadata : AbstractBusinessMetadata
    {
        public BusinessInfo BusinessInfo { get; set; }
    }

    public partial class BusinessInfo
    {
        private readonly List<Field> fields = new List<Field>();
        public BusinessInfo(IEnumerable<Field> fields) { this.fields.AddRange(fields); }
        public List<Field> GetFieldList() { return fields.ToList(); }
    }

    public partial class Field
    {
        public LocaleValue Name { get; set; }
        public string FieldName { get; set; }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static partial class MetaDataServiceHelper
    {
        // The two list forms of the operation-log backup: field name (the column) and caption (the xlsx header).
        private static readonly Dictionary<string, string[][]> forms = new Dictionary<string, string[][]>(StringComparer.OrdinalIgnoreCase)
        {
            ["BOS_OperateLogBK"] = new[]
            {
                new[] { "FUSERID", "操作用户" }, new[] { "FLOGONORGID", "当前组织" }, new[] { "FDATETIME", "操作时间" },
                new[] { "FSUBSYSTEMID", "子系统" }, new[] { "FCOMPUTERNAME", "FCOMPUTERNAME" }, new[] { "FIPADDRESS", "IP地址" },
                new[] { "FDESCRIPTION", "操作描述" }, new[] { "FENVIRONMENT", "操作场景" }, new[] { "FOBJECTTYPEID", "业务对象" },
                new[] { "FOPERATENAME", "操作名称" }, new[] { "FBKDATETIME", "备份时间" }, new[] { "FBKUSERID", "FBKUSERID" },
                new[] { "FCLIENTIP", "客户端IP" }, new[] { "FGateWayIP", "网关IP" }, new[] { "FCLIENTGATEWAYIP", "客户端网关IP" },
                new[] { "FSERVERHOSTNAME", "服务器主机名" }, new[] { "FINTERID", "对象内码" }, new[] { "FENCODEID", "FENCODEID" },
                new[] { "FTIMECONSUMING", "FTIMECONSUMING" },
            },
            ["BAS_OperateLogBK"] = new[]
            {
                new[] { "fname", "操作用户" }, new[] { "FINTERID", "对象内码" }, new[] { "FSERVERHOSTNAME", "服务器主机名" },
                new[] { "FCLIENTGATEWAYIP", "客户端网关IP" }, new[] { "flogonorgname", "当前组织" }, new[] { "FDATETIME", "操作时间" },
                new[] { "fsubsystemname", "子系统" }, new[] { "FCOMPUTERNAME", "FCOMPUTERNAME" }, new[] { "FIPADDRESS", "IP地址" },
                new[] { "FDESCRIPTION", "操作描述" }, new[] { "FCLIENTIP", "客户端IP" }, new[] { "FGATEWAYIP", "网关IP" },
                new[] { "fenvironmentname", "操作场景" }, new[] { "fobjecttypename", "业务对象" }, new[] { "FOPERATENAME", "操作名称" },
                new[] { "FBKDATETIME", "备份时间" }, new[] { "fbkusername", "fbkusername" }, new[] { "FENCODEID", "FENCODEID" },
                new[] { "FTIMECONSUMING", "FTIMECONSUMING" },
            },
        };

        /// <summary>The metadata of a form; the stand-in knows the operation-log backup forms.</summary>
        public static AbstractMetadata Load(Context ctx, string formId, bool loadReferenceMetadata = true)
        {
            string[][] fields;
            // Only the two operation-log backup forms in the table above are held here, matched by
            // id ignoring case; any other id, or a null id, throws NotSupportedException, whereas
            // the platform's helper loads the metadata of the forms the platform defines.
            if (formId == null || !forms.TryGetValue(formId, out fields))
                throw new NotSupportedException("The metadata stand-in does not hold the form " + formId);
            return new FormMetadata
            {
                Id = formId,
                Name = new LocaleValue { [2052] = formId },
                BusinessInfo = new BusinessInfo(fields.Select(f => new Field { FieldName = f[0], Name = new LocaleValue { [2052] = f[1] } }))
            };
        }
    }
}
