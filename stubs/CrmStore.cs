// Stand-in for the vendor's CRM server: an in-memory store of records, picklist metadata and
// sign-in accounts, loaded from the JSON data file that the appSetting "CrmDataFile" names.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Belvidex.Adapters.Platform.Core
{
    public class CrmStore
    {
        private static CrmStore current;
        private readonly Dictionary<string, JObject> entities = new Dictionary<string, JObject>();
        private readonly Dictionary<string, List<Dictionary<string, object>>> records = new Dictionary<string, List<Dictionary<string, object>>>();

        public static CrmStore Current
        {
            get
            {
                if (current == null)
                {
                    Load();
                }
                return current;
            }
        }

        public JArray Accounts { get; private set; }

        public static void Load()
        {
            var file = ConfigurationManager.AppSettings["CrmDataFile"];
            var root = System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory;
            var data = JObject.Parse(File.ReadAllText(Path.GetFullPath(Path.Combine(root, file))));
            var store = new CrmStore();
            store.Accounts = (JArray)data["accounts"] ?? new JArray();
            foreach (var entity in ((JObject)data["entities"]).Properties())
            {
                var definition = (JObject)entity.Value;
                store.entities[entity.Name] = definition;
                store.records[entity.Name] = ((JArray)definition["records"] ?? new JArray())
                    .Select(r => ((JObject)r).Properties().ToDictionary(p => p.Name, p => ((JValue)p.Value).Value))
                    .ToList();
            }
            current = store;
        }

        public string PrimaryIdAttribute(string entityName)
        {
            JObject definition;
            return entities.TryGetValue(entityName, out definition) && definition["primaryId"] != null
                ? (string)definition["primaryId"]
                : entityName + "id";
        }

        public string PrimaryNameAttribute(string entityName)
        {
            JObject definition;
            return entities.TryGetValue(entityName, out definition) ? (string)definition["primaryName"] : null;
        }

        public string LookupTarget(string entityName, string attribute)
        {
            JObject definition;
            return entities.TryGetValue(entityName, out definition) ? (string)definition["lookups"]?[attribute] : null;
        }

        public JObject OptionSet(string entityName, string attribute)
        {
            JObject definition;
            return entities.TryGetValue(entityName, out definition) ? definition["optionsets"]?[attribute] as JObject : null;
        }

        public List<Dictionary<string, object>> Records(string entityName)
        {
            lock (this)
            {
                List<Dictionary<string, object>> list;
                return records.TryGetValue(entityName, out list) ? list.Select(r => new Dictionary<string, object>(r)).ToList() : new List<Dictionary<string, object>>();
            }
        }

        public Dictionary<string, object> Retrieve(string entityName, Guid id)
        {
            return Records(entityName).FirstOrDefault(r => Matches(r[PrimaryIdAttribute(entityName)], id));
        }

        public void Upsert(string entityName, Guid id, IDictionary<string, object> values)
        {
            lock (this)
            {
                if (!records.ContainsKey(entityName))
                {
                    records[entityName] = new List<Dictionary<string, object>>();
                }
                var idAttribute = PrimaryIdAttribute(entityName);
                var record = records[entityName].FirstOrDefault(r => Matches(r[idAttribute], id));
                if (record == null)
                {
                    record = new Dictionary<string, object> { { idAttribute, id }, { "statecode", "Active" }, { "statuscode", 1 } };
                    records[entityName].Add(record);
                }
                foreach (var value in values)
                {
                    record[value.Key] = value.Value;
                }
            }
        }

        public string Format(string entityName, string attribute, object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            var options = OptionSet(entityName, attribute);
            if (options != null)
            {
                var label = options[Normalize(value)];
                return label == null ? Normalize(value) : (string)label;
            }

            var target = LookupTarget(entityName, attribute);
            if (target != null)
            {
                var record = Retrieve(target, new Guid(Normalize(value)));
                object name = null;
                return record != null && record.TryGetValue(PrimaryNameAttribute(target) ?? "", out name) ? Format(target, PrimaryNameAttribute(target), name) : string.Empty;
            }

            if (value is DateTime)
            {
                return ((DateTime)value).ToShortDateString();
            }
            if (value is bool)
            {
                return (bool)value ? "Yes" : "No";
            }
            if (value is decimal || value is double)
            {
                return Convert.ToDecimal(value).ToString("N2");
            }
            return Convert.ToString(value, CultureInfo.CurrentCulture);
        }

        // Values compare the way the CRM does: a Guid meets its text, a bool meets 1 or 0, numbers meet by value.
        public static bool Matches(object left, object right)
        {
            if (left == null || right == null)
            {
                return left == null && right == null;
            }
            return string.Equals(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);
        }

        public static string Normalize(object value)
        {
            if (value is Guid)
            {
                return ((Guid)value).ToString("D");
            }
            if (value is bool)
            {
                return (bool)value ? "1" : "0";
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("o");
            }
            if (value is Enum)
            {
                return Convert.ToInt32(value).ToString(CultureInfo.InvariantCulture);
            }
            if (value is int || value is long || value is decimal || value is double)
            {
                return Convert.ToDecimal(value).ToString("G29", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static int Compare(object left, object right)
        {
            if (left == null || right == null)
            {
                return left == null ? (right == null ? 0 : -1) : 1;
            }
            if (left is DateTime && right is DateTime)
            {
                return ((DateTime)left).CompareTo((DateTime)right);
            }
            decimal l, r;
            if (!(left is string) && !(right is string) && decimal.TryParse(Normalize(left), NumberStyles.Any, CultureInfo.InvariantCulture, out l)
                && decimal.TryParse(Normalize(right), NumberStyles.Any, CultureInfo.InvariantCulture, out r))
            {
                return l.CompareTo(r);
            }
            return string.Compare(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);
        }
    }
}
