/*
 * Makes Json.NET encrypt string properties marked with SecurityCriticalAttribute when writing and
 * decrypt them when reading. CreateProperties keeps the base contract and gives each marked
 * property a private value provider. GetValue reads the plain value and returns the encrypted
 * text, and SetValue decrypts the incoming string before assigning it. Each provider resolves the
 * encryption manager from the static Autofac container when it is built, so that container must
 * exist before contracts are created.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Tools;
using Autofac;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security.Attribute;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Sytetor.Backup.Desktop.Configuration.Component.SerializationResolver
{
    public class EncryptedStringPropertyResolver : DefaultContractResolver
    {
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            IList<JsonProperty> props = base.CreateProperties(type, memberSerialization);

            // Only properties declared as string are examined; every other property keeps the
            // value provider the base resolver gave it.
            foreach (JsonProperty prop in props.Where(p => p.PropertyType == typeof(string)))
            {
                // UnderlyingName is the CLR member name, so a property renamed in JSON is still
                // found; a field gives null and is skipped.
                PropertyInfo pi = type.GetProperty(prop.UnderlyingName);

                if (pi != null && pi.GetCustomAttribute(typeof(SecurityCriticalAttribute), true) != null)
                {
                    prop.ValueProvider = new EncryptedStringValueProvider(pi);
                }
            }

            return props;
        }

        private class EncryptedStringValueProvider : IValueProvider
        {
            private readonly IEncryptionManager _encryptionManager;
            private readonly PropertyInfo _targetProperty;

            public EncryptedStringValueProvider(PropertyInfo targetProperty)
            {
                _targetProperty = targetProperty;
                _encryptionManager = StaticContext.AutofacServiceProvider.Resolve<IEncryptionManager>();
            }

            public object GetValue(object target)
            {
                string plainText = (string)_targetProperty.GetValue(target);
                return _encryptionManager.EncryptData(plainText);
            }

            public void SetValue(object target, object value)
            {
                string plainText = _encryptionManager.DecryptData((string)value);
                _targetProperty.SetValue(target, plainText);
            }
        }
    }
}
