// Stand-in for the maker's JSON library (Milestone.DotNet.Json, .Json.Linq, .Serialization.Formatters),
// handing on to Newtonsoft.Json. It honours [JsonIgnore], a SerializationBinder for type names, and
// [JsonEncrypt] strings (with UseEncryptionAttribute: ProtectedData + base64 on write, reversed on read).
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Milestone.DotNet.Serialization.Formatters;
using NJ = Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Milestone.DotNet.Serialization.Formatters
{
    public enum FormatterAssemblyStyle
    {
        Simple,
        Full
    }
}

namespace Milestone.DotNet.Json
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class JsonIgnoreAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class JsonEncryptAttribute : Attribute
    {
    }

    public enum TypeNameHandling
    {
        None,
        Objects
    }

    public enum Formatting
    {
        None,
        Indented
    }

    public abstract class SerializationBinder
    {
        public abstract Type BindToType(string assemblyName, string typeName);

        public abstract void BindToName(Type serializedType, out string assemblyName, out string typeName);
    }

    public class JsonSerializerSettings
    {
        public TypeNameHandling TypeNameHandling { get; set; }
        public Formatting Formatting { get; set; }
        public FormatterAssemblyStyle TypeNameAssemblyFormat { get; set; }
        public SerializationBinder Binder { get; set; }
        // Accepted for the callers; comments are not written (JSON produced here has none).
        public bool SerializeComments { get; set; }
        public bool UseEncryptionAttribute { get; set; }

        internal NJ.JsonSerializerSettings ToNewtonsoft()
        {
            return new NJ.JsonSerializerSettings
            {
                TypeNameHandling = (NJ.TypeNameHandling)TypeNameHandling,
                Formatting = (NJ.Formatting)Formatting,
                TypeNameAssemblyFormatHandling = (NJ.TypeNameAssemblyFormatHandling)TypeNameAssemblyFormat,
                SerializationBinder = Binder == null ? null : new BinderAdapter(Binder),
                ContractResolver = UseEncryptionAttribute ? Resolver.Encrypting : Resolver.Plain
            };
        }
    }

    public static class JsonConvert
    {
        public static T DeserializeObject<T>(string value, JsonSerializerSettings settings)
        {
            return NJ.JsonConvert.DeserializeObject<T>(value, (settings ?? new JsonSerializerSettings()).ToNewtonsoft());
        }

        public static string SerializeObject(object value, JsonSerializerSettings settings)
        {
            return NJ.JsonConvert.SerializeObject(value, (settings ?? new JsonSerializerSettings()).ToNewtonsoft());
        }
    }

    public class JsonSerializer
    {
        internal NJ.JsonSerializer Inner { get; private set; }

        public static JsonSerializer Create(JsonSerializerSettings settings)
        {
            return new JsonSerializer { Inner = NJ.JsonSerializer.Create((settings ?? new JsonSerializerSettings()).ToNewtonsoft()) };
        }
    }

    internal class BinderAdapter : ISerializationBinder
    {
        private readonly SerializationBinder m_Binder;

        public BinderAdapter(SerializationBinder binder)
        {
            m_Binder = binder;
        }

        public Type BindToType(string assemblyName, string typeName) => m_Binder.BindToType(assemblyName, typeName);

        public void BindToName(Type serializedType, out string assemblyName, out string typeName) => m_Binder.BindToName(serializedType, out assemblyName, out typeName);
    }

    internal class Resolver : DefaultContractResolver
    {
        public static readonly Resolver Plain = new Resolver(false);
        public static readonly Resolver Encrypting = new Resolver(true);
        private readonly bool m_Encrypt;

        private Resolver(bool encrypt)
        {
            m_Encrypt = encrypt;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, NJ.MemberSerialization memberSerialization)
        {
            JsonProperty p = base.CreateProperty(member, memberSerialization);
            if (member.IsDefined(typeof(JsonIgnoreAttribute), true))
            {
                p.Ignored = true;
            }
            else if (m_Encrypt && p.PropertyType == typeof(string) && member.IsDefined(typeof(JsonEncryptAttribute), true))
            {
                p.ValueProvider = new EncryptingValueProvider(p.ValueProvider);
            }
            return p;
        }
    }

    internal class EncryptingValueProvider : IValueProvider
    {
        private readonly IValueProvider m_Inner;

        public EncryptingValueProvider(IValueProvider inner)
        {
            m_Inner = inner;
        }

        public object GetValue(object target)
        {
            string s = (string)m_Inner.GetValue(target);
            return s == null ? null : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(s), null, DataProtectionScope.CurrentUser));
        }

        public void SetValue(object target, object value)
        {
            string s = (string)value;
            m_Inner.SetValue(target, s == null ? null : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s), null, DataProtectionScope.CurrentUser)));
        }
    }
}

namespace Milestone.DotNet.Json.Linq
{
    public class JToken
    {
        internal readonly Newtonsoft.Json.Linq.JToken m_Token;

        internal JToken(Newtonsoft.Json.Linq.JToken token)
        {
            m_Token = token;
        }

        public object ToObject(Type type, JsonSerializer serializer)
        {
            return serializer == null ? m_Token.ToObject(type) : m_Token.ToObject(type, serializer.Inner);
        }
    }

    public class JProperty : JToken
    {
        internal JProperty(Newtonsoft.Json.Linq.JProperty p) : base(p)
        {
        }

        public JToken Value => new JToken(((Newtonsoft.Json.Linq.JProperty)m_Token).Value);

        public object ToObject(Type type) => ((Newtonsoft.Json.Linq.JProperty)m_Token).Value.ToObject(type);
    }

    public class JObject : JToken
    {
        private JObject(Newtonsoft.Json.Linq.JObject o) : base(o)
        {
        }

        public static JObject Parse(string json) => new JObject(Newtonsoft.Json.Linq.JObject.Parse(json));

        public static JObject FromObject(object o, JsonSerializer serializer) => new JObject(Newtonsoft.Json.Linq.JObject.FromObject(o, serializer.Inner));

        public JProperty Property(string name)
        {
            var p = ((Newtonsoft.Json.Linq.JObject)m_Token).Property(name);
            return p == null ? null : new JProperty(p);
        }

        public string ToString(Formatting formatting) => m_Token.ToString((Newtonsoft.Json.Formatting)formatting);
    }
}
