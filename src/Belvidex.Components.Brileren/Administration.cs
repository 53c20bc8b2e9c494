/*
 * Gives typed access to the organization's active settings record and to login attempt records.
 */
using System;
using Belvidex.Adapters.Platform.Core;
using Belvidex.Components.Crm.BusinessObjects;
using Belvidex.Components.Crm.BusinessObjects.Administration;

namespace Belvidex.Components.Brileren.BusinessObjects.Administration
{
    public class DefaultSettingsBusinessObject : SettingsBusinessObject
    {
        /// <summary>
        /// The active settings record of the organization.
        /// </summary>
        public static DefaultSettingsBusinessObject Current
        {
            get
            {
                // Each read of Current runs a new query. No order decides which record comes back
                // when several are active, and the result is null when none is.
                var query = new QueryWrapper(EntityLogicalName, DataRequestExecutionOption.Default);
                query.AppendFilter("statecode", "Active");
                return query.ExecuteFirstOrNull<DefaultSettingsBusinessObject>();
            }
        }
    }

    /// <summary>
    /// A login attempt: who tried, when, from which device type and app version, and whether it
    /// succeeded.
    /// </summary>
    public class LoginAttemptBusinessObject : DynamicEntityBusinessObject
    {
        public const string EntityLogicalName = "brileren_loginattempt";

        public string brileren_name { get { return GetValue<string>(); } set { SetValue(value); } }
        public bool? brileren_sucess { get { return GetValue<bool?>(); } set { SetValue(value); } }
        public DateTimeAttribute brileren_timestamp { get { return GetValue<DateTimeAttribute>(); } set { SetValue(value); } }
        public string brileren_appversion { get { return GetValue<string>(); } set { SetValue(value); } }
        public string brileren_devicetype { get { return GetValue<string>(); } set { SetValue(value); } }
        public Guid? brileren_contactid { get { return GetValue<Guid?>(); } set { SetValue(value); } }
    }
}
