/*
 * Exposes activity search and lookup over Web API. Retrieve (POST) and Get (GET) run the same
 * pipeline: check the security key, resolve the sort property by reflection, fetch every matching
 * activity through ClassInformation.RetrieveActivities, wrap each one in ActivityInformation, then
 * sort and page in memory. GetById selects active classes by class number, joined to their
 * non-ad-hoc course and that course's provider. It then fetches every referenced location in one
 * second query and pairs each class with its location before wrapping it.
 */
using Belvidex.Applications.Crm.Shared.Events;
using Belvidex.Applications.Brileren.Api.Model;
using Belvidex.Applications.Brileren.Shared.Education;
using Belvidex.Components.Crm.BusinessObjects;
using Belvidex.Components.Brileren.BusinessObjects.Education;
using System;
using System.Linq;
using System.Reflection;
using System.Web.Http;
using Belvidex.Adapters.Platform.Core;
using Belvidex.Components.Brileren.BusinessObjects.Customer;
using Belvidex.Components.Crm.BusinessObjects.Education.Model;

namespace Belvidex.Applications.Brileren.Api.Controllers
{
	/// <summary>
	/// Class ActivityController.
	/// </summary>
	public class ActivityController : ApiController
	{
		/// <summary>
		/// Retrieves the specified activity begin date.
		/// </summary>
		/// <param name="activityBeginDate">The activity begin date.</param>
		/// <param name="activityEndDate">The activity end date.</param>
		/// <param name="functionalArea">The functional area.</param>
		/// <param name="competency">The competency.</param>
		/// <param name="activityFormat">The activity format.</param>
		/// <param name="country">The country.</param>
		/// <param name="state">The state.</param>
		/// <param name="provider">The provider.</param>
		/// <param name="keyword">The keyword.</param>
		/// <param name="pageSize">Size of the page.</param>
		/// <param name="pageIndex">Index of the page.</param>
		/// <param name="sortAttribute">The sort attribute.</param>
		/// <param name="sortDirection">The sort direction.</param>
		/// <returns>ActivityInformation[].</returns>
		[HttpPost]
		public ActivityInformation[] Retrieve(
			DateTime? activityBeginDate = null,
			DateTime? activityEndDate = null,
			Guid? functionalArea = null,
			Guid? competency = null,
			int? activityFormat = null,
			Guid? country = null,
			Guid? state = null,
			Guid? provider = null,
			string keyword = null,
			int? pageSize = 10,
			int? pageIndex = 0,
			string sortAttribute = "ActivityName",
			SortDirection? sortDirection = null)
		{
			// The key check runs before any parameter is read or any data is fetched.
			Security.ValidateSecurityKey();

			// Null, empty or whitespace-only sort names fall back to ActivityName, so the
			// reflection lookup below always receives a name.
			if (string.IsNullOrWhiteSpace(sortAttribute))
				sortAttribute = "ActivityName";

			// GetProperty matches a public instance property by exact, case-sensitive name. For an
			// unknown name such as "activityname" it returns null, every sort key becomes "", and
			// the stable OrderBy keeps items in the order RetrieveActivities produced.
			var sortProperty = typeof(ActivityInformation).GetProperty(sortAttribute);

			Security.ValidateSecurityKey();

			// A null direction sorts ascending. Keys are boxed property values compared with the
			// default comparer, so the chosen property's type must implement IComparable. Paging
			// happens after the full result is materialised and sorted: with pageSize 10 and
			// pageIndex 2, Skip(20) drops items 1–20 and Take(10) returns items 21–30. A null
			// pageSize becomes 10 and a null pageIndex becomes 0.
			return sortDirection == null || sortDirection == SortDirection.Ascending
				       ? ClassInformation.RetrieveActivities(activityBeginDate, activityEndDate, functionalArea, competency, activityFormat, country, state,
				                                             provider, keyword)
				                         .Select(x => new ActivityInformation(x))
				                         .OrderBy(x => sortProperty == null ? "" : sortProperty.GetValue(x, null))
				                         .Skip((pageSize ?? 10)*(pageIndex ?? 0))
				                         .Take(pageSize ?? 10)
				                         .ToArray()
				       : ClassInformation.RetrieveActivities(activityBeginDate, activityEndDate, functionalArea, competency, activityFormat, country, state,
				                                             provider, keyword)
				                         .Select(x => new ActivityInformation(x))
				                         .OrderByDescending(x => sortProperty == null ? "" : sortProperty.GetValue(x, null))
				                         .Skip((pageSize ?? 10)*(pageIndex ?? 0))
				                         .Take(pageSize ?? 10)
				                         .ToArray();
		}

