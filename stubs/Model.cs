// Stand-in for the vendor's early-bound CRM model: entity and attribute names and option values.
namespace Belvidex.Components.Crm.BusinessObjects.Model
{
    public static class Certification
    {
        public const string EntityLogicalName = "belvidex_certification";

        public static class Fields
        {
            public const string belvidex_contactid = "belvidex_contactid";
            public const string belvidex_expirationdate = "belvidex_expirationdate";
        }

        public static class Model
        {
            public static class belvidex_certification
            {
                public static class statecode_Option
                {
                    public const string Active = "Active";
                }
            }
        }
    }

    public static class ClassRegistration
    {
        public const string EntityLogicalName = "belvidex_classregistration";

        public static class Fields
        {
            public const string belvidex_contactid = "belvidex_contactid";
            public const string belvidex_classid = "belvidex_classid";
            public const string belvidex_attended = "belvidex_attended";
            public const string statuscode = "statuscode";
        }
    }

    public static class Contact
    {
        public const string EntityLogicalName = "contact";

        public static class Fields
        {
            public const string ContactId = "contactid";
            public const string brileren_ssouid = "brileren_ssouid";
        }
    }

    public static class PdcValidator
    {
        public const string EntityLogicalName = "brileren_pdcvalidator";

        public static class Fields
        {
            public const string statecode = "statecode";
            public const string brileren_pdctypeid = "brileren_pdctypeid";
        }

        public static class Model
        {
            public static class brileren_pdcvalidator
            {
                public static class statecode_Option
                {
                    public const string Active = "Active";
                }
            }
        }
    }

    public static class Class
    {
        public static class Fields
        {
            public const string brileren_programtype = "brileren_programtype";
        }

        public enum brileren_programtype_OptionSet
        {
            Conference_410920006 = 410920006,
            Webinar_410920007 = 410920007
        }
    }

    public static class CourseProvider
    {
        public enum brileren_adhocentry_OptionSet
        {
            Yes_1 = 1
        }
    }
}

namespace Belvidex.Components.Crm.BusinessObjects.Education.Model
{
    public static class belvidex_class
    {
        public const string EntityLogicalName = "belvidex_class";

        public static class Attributes
        {
            public const string brileren_classnumber = "brileren_classnumber";
            public const string belvidex_courseid = "belvidex_courseid";
        }
    }

    public static class belvidex_course
    {
        public const string EntityLogicalName = "belvidex_course";

        public static class Attributes
        {
            public const string belvidex_courseid = "belvidex_courseid";
            public const string belvidex_cecredits = "belvidex_cecredits";
            public const string belvidex_coursedescription = "belvidex_coursedescription";
            public const string belvidex_name = "belvidex_name";
            public const string belvidex_coursenumber = "belvidex_coursenumber";
            public const string brileren_adhocentry = "brileren_adhocentry";
            public const string belvidex_courseproviderid = "belvidex_courseproviderid";
        }
    }

    public static class belvidex_courseprovider
    {
        public const string EntityLogicalName = "belvidex_courseprovider";

        public static class Attributes
        {
            public const string belvidex_courseproviderid = "belvidex_courseproviderid";
            public const string brileren_number = "brileren_number";
            public const string belvidex_name = "belvidex_name";
        }
    }

    public static class belvidex_classlocation
    {
        public const string EntityLogicalName = "belvidex_classlocation";

        public static class Attributes
        {
            public const string belvidex_classlocationid = "belvidex_classlocationid";
        }
    }

    public static class belvidex_classregistration
    {
        public const string EntityLogicalName = "belvidex_classregistration";

        public static class Fields
        {
            public const string belvidex_contactid = "belvidex_contactid";
            public const string belvidex_classid = "belvidex_classid";
            public const string statuscode = "statuscode";
        }
    }
}
