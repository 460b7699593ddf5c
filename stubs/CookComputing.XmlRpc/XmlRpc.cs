// A small stand-in for the XML-RPC.NET client library (CookComputing.XmlRpc), written for this
// project's callers only (the Fotolia and iStockPhoto search plug-ins). It covers just what they
// use: attribute-described proxy interfaces, calls POSTed over HTTP, and the mapping of replies to
// string, int, bool, XmlRpcStruct, object and plain structs.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization;
using System.Security;
using System.Text;
using System.Xml;

namespace CookComputing.XmlRpc
{
    /// <summary>
    /// Base of the proxy interfaces that XmlRpcProxyGen implements.
    /// </summary>
    public interface IXmlRpcProxy
    {
    }

    /// <summary>
    /// The endpoint a proxy interface's calls are POSTed to.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class XmlRpcUrlAttribute : Attribute
    {
        private readonly string m_Url;

        public XmlRpcUrlAttribute(string url)
        {
            m_Url = url;
        }

        public string Url
        {
            get { return m_Url; }
        }
    }

    /// <summary>
    /// The remote method name of a proxy method. With StructParams the arguments are sent as one
    /// struct whose members are named by the C# parameter names; otherwise they are positional.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class XmlRpcMethodAttribute : Attribute
    {
        private readonly string m_Method;

        public XmlRpcMethodAttribute(string method)
        {
            m_Method = method;
        }

        public string Method
        {
            get { return m_Method; }
        }

        public bool StructParams { get; set; }
    }

    /// <summary>
    /// The XML-RPC member name of a struct field (the field name is used when it is absent).
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class XmlRpcMemberAttribute : Attribute
    {
        private readonly string m_Member;

        public XmlRpcMemberAttribute(string name)
        {
            m_Member = name;
        }

        public string Member
        {
            get { return m_Member; }
        }
    }

    /// <summary>
    /// An XML-RPC struct received without a declared C# type: member name to value, enumerated in
    /// the order of the reply.
    /// </summary>
    public class XmlRpcStruct : OrderedDictionary
    {
    }

    /// <summary>
    /// The reply could not be read as an XML-RPC methodResponse. Serializable because Mono's
    /// remoting proxy serializes exceptions on their way back to the caller.
    /// </summary>
    [Serializable]
    public class XmlRpcException : Exception
    {
        public XmlRpcException(string message) : base(message)
        {
        }

        public XmlRpcException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected XmlRpcException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// The server answered with an XML-RPC fault.
    /// </summary>
    [Serializable]
    public class XmlRpcFaultException : XmlRpcException
    {
        private readonly int m_FaultCode;
        private readonly string m_FaultString;

        public XmlRpcFaultException(int faultCode, string faultString)
            : base("Server returned a fault exception: [" + faultCode + "] " + faultString)
        {
            m_FaultCode = faultCode;
            m_FaultString = faultString;
        }

        protected XmlRpcFaultException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            m_FaultCode = info.GetInt32("FaultCode");
            m_FaultString = info.GetString("FaultString");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("FaultCode", m_FaultCode);
            info.AddValue("FaultString", m_FaultString);
        }

        public int FaultCode
        {
            get { return m_FaultCode; }
        }

        public string FaultString
        {
            get { return m_FaultString; }
        }
    }

    /// <summary>
    /// Creates proxies for interfaces marked with XmlRpcUrl.
    /// </summary>
    public static class XmlRpcProxyGen
    {
        public static T Create<T>()
        {
            Type type = typeof(T);
            XmlRpcUrlAttribute url = (XmlRpcUrlAttribute)Attribute.GetCustomAttribute(type, typeof(XmlRpcUrlAttribute));
            // Without XmlRpcUrl this stub throws ArgumentException, whereas XML-RPC.NET also
            // builds proxies for unmarked interfaces and takes the endpoint URL set later on the
            // proxy.
            if (!type.IsInterface || url == null)
                throw new ArgumentException(type.FullName + " is not an interface marked with XmlRpcUrl.");
            // The proxy is a remoting transparent proxy over XmlRpcRealProxy, unlike XML-RPC.NET,
            // which emits a class deriving from XmlRpcClientProtocol; here IXmlRpcProxy is empty,
            // so callers get no Url, Timeout or other client settings on the proxy.
            return (T)new XmlRpcRealProxy(type, url.Url).GetTransparentProxy();
        }
    }