		/// <summary>
		/// Gets the specified activity begin date.
		/// </summary>
		/// <param name="activityBeginDate">The activity begin date.</param>
		/// <param name="activityEndDate">The activity end date.</param>
		/// <param name="functionalArea">The functional area.</param>
		/// <param name="compentency">The compentency.</param>
		/// <param name="activityFormat">The activity format.</param>
		/// <param name="country">The country.</param>
		/// <param name="state">The state.</param>
		/// <param name="provider">The provider.</param>
		/// <param name="keyword">The keyword.</param>
		/// <param name="pageSize">Size of the page.</param>
		/// <param name="pageIndex">Index of the page.</param>
		/// <param name="sortAttribute">The sort attribute.</param>
		/// <param name="sortDirection">The sort direction.</param>
		/// <returns>ActivityInformation[].</returns>
		[HttpGet]
		public ActivityInformation[] Get(
			DateTime? activityBeginDate = null,
			DateTime? activityEndDate = null,
			Guid? functionalArea = null,
			int? compentency = null,
			int? activityFormat = null,
			Guid? country = null,
			Guid? state = null,
			Guid? provider = null,
			string keyword = null,
			int? pageSize = 10,
			int? pageIndex = 0,
			string sortAttribute = "ActivityName",
			SortDirection? sortDirection = null)
		{
			// Same pipeline as Retrieve, reachable by GET; here the competency filter is typed
			// int? rather than Guid?.
			Security.ValidateSecurityKey();

			if (string.IsNullOrWhiteSpace(sortAttribute))
				sortAttribute = "ActivityName";

			var sortProperty = typeof(ActivityInformation).GetProperty(sortAttribute);

			Security.ValidateSecurityKey();

			// Both branches query and page identically and differ only in OrderBy versus
			// OrderByDescending, so changes to filtering or paging must be made in both.
			return sortDirection == null || sortDirection == SortDirection.Ascending
				       ? ClassInformation.RetrieveActivities(activityBeginDate, activityEndDate, functionalArea, compentency, activityFormat, country, state,
				                                             provider, keyword)
				                         .Select(x => new ActivityInformation(x))
				                         .OrderBy(x => sortProperty == null ? "" : sortProperty.GetValue(x, null))
				                         .Skip((pageSize ?? 10)*(pageIndex ?? 0))
				                         .Take(pageSize ?? 10)
				                         .ToArray()
				       : ClassInformation.RetrieveActivities(activityBeginDate, activityEndDate, functionalArea, compentency, activityFormat, country, state,
				                                             provider, keyword)
				                         .Select(x => new ActivityInformation(x))
				                         .OrderByDescending(x => sortProperty == null ? "" : sortProperty.GetValue(x, null))
				                         .Skip((pageSize ?? 10)*(pageIndex ?? 0))
				                         .Take(pageSize ?? 10)
				                         .ToArray();
		}

		/// <summary>
		/// Gets the by identifier.
		/// </summary>
		/// <param name="activityId">The activity identifier.</param>
		/// <returns>ActivityInformation[].</returns>
		[HttpGet]
		public ActivityInformation[] GetById(string activityId)
		{
			// The key check precedes the blank-id test, so it also runs for requests that end with
			// the empty array.
			Security.ValidateSecurityKey();

			// A null, empty or whitespace id skips all queries and returns an empty array rather
			// than null.
			if (!string.IsNullOrWhiteSpace(activityId))
			{
                // Only active classes whose class number equals activityId are selected; the id is
                // matched against the class number, not the record key.
                var query = new QueryWrapper(belvidex_class.EntityLogicalName, DataRequestExecutionOption.Original);
                query.AppendFilter("statecode", "Active");
                query.AppendFilter(belvidex_class.Attributes.brileren_classnumber, activityId);
                // Joins each class to its course and returns the four listed course columns under
                // an alias equal to the course entity name.
                var courseLink = new LinkWrapper(belvidex_class.EntityLogicalName, belvidex_class.Attributes.belvidex_courseid,
                                                 belvidex_course.EntityLogicalName, belvidex_course.Attributes.belvidex_courseid)
                                 {
                                     EntityAlias = belvidex_course.EntityLogicalName,
                                     Columns =
                                         new[]
                                         {
                                             belvidex_course.Attributes.belvidex_cecredits, belvidex_course.Attributes.belvidex_coursedescription,
                                             belvidex_course.Attributes.belvidex_name, belvidex_course.Attributes.belvidex_coursenumber
                                         }
                                 };
                // Drops classes whose course has the ad hoc entry flag equal to 1.
                courseLink.AppendFilter(belvidex_course.Attributes.brileren_adhocentry, 1, ConditionOperator.NotEqual, LogicalOperator.And);
                // Second join, from the course to its provider, adding the provider number and
                // name.
                var providerLink =
                    new LinkWrapper(belvidex_course.EntityLogicalName, belvidex_course.Attributes.belvidex_courseproviderid,
                                    belvidex_courseprovider.EntityLogicalName, belvidex_courseprovider.Attributes.belvidex_courseproviderid)
                    {
                        EntityAlias = belvidex_courseprovider.EntityLogicalName,
                        Columns = new[] { belvidex_courseprovider.Attributes.brileren_number, belvidex_courseprovider.Attributes.belvidex_name }
                    };
                // Nesting the provider link inside the course link makes the join chain class →
                // course → provider before the course link is attached to the query.
                courseLink.AppendLink(providerLink);
                query.AppendLink(courseLink);
				var classes = query.Execute<ClassBusinessObject>();
				// Starting with an empty array lets the pairing below run unchanged when no class
				// has a location.
				var locations = new ClassLocationBusinessObject[0];
				// The location query is issued only when at least one returned class references a
				// location.
				if (classes != null && classes.Where(x => x.belvidex_locationid != null).ToList().Count > 0)
				{
					var locationQuery = new QueryWrapper(belvidex_classlocation.EntityLogicalName, DataRequestExecutionOption.Original);
					// One In filter fetches every referenced location in a single round trip; with
					// classes pointing at locations A, A and B, the id list holds A, A, B.
					locationQuery.AppendFilters(belvidex_classlocation.Attributes.belvidex_classlocationid,
					                            classes.Where(x => x.belvidex_locationid != null)
					                                   .Select(x => x.belvidex_locationid.Value)
					                                   .ToList(), ConditionOperator.In);
					locations = locationQuery.Execute<ClassLocationBusinessObject>();
				}
				// Each class is paired with the location whose Id equals its location id, or with
				// null when it has none or that location was not returned.
				return
					classes.Select(
						c =>
						new ActivityInformation(new ClassInformation(c,
						                                             locations.FirstOrDefault(
							                                             x => c.belvidex_locationid != null && x.Id == c.belvidex_locationid.Value))))
					       .ToArray();
			}
			return new ActivityInformation[0];
		}
	}
}
