// Stand-in for the vendor's CRM business-object layer (Belvidex.Components.Crm.BusinessObjects):
// typed views over CRM records, and queries with filters, inner-joined links, ordering and paging
// that run against the in-memory CrmStore.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Belvidex.Adapters.Platform.Core;

namespace Belvidex.Components.Crm.BusinessObjects
{
    public class DynamicBusinessObject
    {
        public CrmEntity CrmEntity { get; protected internal set; }

        public Guid Id
        {
            get { return CrmEntity.Id; }
        }

        public string PrimaryFieldValue
        {
            get
            {
                var name = CrmStore.Current.PrimaryNameAttribute(CrmEntity.LogicalName);
                return name == null ? null : CrmEntity[name].PropertyDisplayValue;
            }
        }

        public void SetPropertyValue(string name, object value)
        {
            CrmEntity.SetPropertyValue(name, value);
        }

        protected T GetValue<T>([CallerMemberName] string name = null)
        {
            object value;
            if (!CrmEntity.Properties.TryGetValue(name, out value) || value == null)
            {
                return default(T);
            }
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type == typeof(Guid))
            {
                return (T)(object)new Guid(CrmStore.Normalize(value));
            }
            if (type == typeof(DateTimeAttribute))
            {
                return (T)(object)new DateTimeAttribute(value, null);
            }
            return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        protected void SetValue(object value, [CallerMemberName] string name = null)
        {
            CrmEntity.SetPropertyValue(name, value);
        }

        protected string GetDisplayValue([CallerMemberName] string name = null)
        {
            return CrmEntity[name.Substring(0, name.Length - "_displayvalue".Length)].PropertyDisplayValue;
        }

        internal static string EntityNameOf(Type type)
        {
            var field = type.GetField("EntityLogicalName", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            return field == null ? null : (string)field.GetValue(null);
        }

        internal static T Wrap<T>(string entityName, IDictionary<string, object> record) where T : DynamicBusinessObject
        {
            var instance = (T)Activator.CreateInstance(typeof(T));
            var idAttribute = CrmStore.Current.PrimaryIdAttribute(entityName);
            instance.CrmEntity = new CrmEntity(entityName, new Guid(CrmStore.Normalize(record[idAttribute])), record);
            return instance;
        }
    }

    public class DynamicEntityBusinessObject : DynamicBusinessObject
    {
        public string statecode
        {
            get { return GetValue<string>(); }
        }

        public int? statuscode
        {
            get { return GetValue<int?>(); }
            set { SetValue(value); }
        }

        public string statuscode_displayvalue
        {
            get { return GetDisplayValue(); }
        }

        public static T Create<T>() where T : DynamicEntityBusinessObject
        {
            return Wrap<T>(EntityNameOf(typeof(T)), new Dictionary<string, object> { { CrmStore.Current.PrimaryIdAttribute(EntityNameOf(typeof(T))), Guid.NewGuid() } });
        }

        public static T Create<T>(Guid id) where T : DynamicEntityBusinessObject
        {
            var record = CrmStore.Current.Retrieve(EntityNameOf(typeof(T)), id);
            return record == null ? null : Wrap<T>(EntityNameOf(typeof(T)), record);
        }

        public void Save()
        {
            CrmStore.Current.Upsert(CrmEntity.LogicalName, Id, CrmEntity.Properties);
        }

        public void Refresh()
        {
            CrmEntity = new CrmEntity(CrmEntity.LogicalName, Id, CrmStore.Current.Retrieve(CrmEntity.LogicalName, Id));
        }

        public void SetState(int status)
        {
            var state = new Dictionary<string, object> { { "statecode", status == 2 ? "Inactive" : "Active" }, { "statuscode", status } };
            CrmStore.Current.Upsert(CrmEntity.LogicalName, Id, state);
            foreach (var value in state)
            {
                CrmEntity.Properties[value.Key] = value.Value;
            }
        }
    }

    public class AnnotationBusinessObject : DynamicEntityBusinessObject
    {
        public const string EntityLogicalName = "annotation";

        public string filename { get { return GetValue<string>(); } set { SetValue(value); } }
        public string documentbody { get { return GetValue<string>(); } set { SetValue(value); } }
        public string mimetype { get { return GetValue<string>(); } set { SetValue(value); } }
        public string subject { get { return GetValue<string>(); } set { SetValue(value); } }
        public Guid? objectid { get { return GetValue<Guid?>(); } set { SetValue(value); } }
        public string objecttypecode { get { return GetValue<string>(); } set { SetValue(value); } }
    }

    public static class BusinessObjectFactory
    {
        public static Type RetrieveConcreteBusinessObjectFamilyType(Type familyType, string entityName, Type[] excludedTypes)
        {
            var candidates = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .Where(t => !t.IsAbstract && familyType.IsAssignableFrom(t) && !excludedTypes.Contains(t) && t.GetConstructor(Type.EmptyTypes) != null
                            && DynamicBusinessObject.EntityNameOf(t) == entityName)
                .ToList();
            return candidates.FirstOrDefault(t => !candidates.Any(c => c != t && t.IsAssignableFrom(c))) ?? familyType;
        }
    }

    public class LinkWrapper
    {
        private readonly List<Tuple<string, object, ConditionOperator>> filters = new List<Tuple<string, object, ConditionOperator>>();
        private readonly List<LinkWrapper> links = new List<LinkWrapper>();

        public LinkWrapper(string fromEntityName, string fromAttributeName, string toEntityName, string toAttributeName)
        {
            FromEntityName = fromEntityName;
            FromAttributeName = fromAttributeName;
            ToEntityName = toEntityName;
            ToAttributeName = toAttributeName;
        }