    /// <summary>
    /// Turns each call on the transparent proxy into a methodCall POSTed to the endpoint, and the
    /// methodResponse back into the method's return value.
    /// </summary>
    internal sealed class XmlRpcRealProxy : RealProxy
    {
        private readonly string m_Url;

        public XmlRpcRealProxy(Type type, string url) : base(type)
        {
            m_Url = url;
        }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            MethodInfo method = (MethodInfo)call.MethodBase;
            try
            {
                object result = method.DeclaringType == typeof(object)
                    ? method.Invoke(this, call.Args)
                    : Call(method, call.Args);
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
            catch (Exception ex)
            {
                return new ReturnMessage(ex, call);
            }
        }

        private object Call(MethodInfo method, object[] args)
        {
            XmlRpcMethodAttribute attr = (XmlRpcMethodAttribute)Attribute.GetCustomAttribute(method, typeof(XmlRpcMethodAttribute));
            string name = string.IsNullOrEmpty(attr?.Method) ? method.Name : attr.Method;
            StringBuilder xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><methodCall><methodName>");
            xml.Append(SecurityElement.Escape(name)).Append("</methodName><params>");
            ParameterInfo[] parameters = method.GetParameters();
            if (attr != null && attr.StructParams)
            {
                xml.Append("<param><value><struct>");
                for (int i = 0; i < args.Length; i++)
                    WriteMember(xml, parameters[i].Name, args[i]);
                xml.Append("</struct></value></param>");
            }
            else
            {
                foreach (object arg in args)
                {
                    xml.Append("<param>");
                    WriteValue(xml, arg);
                    xml.Append("</param>");
                }
            }
            xml.Append("</params></methodCall>");
            return ToType(ReadResponse(Post(xml.ToString())), method.ReturnType);
        }

        private XmlDocument Post(string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(m_Url);
            request.Method = "POST";
            request.ContentType = "text/xml";
            request.ContentLength = bytes.Length;
            using (Stream stream = request.GetRequestStream())
                stream.Write(bytes, 0, bytes.Length);
            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.PreserveWhitespace = true;
                try
                {
                    doc.Load(stream);
                }
                catch (XmlException ex)
                {
                    throw new XmlRpcException("Response is not well-formed XML: " + ex.Message, ex);
                }
                return doc;
            }
        }

        /// <summary>
        /// Writes a struct member; null members are left out, as XML-RPC has no null.
        /// </summary>
        private static void WriteMember(StringBuilder xml, string name, object value)
        {
            if (value == null)
                return;
            xml.Append("<member><name>").Append(SecurityElement.Escape(name)).Append("</name>");
            WriteValue(xml, value);
            xml.Append("</member>");
        }

