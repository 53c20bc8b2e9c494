/*
 * Builds an API view of a CMS user from its identity and from the roles found through the
 * authorization cache. Roles are split by their type value: user groups go to one list and web
 * roles to the other. Each split makes its own pass over the cached role names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belvidex.Adapters.Platform.Core;
using Belvidex.Components.Crm.Web.Authentication;
using Belvidex.Components.Crm.BusinessObjects;
using Belvidex.Components.Brileren.BusinessObjects.Customer;
using Belvidex.Components.Crm.BusinessObjects.ContentManagement;

namespace Belvidex.Applications.Brileren.Api.Model
{
    public class MembershipRole
    { 
        public String Name { get; set; }
        public String Description { get; set; }
        public Guid Id { get; set; }
        public String Type { get; set; }
    }

    public class ChangedMembershipUser
    {
        public Guid Id { get; set; }
        public DateTime LastChanged { get; set; }
    }

    public class MembershipUser
    {
        public String PrimaryEmailAddress { get; set; }
        public String FriendlyName { get; set; }
        public String UserName { get; set; }
        public Guid Id { get; set; }
        public IEnumerable<MembershipRole> UserGroups { get; set; }
        public IEnumerable<MembershipRole> UserRoles { get; set; }
        /// <summary>
        /// Makes two separate RetrieveRoles calls, one for each role type. A role whose type is
        /// neither UserGroup nor WebRole appears in neither list.
        /// </summary>
        public static MembershipUser RetrieveUserDetails(CmsUserBusinessObject user)
        {
            var u = new MembershipUser() 
            { 
                Id = user.Id,
                UserName = user.UserName, 
                FriendlyName = user.FriendlyName, 
                PrimaryEmailAddress = user.PrimaryEmailAddress
            };

            u.UserGroups = RetrieveRoles(user, Belvidex.Components.Crm.BusinessObjects.ContentManagement.Model.belvidex_cmsuserrole.belvidex_type_value.UserGroup);

            var userRoles = new List<MembershipRole>();
            userRoles.AddRange(RetrieveRoles(user, Belvidex.Components.Crm.BusinessObjects.ContentManagement.Model.belvidex_cmsuserrole.belvidex_type_value.WebRole));
            
            // UserRoles is exposed as an array copy of the filtered list.
            u.UserRoles = userRoles.ToArray();
            
            return u;
        }

        /// <summary>
        /// Fetches the user's role names from the cache and looks up each role by name. A role is
        /// kept only when its type is set and equals the requested type. For example, with roles A
        /// (UserGroup), B (WebRole) and C (no type), asking for WebRole returns only B.
        /// </summary>
        protected static List<MembershipRole> RetrieveRoles(CmsUserBusinessObject user, Belvidex.Components.Crm.BusinessObjects.ContentManagement.Model.belvidex_cmsuserrole.belvidex_type_value type)
        {
            var returnValue = new List<MembershipRole>();
            var roles = AuthorizationCache.Current.RetrieveUserRoles(user);
            foreach (string r in roles)
            {
                var role = AuthorizationCache.Current.RetrieveUserRole(r);
                // The null check on the type skips untyped roles before Value is read.
                if (role.belvidex_type != null && role.belvidex_type.Value == (int)type)
                {
                    returnValue.Add(new MembershipRole() 
                    { 
                        Id = role.Id,
                        Name = role.belvidex_name_displayvalue, 
                        Description = role.belvidex_description_displayvalue, 
                        Type = role.belvidex_type_displayvalue
                    });
                }
            }
            return returnValue;
        }

    }
}
