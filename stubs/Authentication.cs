// Stand-in for the vendor's CMS users and membership: CMS users are the contacts, their roles are
// belvidex_cmsuserrole records tied to them through belvidex_cmsuserrole_contact rows, and the
// membership provider finds users by their login name (belvidex_username) and mails the reset link.
using System;
using System.Configuration;
using System.Linq;
using System.Net.Configuration;
using System.Net.Mail;
using System.Web.Security;
using Belvidex.Adapters.Platform.Core;
using Belvidex.Components.Crm.BusinessObjects;
using Belvidex.Components.Crm.BusinessObjects.ContentManagement;
using Belvidex.Components.Crm.BusinessObjects.ContentManagement.Model;

namespace Belvidex.Components.Crm.BusinessObjects.ContentManagement.Model
{
    public class belvidex_cmsuserrole : DynamicEntityBusinessObject
    {
        public const string EntityLogicalName = "belvidex_cmsuserrole";

        public enum belvidex_type_value
        {
            UserGroup = 100000000,
            WebRole = 100000001
        }

        public int? belvidex_type { get { return GetValue<int?>(); } }
        public string belvidex_type_displayvalue { get { return GetDisplayValue(); } }
        public string belvidex_name_displayvalue { get { return GetDisplayValue(); } }
        public string belvidex_description_displayvalue { get { return GetDisplayValue(); } }
    }
}

namespace Belvidex.Components.Crm.BusinessObjects.ContentManagement
{
    public class CmsUserBusinessObject : DynamicEntityBusinessObject
    {
        public const string EntityLogicalName = "contact";

        public string UserName { get { return GetValue<string>("belvidex_username"); } }
        public string FriendlyName { get { return GetValue<string>("fullname"); } }
        public string PrimaryEmailAddress { get { return GetValue<string>("emailaddress1"); } }
    }
}

namespace Belvidex.Components.Crm.Web.Authentication
{
    public class AuthenticationCache
    {
        private static readonly AuthenticationCache current = new AuthenticationCache();

        public static AuthenticationCache Current
        {
            get { return current; }
        }

        public CmsUserBusinessObject RetrieveUserById(Guid id)
        {
            return DynamicEntityBusinessObject.Create<CmsUserBusinessObject>(id);
        }

        public CmsUserBusinessObject RetrieveUserByEmail(string emailAddress)
        {
            return RetrieveUser("emailaddress1", emailAddress);
        }

        internal CmsUserBusinessObject RetrieveUser(string attributeName, string value)
        {
            var query = new QueryWrapper(CmsUserBusinessObject.EntityLogicalName);
            query.AppendFilter(attributeName, value);
            query.AppendFilter("statecode", "Active");
            return query.ExecuteFirstOrNull<CmsUserBusinessObject>();
        }
    }

    public class AuthorizationCache
    {
        private static readonly AuthorizationCache current = new AuthorizationCache();

        public static AuthorizationCache Current
        {
            get { return current; }
        }

        public string[] RetrieveUserRoles(CmsUserBusinessObject user)
        {
            var query = new QueryWrapper(belvidex_cmsuserrole.EntityLogicalName);
            query.AppendFilter("statecode", "Active");
            var link = new LinkWrapper(belvidex_cmsuserrole.EntityLogicalName, "belvidex_cmsuserroleid", "belvidex_cmsuserrole_contact", "belvidex_cmsuserroleid");
            link.AppendFilter("contactid", user.Id);
            query.AppendLink(link);
            return query.Execute<belvidex_cmsuserrole>().Select(x => x.belvidex_name_displayvalue).ToArray();
        }

        public belvidex_cmsuserrole RetrieveUserRole(string name)
        {
            var query = new QueryWrapper(belvidex_cmsuserrole.EntityLogicalName);
            query.AppendFilter("belvidex_name", name);
            return query.ExecuteFirstOrNull<belvidex_cmsuserrole>();
        }
    }

    public class CrmMembershipUser : MembershipUser
    {
        public CrmMembershipUser(string providerName, CmsUserBusinessObject user)
            : base(providerName, user.UserName, user.Id, user.PrimaryEmailAddress, null, null, true, false, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue)
        {
            UserEntity = user;
        }

        public CmsUserBusinessObject UserEntity { get; private set; }

        public void Refresh()
        {
            UserEntity.Refresh();
        }

        public void SendPasswordEmail()
        {
            var settings = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
            var message = new MailMessage(settings.From, UserEntity.PrimaryEmailAddress)
            {
                Subject = "Password reset",
                Body = "Dear " + UserEntity.FriendlyName + ",\n\nA password reset was requested for your account " + UserEntity.UserName
                       + ". Follow this link to choose a new password:\n" + UserEntity.CrmEntity["belvidex_passwordreseturl"].PropertyDisplayValue + "\n"
            };
            // Mono's SmtpClient reads only the network settings from the configuration: hand on the delivery method too.
            using (var client = new SmtpClient { DeliveryMethod = settings.DeliveryMethod, PickupDirectoryLocation = settings.SpecifiedPickupDirectory.PickupDirectoryLocation })
            {
                client.Send(message);
            }
        }
    }

    public class CrmMembershipProvider : MembershipProvider
    {
        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            var user = AuthenticationCache.Current.RetrieveUser("belvidex_username", username);
            return user == null ? null : new CrmMembershipUser(Name, user);
        }

        // Only GetUser is served by this stand-in.
        public override string ApplicationName { get; set; }
        public override bool EnablePasswordReset => false;
        public override bool EnablePasswordRetrieval => false;
        public override int MaxInvalidPasswordAttempts => 0;
        public override int MinRequiredNonAlphanumericCharacters => 0;
        public override int MinRequiredPasswordLength => 0;
        public override int PasswordAttemptWindow => 0;
        public override MembershipPasswordFormat PasswordFormat => MembershipPasswordFormat.Hashed;
        public override string PasswordStrengthRegularExpression => null;
        public override bool RequiresQuestionAndAnswer => false;
        public override bool RequiresUniqueEmail => false;
        public override bool ChangePassword(string username, string oldPassword, string newPassword) => throw new NotSupportedException();
        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer) => throw new NotSupportedException();
        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status) => throw new NotSupportedException();
        public override bool DeleteUser(string username, bool deleteAllRelatedData) => throw new NotSupportedException();
        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
        public override int GetNumberOfUsersOnline() => throw new NotSupportedException();
        public override string GetPassword(string username, string answer) => throw new NotSupportedException();
        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline) => throw new NotSupportedException();
        public override string GetUserNameByEmail(string email) => throw new NotSupportedException();
        public override string ResetPassword(string username, string answer) => throw new NotSupportedException();
        public override bool UnlockUser(string userName) => throw new NotSupportedException();
        public override void UpdateUser(MembershipUser user) => throw new NotSupportedException();
        public override bool ValidateUser(string username, string password) => throw new NotSupportedException();
    }
}
