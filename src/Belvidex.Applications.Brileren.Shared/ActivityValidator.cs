/*
 * Checks a contact's professional development activity entries and returns a ValidatorResult that
 * collects every message found rather than stopping at the first. The constructor picks one
 * certification for the contact. Each public Validate method starts with ValidateDates against
 * that certification, then adds checks for units, length or description that suit its kind of
 * activity. ValidateUnits appends to the result it is given, so its messages follow the date
 * messages. The static helpers pick unit bounds across validators and recognise the two validator
 * kinds whose units ValidateVolunteering checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Belvidex.Components.Common.Validation.ValidatorResults;
using Belvidex.Components.Crm.BusinessObjects;
using Belvidex.Components.Brileren.BusinessObjects.Certification;
using Belvidex.Components.Brileren.BusinessObjects.Customer;
using Belvidex.Components.Brileren.BusinessObjects.Education;

namespace Belvidex.Applications.Brileren.Shared.Certification
{
    /// <summary>
    /// The rules that a professional development activity (PDC) entered by a contact must meet.
    /// </summary>
    public class ActivityValidator
    {
        /// <summary>
        /// Both strings are compared to a validator's display name ignoring case, so "other" or
        /// "OTHER" match as well.
        /// </summary>
        public const string Other_String = "Other";
        public const string Active_Participation_in_ExamItem_Development_String = "Active Participation in Exam Item Development";

        /// <summary>
        /// Each member has exactly one label in WritingActivityContributionTypeNames, and each
        /// publication type has one in WritingActivityPublicationTypeNames; a new member without a
        /// label makes a lookup by indexer throw KeyNotFoundException.
        /// </summary>
        public enum WritingActivityContributionType
        {
            Book,
            BookChapter,
            Article,
            BlogPost,
            WhitePaper,
            ResearchReport
        }

        public enum WritingActivityPublicationType
        {
            PeerReviewedJournal,
            TradePublication,
            OnlinePublication,
            Newspaper,
            BookPublisher
        }

        public static readonly Dictionary<WritingActivityContributionType, string> WritingActivityContributionTypeNames = new Dictionary<WritingActivityContributionType, string>
        {
            { WritingActivityContributionType.Book, "Book" },
            { WritingActivityContributionType.BookChapter, "Book Chapter" },
            { WritingActivityContributionType.Article, "Article" },
            { WritingActivityContributionType.BlogPost, "Blog Post" },
            { WritingActivityContributionType.WhitePaper, "White Paper" },
            { WritingActivityContributionType.ResearchReport, "Research Report" }
        };

        public static readonly Dictionary<WritingActivityPublicationType, string> WritingActivityPublicationTypeNames = new Dictionary<WritingActivityPublicationType, string>
        {
            { WritingActivityPublicationType.PeerReviewedJournal, "Peer-Reviewed Journal" },
            { WritingActivityPublicationType.TradePublication, "Trade Publication" },
            { WritingActivityPublicationType.OnlinePublication, "Online Publication" },
            { WritingActivityPublicationType.Newspaper, "Newspaper" },
            { WritingActivityPublicationType.BookPublisher, "Book Publisher" }
        };

        /// <summary>
        /// Set once in the constructor and read by ValidateDates; it is null when the contact has
        /// no certification, and then each Validate method gets that message in place of the date
        /// checks.
        /// </summary>
        private readonly CertificationBusinessObject certification;

        public ActivityValidator(ContactBusinessObject contact)
        {
            // Certifications are sorted on expiration date and the first active one is kept; if
            // none is active, the first of any state is used, so a record that is not active can
            // still drive the date checks.
            var query = new QueryWrapper(CertificationBusinessObject.EntityLogicalName);
            query.AppendFilter("belvidex_contactid", contact.Id);
            query.AppendOrder("belvidex_expirationdate");
            var certifications = query.Execute<CertificationBusinessObject>();
            certification = certifications.FirstOrDefault(x => x.statecode == "Active") ?? certifications.FirstOrDefault();
        }

        /// <summary>
        /// Min over decimal? skips nulls and returns null when the list is empty or no validator
        /// sets a minimum; a null list throws. Example: minimums 1, null and 0.5 give 0.5.
        /// </summary>
        public static decimal? GetOverallMinimumUnitsPerEntry(List<PdcValidatorBusinessObject> validators)
        {
            return validators.Min(x => x.brileren_minimumunitsperentry);
        }

        /// <summary>
        /// The same null rules apply: maximums 3, null and 10 give 10, so the widest upper bound
        /// among the validators is used.
        /// </summary>
        public static decimal? GetOverallMaximumUnitsPerEntry(List<PdcValidatorBusinessObject> validators)
        {
            return validators.Max(x => x.brileren_maximumunitsperentry);
        }

        public static bool IsOther(PdcValidatorBusinessObject validator)
        {
            return string.Equals(validator.brileren_name_displayvalue, Other_String, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsActiveParticipationInExamItemDevelopment(PdcValidatorBusinessObject validator)
        {
            return string.Equals(validator.brileren_name_displayvalue, Active_Participation_in_ExamItem_Development_String, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The length limit arrives as text and is parsed with the invariant culture only when a
        /// description is given; a null description skips the check, and a limit that is not an
        /// integer makes int.Parse throw. Example: a limit of "500" and a 501-character description
        /// add descriptionLengthMessage.
        /// </summary>
        public ValidatorResult ValidateOrganization(DateTime startDate, DateTime endDate, string earnedPdc, string description, decimal? minimumUnits, decimal? maximumUnits, string maximumDescriptionLength, string descriptionLengthMessage)
        {
            var result = ValidateDates(startDate, endDate);
            ValidateUnits(result, earnedPdc, minimumUnits, maximumUnits);
            if (description != null && description.Length > int.Parse(maximumDescriptionLength, CultureInfo.InvariantCulture))
            {
                result.AddErrorMessage(descriptionLengthMessage);
            }
            return result;
        }

        public ValidatorResult ValidateWriting(DateTime startDate, DateTime endDate, string earnedPdc, decimal? minimumUnits, decimal? maximumUnits)
        {
            var result = ValidateDates(startDate, endDate);
            ValidateUnits(result, earnedPdc, minimumUnits, maximumUnits);
            return result;
        }

        /// <summary>
        /// A length that does not parse and a length of zero or less give the same single message:
        /// "1.5" passes, "0" and "abc" fail. Parsing uses the current culture.
        /// </summary>
        public ValidatorResult ValidatePresenting(DateTime startDate, DateTime endDate, string earnedPdc, string presentationLength, decimal? minimumUnits, decimal? maximumUnits)
        {
            var result = ValidateDates(startDate, endDate);
            ValidateUnits(result, earnedPdc, minimumUnits, maximumUnits);
            decimal length;
            if (!decimal.TryParse(presentationLength, out length) || length <= 0)
            {
                result.AddErrorMessage("The presentation length must be greater than zero.");
            }
            return result;
        }

        /// <summary>
        /// Only the dates decide the result; the other arguments are not read.
        /// </summary>
        public ValidatorResult ValidateMembership(DateTime startDate, DateTime endDate, string membershipSubType, string otherInfo)
        {
            return ValidateDates(startDate, endDate);
        }

        /// <summary>
        /// pdcValidatorId must be a Guid string, or the Guid constructor throws before any unit
        /// check. Units are checked only for the Other and exam item development validators, using
        /// that record's own per-entry bounds; every other volunteering type passes on dates alone.
        /// </summary>
        public ValidatorResult ValidateVolunteering(DateTime startDate, DateTime endDate, string volunteeringType, string otherInfo, string hours, string earnedPdc, string pdcValidatorId)
        {
            var result = ValidateDates(startDate, endDate);
            var validator = DynamicEntityBusinessObject.Create<PdcValidatorBusinessObject>(new Guid(pdcValidatorId));
            if (IsOther(validator) || IsActiveParticipationInExamItemDevelopment(validator))
            {
                ValidateUnits(result, earnedPdc, validator.brileren_minimumunitsperentry, validator.brileren_maximumunitsperentry);
            }
            return result;
        }

        // The activity must lie within the contact's certification cycle and not in the future.
        private ValidatorResult ValidateDates(DateTime startDate, DateTime endDate)
        {
            // With no certification the method returns at once with one message; otherwise the
            // four checks below run independently, so one entry can collect several messages.
            var result = new ValidatorResult();
            if (certification == null)
            {
                result.AddErrorMessage("No certification was found for the contact.");
                return result;
            }
            // This compares full date and time values, while the later checks compare dates only.
            // A start at 10:00 and an end at 09:00 on the same day fail here.
            if (endDate < startDate)
            {
                result.AddErrorMessage("The End Date can not occur before the Start Date.");
            }
            // Today comes from the local clock of the machine running the code, and an end date of
            // today passes.
            if (endDate.Date > DateTime.Now.Date)
            {
                result.AddErrorMessage("The End Date can not occur after today.");
            }
            // Either certification bound may be null, and a missing bound skips its check.
            if (certification.brileren_startdate != null && startDate.Date < certification.brileren_startdate.Value.Date)
            {
                result.AddErrorMessage("The Start Date can not occur before your certification start date.");
            }
            if (certification.belvidex_expirationdate != null && endDate.Date > certification.belvidex_expirationdate.Value.Date)
            {
                result.AddErrorMessage("The End Date can not occur after your certification expiration date.");
            }
            return result;
        }

        /// <summary>
        /// The else-if chain reports at most one unit message: a value that does not parse stops
        /// further checks, and a value below the minimum is not also tested against the maximum.
        /// Example: "0.25" with a minimum of 0.5 gives "...less than 0.5". The 0.## format drops
        /// trailing zeros, so a bound of 2.00 shows as 2.
        /// </summary>
        private static void ValidateUnits(ValidatorResult result, string earnedPdc, decimal? minimumUnits, decimal? maximumUnits)
        {
            decimal earned;
            if (!decimal.TryParse(earnedPdc, out earned))
            {
                result.AddErrorMessage("Unable to parse earned PDCs as a decmial.");
            }
            else if (minimumUnits != null && earned < minimumUnits.Value)
            {
                result.AddErrorMessage(string.Format("The earned PDCs can not be less than {0:0.##}.", minimumUnits.Value));
            }
            else if (maximumUnits != null && earned > maximumUnits.Value)
            {
                result.AddErrorMessage(string.Format("The earned PDCs can not be more than {0:0.##}.", maximumUnits.Value));
            }
        }
    }
}
