/*
 * Supplies Web API's controller, action, parameter and return-value documentation from an XML
 * documentation file that is parsed once in the constructor. Each lookup first builds the member
 * id that the file uses for a type or method, then selects that member element with XPath. It
 * returns the trimmed text of the member's summary, param or returns child. GetMemberName and
 * GetTypeName derive those ids through reflection, so a descriptor that is not reflection-based,
 * or a member absent from the file, yields null.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Web.Http.Controllers;
using System.Web.Http.Description;
using System.Xml.XPath;

namespace Belvidex.Applications.Brileren.Api.Areas.HelpPage
{
    /// <summary>
    /// A custom <see cref="IDocumentationProvider"/> that reads the API documentation from an XML documentation file.
    /// </summary>
    public class XmlDocumentationProvider : IDocumentationProvider
    {
        /// <summary>
        /// Created once in the constructor and only read by the lookups afterwards.
        /// </summary>
        private XPathNavigator _documentNavigator;
        /// <summary>
        /// The T: and M: prefixes match the member ids that the C# compiler writes into
        /// documentation files for types and methods.
        /// </summary>
        private const string TypeExpression = "/doc/members/member[@name='T:{0}']";
        private const string MethodExpression = "/doc/members/member[@name='M:{0}']";
        /// <summary>
        /// Evaluated relative to a method's member node, so it finds only that method's param
        /// elements.
        /// </summary>
        private const string ParameterExpression = "param[@name='{0}']";

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlDocumentationProvider"/> class.
        /// </summary>
        /// <param name="documentPath">The physical path to XML document.</param>
        public XmlDocumentationProvider(string documentPath)
        {
            // The whole file is parsed here, so a missing or malformed file makes construction
            // throw rather than the later lookups.
            XPathDocument xpath = new XPathDocument(documentPath);
            _documentNavigator = xpath.CreateNavigator();
        }

        public string GetDocumentation(HttpControllerDescriptor controllerDescriptor)
        {
            XPathNavigator typeNode = _documentNavigator.SelectSingleNode(
                String.Format(CultureInfo.InvariantCulture, TypeExpression, GetTypeName(controllerDescriptor.ControllerType)));
            return GetTagValue(typeNode, "summary");
        }

        public string GetDocumentation(HttpActionDescriptor actionDescriptor)
        {
            return GetTagValue(GetMethodNode(actionDescriptor), "summary");
        }

        public string GetDocumentation(HttpParameterDescriptor parameterDescriptor)
        {
            // Only reflected parameters carry the ParameterInfo and action descriptor needed for
            // the lookup; any other kind of parameter gets null.
            ReflectedHttpParameterDescriptor reflectedParameterDescriptor = parameterDescriptor as ReflectedHttpParameterDescriptor;
            if (reflectedParameterDescriptor != null)
            {
                XPathNavigator methodNode = GetMethodNode(reflectedParameterDescriptor.ActionDescriptor);
                if (methodNode != null)
                {
                    string parameterName = reflectedParameterDescriptor.ParameterInfo.Name;
                    XPathNavigator parameterNode = methodNode.SelectSingleNode(String.Format(CultureInfo.InvariantCulture, ParameterExpression, parameterName));
                    if (parameterNode != null)
                    {
                        return parameterNode.Value.Trim();
                    }
                }
            }

            return null;
        }

        public string GetResponseDocumentation(HttpActionDescriptor actionDescriptor)
        {
            return GetTagValue(GetMethodNode(actionDescriptor), "returns");
        }

        private XPathNavigator GetMethodNode(HttpActionDescriptor actionDescriptor)
        {
            ReflectedHttpActionDescriptor reflectedActionDescriptor = actionDescriptor as ReflectedHttpActionDescriptor;
            if (reflectedActionDescriptor != null)
            {
                // For an action Get(int id, string name) on Ns.ValuesController, this selects the
                // member M:Ns.ValuesController.Get(System.Int32,System.String).
                string selectExpression = String.Format(CultureInfo.InvariantCulture, MethodExpression, GetMemberName(reflectedActionDescriptor.MethodInfo));
                return _documentNavigator.SelectSingleNode(selectExpression);
            }

            return null;
        }

        private static string GetMemberName(MethodInfo method)
        {
            string name = String.Format(CultureInfo.InvariantCulture, "{0}.{1}", GetTypeName(method.DeclaringType), method.Name);
            ParameterInfo[] parameters = method.GetParameters();
            // Parameterless methods get no parentheses at all, as in M:Ns.ValuesController.Get,
            // which is how the file lists them.
            if (parameters.Length != 0)
            {
                string[] parameterTypeNames = parameters.Select(param => GetTypeName(param.ParameterType)).ToArray();
                name += String.Format(CultureInfo.InvariantCulture, "({0})", String.Join(",", parameterTypeNames));
            }

            return name;
        }

        private static string GetTagValue(XPathNavigator parentNode, string tagName)
        {
            if (parentNode != null)
            {
                // Selects a child element by tag name under the member node; only the first match
                // is used.
                XPathNavigator node = parentNode.SelectSingleNode(tagName);
                if (node != null)
                {
                    return node.Value.Trim();
                }
            }

            return null;
        }

        private static string GetTypeName(Type type)
        {
            // For List<int>, FullName would give the backtick form with assembly-qualified
            // arguments; the branch below turns it into
            // System.Collections.Generic.List{System.Int32}.
            string name = type.FullName;
            if (type.IsGenericType)
            {
                // Format the generic type name to something like: Generic{System.Int32,System.String}
                Type genericType = type.GetGenericTypeDefinition();
                Type[] genericArguments = type.GetGenericArguments();
                string genericTypeName = genericType.FullName;

                // Trim the generic parameter counts from the name
                genericTypeName = genericTypeName.Substring(0, genericTypeName.IndexOf('`'));
                // Recursion handles generic arguments that are themselves generic:
                // Dictionary<string, List<int>> gives
                // System.Collections.Generic.Dictionary{System.String,System.Collections.Generic.List{System.Int32}}.
                string[] argumentTypeNames = genericArguments.Select(t => GetTypeName(t)).ToArray();
                name = String.Format(CultureInfo.InvariantCulture, "{0}{{{1}}}", genericTypeName, String.Join(",", argumentTypeNames));
            }
            // Runs after the generic rewrite, so a nested generic type also has its plus sign
            // replaced; Outer+Inner becomes Outer.Inner.
            if (type.IsNested)
            {
                // Changing the nested type name from OuterType+InnerType to OuterType.InnerType to match the XML documentation syntax.
                name = name.Replace("+", ".");
            }

            return name;
        }
    }
}