        public string FromEntityName { get; private set; }
        public string FromAttributeName { get; private set; }
        public string ToEntityName { get; private set; }
        public string ToAttributeName { get; private set; }
        public string EntityAlias { get; set; }
        public string[] Columns { get; set; }

        public void AppendFilter(string attributeName, object value)
        {
            AppendFilter(attributeName, value, ConditionOperator.Equal);
        }

        public void AppendFilter(string attributeName, object value, ConditionOperator conditionOperator, LogicalOperator logicalOperator = LogicalOperator.And)
        {
            filters.Add(Tuple.Create(attributeName, value, conditionOperator));
        }

        public void AppendFilters(string attributeName, IEnumerable values, ConditionOperator conditionOperator = ConditionOperator.In)
        {
            filters.Add(Tuple.Create(attributeName, (object)values.Cast<object>().ToList(), conditionOperator));
        }

        // As on the CRM server, a link joins from the entity of the query or link that it is appended to.
        public void AppendLink(LinkWrapper link)
        {
            if (link.FromEntityName != ToEntityName)
            {
                throw new InvalidOperationException("A link from " + link.FromEntityName + " can not be appended to " + ToEntityName + ".");
            }
            links.Add(link);
        }

        // A link is an inner join: the record is kept when a linked record meets the link's filters and links.
        internal bool Matches(IDictionary<string, object> from)
        {
            object value;
            from.TryGetValue(FromAttributeName, out value);
            return value != null && CrmStore.Current.Records(ToEntityName)
                .Any(to => { object key; to.TryGetValue(ToAttributeName, out key); return CrmStore.Matches(key, value) && MatchesFilters(to); });
        }

        internal bool MatchesFilters(IDictionary<string, object> record)
        {
            return filters.All(f => Matches(record, f.Item1, f.Item2, f.Item3)) && links.All(l => l.Matches(record));
        }

        private static bool Matches(IDictionary<string, object> record, string attributeName, object expected, ConditionOperator conditionOperator)
        {
            object value;
            record.TryGetValue(attributeName, out value);
            switch (conditionOperator)
            {
                case ConditionOperator.NotEqual:
                    return value != null && !CrmStore.Matches(value, expected);
                case ConditionOperator.In:
                    return ((IEnumerable)expected).Cast<object>().Any(e => CrmStore.Matches(value, e));
                case ConditionOperator.GreaterEqual:
                    return value != null && CrmStore.Compare(value, expected) >= 0;
                case ConditionOperator.LessEqual:
                    return value != null && CrmStore.Compare(value, expected) <= 0;
                default:
                    return CrmStore.Matches(value, expected);
            }
        }
    }

    public class QueryWrapper : LinkWrapper
    {
        private readonly List<Tuple<string, OrderType>> orders = new List<Tuple<string, OrderType>>();

        // The execution option chooses a cache on the real platform; this store has none, so every option reads the records.
        public QueryWrapper(string entityName, DataRequestExecutionOption executionOption = DataRequestExecutionOption.Default)
            : base(entityName, null, entityName, null)
        {
        }

        public int PageNumber { get; set; }
        public int Count { get; set; }

        public void AppendOrder(string attributeName, OrderType orderType = OrderType.Ascending)
        {
            orders.Add(Tuple.Create(attributeName, orderType));
        }

        public DynamicEntityBusinessObject[] Execute()
        {
            var type = BusinessObjectFactory.RetrieveConcreteBusinessObjectFamilyType(typeof(DynamicEntityBusinessObject), ToEntityName, new Type[0]);
            return Records().Select(r => (DynamicEntityBusinessObject)typeof(DynamicBusinessObject).GetMethod("Wrap", BindingFlags.NonPublic | BindingFlags.Static)
                .MakeGenericMethod(type).Invoke(null, new object[] { ToEntityName, r })).ToArray();
        }

        public T[] Execute<T>() where T : DynamicBusinessObject
        {
            return Records().Select(r => DynamicBusinessObject.Wrap<T>(ToEntityName, r)).ToArray();
        }

        public T ExecuteFirstOrNull<T>() where T : DynamicBusinessObject
        {
            return Execute<T>().FirstOrDefault();
        }

        public bool ExecuteExists()
        {
            return Records().Any();
        }

        private IEnumerable<IDictionary<string, object>> Records()
        {
            IEnumerable<Dictionary<string, object>> found = CrmStore.Current.Records(ToEntityName).Where(MatchesFilters).ToList();
            foreach (var order in orders)
            {
                var attribute = order.Item1;
                Func<Dictionary<string, object>, object> key = r => { object v; r.TryGetValue(attribute, out v); return v; };
                var comparer = Comparer<object>.Create(CrmStore.Compare);
                var ordered = found as IOrderedEnumerable<Dictionary<string, object>>;
                found = order.Item2 == OrderType.Descending
                    ? (ordered == null ? found.OrderByDescending(key, comparer) : ordered.ThenByDescending(key, comparer))
                    : (ordered == null ? found.OrderBy(key, comparer) : ordered.ThenBy(key, comparer));
            }
            if (PageNumber > 0 && Count > 0)
            {
                found = found.Skip((PageNumber - 1) * Count).Take(Count);
            }
            var idAttribute = CrmStore.Current.PrimaryIdAttribute(ToEntityName);
            return found.Select(r => Columns == null ? r : r.Where(p => p.Key == idAttribute || Columns.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value));
        }
    }
}
