// Stand-in for UnityEngine.JsonUtility: ToJson and FromJson over System.Text.Json, writing what the
// engine's serializer writes — the public fields of [Serializable] types, not properties and not
// [NonSerialized] fields.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine {
    public static class JsonUtility {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions {
            IncludeFields = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } }
        };

        public static string ToJson(object obj) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), options);

        /// <summary>Throws on text that is not JSON of T.</summary>
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);

        static void FieldsOnly(JsonTypeInfo info) {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            for (int i = info.Properties.Count - 1; i >= 0; i--)
                if (!(info.Properties[i].AttributeProvider is FieldInfo field) || field.IsDefined(typeof(System.NonSerializedAttribute))) info.Properties.RemoveAt(i);
            // Types without a parameterless constructor are made without running one.
            if (info.CreateObject == null && !info.Type.IsValueType) info.CreateObject = () => RuntimeHelpers.GetUninitializedObject(info.Type);
        }
    }
}
