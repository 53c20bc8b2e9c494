/*
 * Provides paged lookups for the API: id and name pairs for the active records of any entity, and
 * label and value pairs for a picklist attribute's options. Both lookups swallow every exception
 * and return an empty array, so a bad entity or field name looks the same as no data.
 */
using System;
using System.Linq;
using System.Xml.Serialization;

using Belvidex.Adapters.Platform.Core;
using Belvidex.Adapters.Platform.Core.Metadata;
using Belvidex.Components.Brileren.BusinessObjects;
using Belvidex.Components.Brileren.BusinessObjects.Customer;
using Belvidex.Components.Brileren.BusinessObjects.Education;
using Belvidex.Components.Brileren.BusinessObjects.Education.Model;
using Belvidex.Components.Crm.BusinessObjects;
using Belvidex.Components.Brileren.BusinessObjects.Microcredential;

using Belvidex.Applications.Brileren.Api.Controllers;

namespace Belvidex.Applications.Brileren.Api.Model
{
    [Serializable]
    public class NameList
    {
        public String Name { get; set; }
        public Guid Id { get; set; }

        /// <summary>
        /// pageIndex is zero-based for the caller. It is converted to the query's one-based page
        /// number, so 0 requests page 1.
        /// </summary>
        public static NameList[] GenericRetrieve(String entityName, Int32 pageSize, Int32 pageIndex)
        {
            pageIndex += 1;
            try
            {
                var query = new QueryWrapper(entityName);
                // Only records whose statecode is Active are returned.
                query.AppendFilter("statecode", "Active");
                query.PageNumber = pageIndex;
                query.Count = pageSize;
                var instances = query.Execute();
                if (instances != null && instances.Length > 0)
                {
                    var list = new NameList[instances.Length];
                    for (var i = 0; i < instances.Length; i++)
                    {
                        var instance = instances[i];
                        var n = new NameList();
                        n.Id = instance.Id;
                        n.Name = instance.PrimaryFieldValue;
                        list[i] = n;
                    }
                    // Sorting happens after paging, so names are ordered descending within this
                    // page only, not across all records.
                    return list.OrderByDescending(x => x.Name).ToArray();
                }
            }
            catch
            {
            }
            return new NameList[0];
        }
    }

    /// <summary>
    /// Serializable PDC row in which dates and earned credit are preformatted strings.
    /// </summary>
    [Serializable]
    public class PdcInformation
    {
        public String ActivityId { get; set; }
        public Guid ContactId { get; set; }
        public Guid PdcId { get; set; }
        public String ActivityName { get; set; }
        public Boolean Claimed { get; set; }
        public String StartDate { get; set; }
        public String EndDate { get; set; }
        public String Provider { get; set; }
        public String EarnedPdc { get; set; }
        public String Speaker { get; set; }
        public String ActivityFormat { get; set; }
        public Boolean IsImported { get; set; }
        public String Type { get; set; }
    }

    [Serializable]
    public class PicklistInformation
    {
        public String Name { get; set; }
        public Int32 Value { get; set; }

        /// <summary>
        /// pageIndex is zero-based and is not shifted here. With pageSize 10 and pageIndex 2, the
        /// first 20 options are skipped and options 21 to 30 are returned, in metadata order.
        /// </summary>
        public static PicklistInformation[] RetrievePicklistMetadata(String entityName, String fieldName, Int32 pageSize, Int32 pageIndex)
        {
            try
            {
                // If the field is not a picklist, the cast throws, and the catch below turns that
                // into an empty result.
                var pAttrMetadata = (PicklistAttributeMetadata)PlatformContext.Current.MetadataRequestHandler.RetrieveAttributeMetadata(entityName, fieldName);
                if (pAttrMetadata != null && pAttrMetadata.Options != null && (pAttrMetadata.Options.Count() > 0))
                {
                    var options = pAttrMetadata.Options.Skip((pageSize * pageIndex)).Take(pageSize).ToArray();
                    var picklistInfos = new PicklistInformation[options.Length];
                    for (var i = 0; i < options.Length; i++)
                    {
                        var item = new PicklistInformation();
                        // Each option's name is its user-localized label.
                        item.Name = options[i].Label.UserLocLabel.Label;
                        item.Value = options[i].Value.Value;
                        picklistInfos[i] = item;
                    }
                    return picklistInfos;
                }
            }
            catch
            {
            }
            return new PicklistInformation[0];
        }
    }
}
