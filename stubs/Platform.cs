// Stand-in for the vendor's CRM platform adapter (Belvidex.Adapters.Platform.Core): entity records,
// typed date values, query options and attribute metadata, served from the in-memory CrmStore.
using System;
using System.Collections.Generic;
using System.Linq;
using Belvidex.Adapters.Platform.Core.Metadata;

namespace Belvidex.Adapters.Platform.Core
{
    public enum DataRequestExecutionOption
    {
        Default,
        None,
        Original
    }

    public enum ConditionOperator
    {
        Equal,
        NotEqual,
        In,
        GreaterEqual,
        LessEqual
    }

    public enum LogicalOperator
    {
        And
    }

    public enum OrderType
    {
        Ascending,
        Descending
    }

    public enum SortDirection
    {
        Ascending,
        Descending
    }

    public class DateTimeAttribute
    {
        public DateTimeAttribute(DateTime value, TimeZoneInfo timeZone)
        {
            Value = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(value, DateTimeKind.Unspecified), timeZone, TimeZoneInfo.Local);
        }

        public DateTimeAttribute(object value, AttributeMetadata metadata)
        {
            Value = Convert.ToDateTime(value);
        }

        public DateTime Value { get; private set; }

        public static implicit operator DateTimeAttribute(DateTime value)
        {
            return new DateTimeAttribute(value, TimeZoneInfo.Local);
        }
    }

    public class CrmProperty
    {
        public string PropertyDisplayValue { get; set; }
    }

    public class CrmEntity
    {
        public CrmEntity(string logicalName, Guid id, IDictionary<string, object> properties)
        {
            LogicalName = logicalName;
            Id = id;
            Properties = new Dictionary<string, object>(properties);
            Properties[CrmStore.Current.PrimaryIdAttribute(logicalName)] = id;
        }

        public string LogicalName { get; private set; }
        public Guid Id { get; private set; }
        public Dictionary<string, object> Properties { get; private set; }

        public CrmProperty this[string name]
        {
            get { return new CrmProperty { PropertyDisplayValue = CrmStore.Current.Format(LogicalName, name, Raw(name)) }; }
        }

        public object GetPropertyValue(string name)
        {
            var value = Raw(name);
            return value is DateTime ? new DateTimeAttribute(value, null) : value;
        }

        public void SetPropertyValue(string name, object value)
        {
            var date = value as DateTimeAttribute;
            Properties[name] = date != null ? date.Value : value;
        }

        private object Raw(string name)
        {
            object value;
            return Properties.TryGetValue(name, out value) ? value : null;
        }
    }

    public class PlatformContext
    {
        private static readonly PlatformContext current = new PlatformContext();

        public static PlatformContext Current
        {
            get { return current; }
        }

        public MetadataRequestHandler MetadataRequestHandler
        {
            get { return new MetadataRequestHandler(); }
        }
    }

    public class MetadataRequestHandler
    {
        public AttributeMetadata RetrieveAttributeMetadata(string entityName, string attributeName)
        {
            var options = CrmStore.Current.OptionSet(entityName, attributeName);
            if (options == null)
            {
                return new AttributeMetadata();
            }
            return new PicklistAttributeMetadata
            {
                Options = options.Properties()
                    .Select(o => new OptionMetadata { Value = int.Parse(o.Name), Label = new Label { UserLocLabel = new LocalizedLabel { Label = (string)o.Value } } })
                    .ToArray()
            };
        }
    }
}

namespace Belvidex.Adapters.Platform.Core.Metadata
{
    public class AttributeMetadata
    {
    }

    public class PicklistAttributeMetadata : AttributeMetadata
    {
        public OptionMetadata[] Options { get; set; }
    }

    public class OptionMetadata
    {
        public int? Value { get; set; }
        public Label Label { get; set; }
    }

    public class Label
    {
        public LocalizedLabel UserLocLabel { get; set; }
    }

    public class LocalizedLabel
    {
        public string Label { get; set; }
    }
}

namespace Belvidex.Adapters.Platform.Core.CacheReader
{
    public static class DynamicEntityCacheSpecification
    {
        public static void PreCache()
        {
            CrmStore.Load();
        }
    }
}