        private static void WriteValue(StringBuilder xml, object value)
        {
            if (value == null)
                throw new ArgumentNullException("value", "XML-RPC cannot send null.");
            xml.Append("<value>");
            // Only string, int and bool go out as scalars in this stub; any other IConvertible,
            // such as double, DateTime or each byte of a byte[], throws NotSupportedException,
            // whereas XML-RPC.NET sends double, dateTime.iso8601 and byte[] as base64.
            if (value is string)
                xml.Append("<string>").Append(SecurityElement.Escape((string)value)).Append("</string>");
            else if (value is int)
                xml.Append("<i4>").Append(((int)value).ToString(CultureInfo.InvariantCulture)).Append("</i4>");
            else if (value is bool)
                xml.Append("<boolean>").Append((bool)value ? "1" : "0").Append("</boolean>");
            else if (value is IConvertible)
                throw new NotSupportedException("Cannot send a " + value.GetType().Name + " over XML-RPC.");
            else if (value is Array)
            {
                xml.Append("<array><data>");
                foreach (object item in (Array)value)
                    WriteValue(xml, item);
                xml.Append("</data></array>");
            }
            else
            {
                xml.Append("<struct>");
                foreach (FieldInfo field in value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                    WriteMember(xml, MemberName(field), field.GetValue(value));
                xml.Append("</struct>");
            }
            xml.Append("</value>");
        }

        private static string MemberName(FieldInfo field)
        {
            XmlRpcMemberAttribute attr = (XmlRpcMemberAttribute)Attribute.GetCustomAttribute(field, typeof(XmlRpcMemberAttribute));
            return attr?.Member ?? field.Name;
        }

        /// <summary>
        /// Returns the single param of a methodResponse, or throws its fault.
        /// </summary>
        private static object ReadResponse(XmlDocument doc)
        {
            XmlElement root = doc.DocumentElement;
            if (root == null || root.Name != "methodResponse")
                throw new XmlRpcException("Response is not an XML-RPC methodResponse.");
            XmlElement fault = root["fault"];
            if (fault != null)
            {
                XmlRpcStruct detail = ParseValue(fault["value"]) as XmlRpcStruct;
                if (detail == null)
                    throw new XmlRpcException("Response holds a malformed fault.");
                object code = detail["faultCode"];
                throw new XmlRpcFaultException(code is int ? (int)code : 0, Convert.ToString(detail["faultString"]));
            }
            XmlElement param = root["params"]?["param"];
            if (param == null)
                throw new XmlRpcException("Response has neither params nor fault.");
            return ParseValue(param["value"]);
        }

        /// <summary>
        /// Reads a value element: structs become XmlRpcStruct and arrays object[].
        /// </summary>
        private static object ParseValue(XmlElement value)
        {
            if (value == null)
                throw new XmlRpcException("Response is missing a value element.");
            XmlElement typed = null;
            foreach (XmlNode node in value.ChildNodes)
                if ((typed = node as XmlElement) != null)
                    break;
            if (typed == null)
                return value.InnerText;
            string text = typed.InnerText;
            try
            {
                switch (typed.Name)
                {
                    case "string":
                        return text;
                    case "i4":
                    case "int":
                        return int.Parse(text.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
                    case "boolean":
                        if (text.Trim() == "1" || text.Trim() == "0")
                            return text.Trim() == "1";
                        throw new FormatException();
                    case "double":
                        return double.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
                    case "dateTime.iso8601":
                        return DateTime.ParseExact(text.Trim(), new[] { "yyyyMMdd'T'HH':'mm':'ss", "yyyy-MM-dd'T'HH':'mm':'ss" },
                            CultureInfo.InvariantCulture, DateTimeStyles.None);
                    case "base64":
                        return Convert.FromBase64String(text);
                    case "nil":
                        return null;
                    case "array":
                        ArrayList items = new ArrayList();
                        if (typed["data"] != null)
                            foreach (XmlNode node in typed["data"].ChildNodes)
                                if (node is XmlElement)
                                    items.Add(ParseValue((XmlElement)node));
                        // Arrays always come back as object[], and ToType rejects array types, so
                        // a method declared to return string[] or an array of structs fails in
                        // this stub, whereas XML-RPC.NET converts the array to the declared
                        // element type.
                        return items.ToArray();
                    case "struct":
                        XmlRpcStruct result = new XmlRpcStruct();
                        foreach (XmlNode node in typed.ChildNodes)
                        {
                            XmlElement member = node as XmlElement;
                            if (member == null)
                                continue;
                            if (member["name"] == null)
                                throw new XmlRpcException("Response holds a struct member without a name.");
                            result[member["name"].InnerText] = ParseValue(member["value"]);
                        }
                        return result;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                throw new XmlRpcException("Response holds a malformed " + typed.Name + " value.", ex);
            }
            throw new XmlRpcException("Response holds an unknown value type <" + typed.Name + ">.");
        }

        /// <summary>
        /// Maps a parsed value to the declared type; a struct fills the public fields of a C#
        /// struct or class by member name.
        /// </summary>
        private static object ToType(object value, Type type)
        {
            if (type == typeof(void))
                return null;
            if (value == null ? !type.IsValueType : type.IsInstanceOfType(value))
                return value;
            XmlRpcStruct source = value as XmlRpcStruct;
            if (source == null || type.IsPrimitive || type.IsArray || type.IsAbstract || type == typeof(string))
                throw new XmlRpcException("Response value " + (value ?? "nil") + " does not map to " + type.Name + ".");
            object target = Activator.CreateInstance(type);
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                string name = MemberName(field);
                // A member absent from the reply leaves the field at its default here, whereas
                // XML-RPC.NET by default throws for a missing struct member unless its mapping is
                // marked as optional.
                if (source.Contains(name))
                    field.SetValue(target, ToType(source[name], field.FieldType));
            }
            return target;
        }
    }
}
