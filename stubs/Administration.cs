// Stand-in for the vendor's settings, integration-service and logging components: the settings
// record (encryption with its key), services loaded from belvidex_serviceconfiguration records,
// and a trace log written to a file when the appSetting "TraceEnabled" is true.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Belvidex.Adapters.Platform.Core;
using Belvidex.Components.Crm.BusinessObjects.Administration.Model;
using Belvidex.Components.Crm.Integration;

namespace Belvidex.Components.Crm.BusinessObjects.Administration.Model
{
    public class belvidex_settings : DynamicEntityBusinessObject
    {
        public const string EntityLogicalName = "belvidex_settings";

        public string belvidex_portalurl { get { return GetValue<string>(); } set { SetValue(value); } }
        public string belvidex_encryptionkey { get { return GetValue<string>(); } set { SetValue(value); } }
    }
}

namespace Belvidex.Components.Crm.BusinessObjects.Administration
{
    public class SettingsBusinessObject : belvidex_settings
    {
        public string Encrypt(string text)
        {
            using (var aes = CreateAes())
            using (var encryptor = aes.CreateEncryptor())
            {
                var plain = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(aes.IV.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray());
            }
        }

        public string Decrypt(string text)
        {
            var data = Convert.FromBase64String(text);
            using (var aes = CreateAes())
            {
                aes.IV = data.Take(16).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16));
                }
            }
        }

        // Builds the service that a belvidex_serviceconfiguration record names by its type.
        public IntegrationService LoadService(Guid serviceConfigurationId)
        {
            var configuration = Create<ServiceConfigurationBusinessObject>(serviceConfigurationId);
            var type = configuration == null ? null : Type.GetType(configuration.belvidex_servicetype);
            if (type == null)
            {
                return null;
            }
            var service = (IntegrationService)Activator.CreateInstance(type);
            service.Load(configuration);
            return service;
        }

        private Aes CreateAes()
        {
            var aes = Aes.Create();
            using (var sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(belvidex_encryptionkey));
            }
            return aes;
        }
    }

    public class ServiceConfigurationBusinessObject : DynamicEntityBusinessObject
    {
        public const string EntityLogicalName = "belvidex_serviceconfiguration";

        public string belvidex_servicetype { get { return GetValue<string>(); } set { SetValue(value); } }
        public string belvidex_securitykey { get { return GetValue<string>(); } set { SetValue(value); } }
        public string belvidex_accesspaths { get { return GetValue<string>(); } set { SetValue(value); } }
    }
}

namespace Belvidex.Components.Crm.Integration
{
    using Belvidex.Components.Crm.BusinessObjects.Administration;

    public class IntegrationService
    {
        public string SecurityKey { get; set; }

        public virtual void Load(ServiceConfigurationBusinessObject configuration)
        {
            SecurityKey = configuration.belvidex_securitykey;
        }
    }

    public class ApiService : IntegrationService
    {
        public string[] AccessPaths { get; set; }

        public override void Load(ServiceConfigurationBusinessObject configuration)
        {
            base.Load(configuration);
            AccessPaths = (configuration.belvidex_accesspaths ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
        }
    }
}

namespace Belvidex.Components.Crm.BusinessObjects.Logging
{
    public class Trace
    {
        private static readonly Trace current = new Trace();

        public static Trace Current
        {
            get { return current; }
        }

        public bool Enabled
        {
            get { return string.Equals(ConfigurationManager.AppSettings["TraceEnabled"], "true", StringComparison.OrdinalIgnoreCase); }
        }

        public void LogMessage(string message)
        {
            if (!Enabled)
            {
                return;
            }
            var root = System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory;
            var file = Path.Combine(root, ConfigurationManager.AppSettings["TraceLogFile"]);
            lock (current)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.AppendAllText(file, DateTime.Now.ToString("o") + " " + message + Environment.NewLine);
            }
        }
    }
}
