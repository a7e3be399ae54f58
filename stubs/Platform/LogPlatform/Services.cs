// Stand-in for the platform services that the WebAPI log asks for names (IPermissionService, IMetaDataService with
// AbstractBusinessMetadata) and for the SQL timing contract (ILogSqlHelper). The names come from the settings file:
// "SubSystemNames": { "<subsystem id>": { "<LCID>": "name" } }, "ObjectTypeNames": { "<form id>": { "<LCID>": "name" } }.
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.Core.Metadata
{
    public partial class AbstractBusinessMetadata
    {
        public LocaleValue Name { get; set; }
    }
}

namespace Kingdee.BOS.Contracts
{
    public partial interface IPermissionService
    {
        LocaleValue GetSubSystemNameById(Context ctx, string subSystemId);
    }

    public partial interface IMetaDataService
    {
        AbstractBusinessMetadata Load(Context ctx, string id, bool isShowed);
    }

    public partial interface ILogSqlHelper
    {
        void Persistence(Context ctx, string[] strArray);
    }
}

namespace Kingdee.BOS.Stubs
{
    public partial class PermissionService : IPermissionService
    {
        /// <summary>The subsystem's names by locale; empty (never null) for an unknown id.</summary>
        public LocaleValue GetSubSystemNameById(Context ctx, string subSystemId)
        {
            return LocaleNames.From("SubSystemNames", subSystemId) ?? new LocaleValue();
        }
    }

    public partial class MetaDataService : IMetaDataService
    {
        /// <summary>The form's metadata (its names), null for an unknown id.</summary>
        public AbstractBusinessMetadata Load(Context ctx, string id, bool isShowed)
        {
            LocaleValue name = LocaleNames.From("ObjectTypeNames", id);
            return name == null ? null : new AbstractBusinessMetadata { Name = name };
        }
    }

    internal static class LocaleNames
    {
        /// <summary>The names of one id in a settings section of { id: { LCID: name } }, null when absent.</summary>
        public static LocaleValue From(string section, string id)
        {
            JObject names = (Settings.Data[section] as JObject)?[id ?? ""] as JObject;
            if (names == null) return null;
            var value = new LocaleValue();
            foreach (JProperty p in names.Properties()) value[int.Parse(p.Name)] = (string)p.Value;
            return value;
        }
    }
}
