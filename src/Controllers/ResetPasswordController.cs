/*
 * Handles password reset requests by email address. After a security key check it looks up the
 * user and generates an eight-character temporary password. It stores that password and an
 * encrypted reset link on the user record, saves it and sends the password email. Every branch
 * returns the same message, so a caller can't tell whether an account matched. Password characters
 * come from a shared cryptographic generator, with one character class fixed for each position.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Security;
using Belvidex.Applications.Brileren.Api.Model;
using Belvidex.Components.Crm.BusinessObjects;
using Belvidex.Components.Crm.BusinessObjects.ContentManagement;
using Belvidex.Components.Crm.Web.Authentication;
using Belvidex.Components.Brileren.BusinessObjects.Administration;

namespace Belvidex.Applications.Brileren.Api.Controllers
{
    public class ResetPasswordController : ApiController
    {
        /// <summary>
        /// This is the loop count in GenerateRandomPassword. Positions 1 to 3 are fixed to
        /// uppercase, digit and special, so all four classes appear only while this stays at least
        /// 4.
        /// </summary>
        private static int passwordLength = 8;
        /// <summary>
        /// One static instance serves every request through NextDouble.
        /// </summary>
        private static RandomNumberGenerator randNum = RandomNumberGenerator.Create();
        private static char[] lowerAlphaCharacterArray = "abcdefghijklmnopqrstuvwxyz".ToCharArray();
        private static char[] upperAlphaCharacterArray = "ABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray();
        private static char[] specialCharacterArray = "(?=.*!@#$%&*()_,]).*$".ToCharArray();
        private static char[] numericCharacterArray = "0123456789".ToCharArray();

        public string Reset(string emailAddress)
        {
            Security.ValidateSecurityKey("The supplied securityKey is invalid");
            CmsUserBusinessObject userBusinessObject = AuthenticationCache.Current.RetrieveUserByEmail(emailAddress);
            // A cached user with a non-empty primary address is required before the membership
            // provider is asked for the account.
            if (userBusinessObject != null && !String.IsNullOrEmpty(userBusinessObject.PrimaryEmailAddress))
            {
                CrmMembershipUser user = Membership.Provider.GetUser(emailAddress, false) as CrmMembershipUser;
                if (user == null)
                {
                    return "If the provided address corresponded with an account, instructions for resetting the password have been emailed.";
                }

                String randomPassword = GenerateRandomPassword();
                String portalUrl = DefaultSettingsBusinessObject.Current.belvidex_portalurl;
                // The user id and the temporary password are each encrypted, then URL-encoded, and
                // appended as the id and temp query values of the portal reset link.
                String encryptedUserId = DefaultSettingsBusinessObject.Current.Encrypt(user.UserEntity.Id.ToString());
                String encryptedPassword = DefaultSettingsBusinessObject.Current.Encrypt(randomPassword);
                portalUrl += "/Profile/PasswordReset/PasswordReset.aspx?id=" + HttpUtility.UrlEncode(encryptedUserId) + "&temp=" + HttpUtility.UrlEncode(encryptedPassword);

                user.UserEntity.SetPropertyValue("belvidex_password", randomPassword);
                user.UserEntity.SetPropertyValue("belvidex_username", user.UserName);
                user.UserEntity.SetPropertyValue("belvidex_passwordreseturl", portalUrl);

                // Save stores the password, user name and reset URL on the entity before the user
                // is refreshed and the password email is sent.
                user.UserEntity.Save();
                user.Refresh();
                user.SendPasswordEmail();

                return "If the provided address corresponded with an account, instructions for resetting the password have been emailed.";
            }
            else
            {
                return "If the provided address corresponded with an account, instructions for resetting the password have been emailed.";
            }
        }

        private static double NextDouble()
        {
            byte[] buffer = new byte[4];
            randNum.GetBytes(buffer);
            // Divides a 32-bit unsigned value by 2^32, giving a result from 0 up to but not
            // including 1. For example, 2147483648 gives 0.5.
            return BitConverter.ToUInt32(buffer, 0) / 4294967296.0;
        }

        private static string GenerateRandomPassword()
        {
            StringBuilder sb = new StringBuilder();
            sb.Capacity = passwordLength;
            // Position 0 and positions 4 to 7 are lowercase, 1 is uppercase, 2 is a digit and 3 is
            // a special character. Each index is the array length times NextDouble, truncated, so
            // it stays below the length. For example, 26 × 0.5 = 13 picks 'n'.
            for (int i = 0; i <= passwordLength - 1; i++)
            {
                if (i == 1)
                {
                    sb.Append(upperAlphaCharacterArray[(int)((upperAlphaCharacterArray.GetUpperBound(0) + 1) * NextDouble())]);
                }
                else if (i == 2)
                {
                    sb.Append(numericCharacterArray[(int)((numericCharacterArray.GetUpperBound(0) + 1) * NextDouble())]);
                }
                else if (i == 3)
                {
                    sb.Append(specialCharacterArray[(int)((specialCharacterArray.GetUpperBound(0) + 1) * NextDouble())]);
                }
                else
                {
                    sb.Append(lowerAlphaCharacterArray[(int)((lowerAlphaCharacterArray.GetUpperBound(0) + 1) * NextDouble())]);
                }
            }

            return sb.ToString();
        }
    }
}
