// Stand-in for the vendor's validation component: a result that collects error, info and confirm messages.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Belvidex.Components.Common.Validation.ValidatorResults
{
    public enum ValidatorMessageType
    {
        Error,
        Info,
        Confirm
    }

    public class ValidatorMessage
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public ValidatorMessageType Type { get; set; }
        public string Message { get; set; }
    }

    public class ValidatorResult
    {
        public ValidatorResult()
        {
            Messages = new List<ValidatorMessage>();
        }

        public List<ValidatorMessage> Messages { get; set; }

        public bool IsValid
        {
            get { return !Messages.Any(x => x.Type == ValidatorMessageType.Error); }
        }

        public void AddErrorMessage(string message, params object[] args)
        {
            Messages.Add(new ValidatorMessage { Type = ValidatorMessageType.Error, Message = args.Length == 0 ? message : string.Format(message, args) });
        }

        public void AddInfoMessage(string message)
        {
            Messages.Add(new ValidatorMessage { Type = ValidatorMessageType.Info, Message = message });
        }

        public void AddConfirmMessage(string message)
        {
            Messages.Add(new ValidatorMessage { Type = ValidatorMessageType.Confirm, Message = message });
        }
    }
}
