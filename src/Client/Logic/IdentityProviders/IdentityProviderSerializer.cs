/*
 * Stores identity providers as BinaryFormatter bytes and reads them back through a binder that
 * accepts only IdentityProvider types and SecureCertificate from the executing assembly, plus
 * Guid, and maps listed alternate type names onto current types. Deserialization failures, refused
 * types included, are logged and give null. Extension methods on ISettingsManager use it to read
 * and write the selected provider as the SelectedProvider bytes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Client.App.Interfaces;

namespace Shared.Client.Logic.IdentityProviders
{
    public partial class IdentityProviderSerializer
    {
        public byte[] Serialize(IdentityProvider provider)
        {
            BinaryFormatter binaryFormat = new BinaryFormatter();
            // Closing before ToArray is fine, because MemoryStream still returns its contents
            // after Close.
            MemoryStream mStream = new MemoryStream();
            binaryFormat.Serialize(mStream, provider);
            mStream.Close();
            return mStream.ToArray();
            
        }

        public IdentityProvider Deserialize(byte[] provider)
        {
            // Null input gives null without logging.
            if (provider == null)
            {
                return null;
            }
            try
            {                
                var binaryFormat = new BinaryFormatter();
                var mStream = new MemoryStream(provider)                ;
                // The binder must be set before Deserialize so every type in the stream passes
                // through RebindType.
                binaryFormat.Binder = new DeserializationBinder();
                var result = binaryFormat.Deserialize(mStream);
                mStream.Close();
                // A stream whose root is not a provider fails this cast and is caught below,
                // giving null.
                return (IdentityProvider)result;                
            }
            catch (Exception e)
            {
                Log.Warn("could not deserialize stored provider with exception '" + e.Message + "'");
                return null;
            }            
        }

        sealed class DeserializationBinder : SerializationBinder
        {
            /// <summary>
            /// The assembly name is ignored; only the type name decides.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                return RebindType(typeName);
            }
        }

        /// <summary>
        /// Maps a stored type name to a type; anything not matched throws SerializationException,
        /// which Deserialize turns into null.
        /// </summary>
        public static Type RebindType(string typeName)
        {
            switch (typeName)
            {                
                case "Shared.Client.Base.Types.Tokens.CredentialProvider":
                case "Shared.Client.Types.Provider.CredentialProvider":
                    return typeof(CredentialProvider);                    
                case "Shared.Client.Base.Types.Tokens.SamlProvider":
                case "Shared.Client.Types.Provider.SamlProvider":
                    return typeof(SamlProvider);
                case "Shared.Client.Base.Types.Tokens.IdentityProvider":
                    return typeof(IdentityProvider);
                case "Shared.Client.Base.Types.Tokens.ProviderType":
                case "Shared.Client.Types.Provider.ProviderType":
                    return typeof(ProviderType_BackwardCompatiblity);
                default:
                    // Only the types a stored provider is made of are bound; any other type is
                    // refused rather than left to the formatter's own resolution.
                    var type = Assembly.GetExecutingAssembly().GetType(typeName);
                    // Lookup is only in the executing assembly, so a provider type from any other
                    // assembly is refused.
                    if (type != null && (typeof(IdentityProvider).IsAssignableFrom(type) || type == typeof(SecureCertificate)))
                    {
                        return type;
                    }
                    // Guid lives in the core library rather than the executing assembly, so it is
                    // matched by name here; ProviderId needs it.
                    if (typeName == typeof(Guid).FullName)
                    {
                        return typeof(Guid);
                    }
                    throw new SerializationException($"Type '{typeName}' is not a part of a stored provider");
            }
        }
    }

    public static class IDefaultsManager_SelectedProvider
    {
        /// <summary>
        /// Missing data returns null quietly; any failure, including one while reading
        /// SelectedProvider, is logged and returns null.
        /// </summary>
        public static IdentityProvider GetSelectedProvider(this ISettingsManager manager)
        {
            try
            {
                var serializer = new IdentityProviderSerializer();
                var data = manager.SelectedProvider;
                if (data == null)
                {
                    return null;
                }
                return serializer.Deserialize(data);                
            }
            catch(Exception)
            {
                Log.Error("Could not parse selected provider");
                return null;
            }
        }

        public static void SetSelectedProvider(this ISettingsManager manager, IdentityProvider provider)
        {
            var serializer = new IdentityProviderSerializer();
            // Serialization errors are not caught here, and a CredentialProvider is written
            // without its credentials because that field is NonSerialized.
            manager.SelectedProvider = serializer.Serialize(provider);
        }
    }
}
