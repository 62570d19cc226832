/*
 * JSON helpers over Json.NET, plus a reflection copy of properties by name.
 */
using System.Linq;
using Newtonsoft.Json;

namespace Gartabex
{
    public static class ObjectExtensions
    {
        public static string ToJson(this object value, bool indented = false)
        {
            return JsonConvert.SerializeObject(value, indented ? Formatting.Indented : Formatting.None);
        }

        public static T FromJson<T>(this string json)
        {
            // Null or empty text gives default(T) without reaching the deserializer.
            if (string.IsNullOrEmpty(json))
                return default(T);
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Copies the same-named properties of the source onto the target and returns the target.
        /// </summary>
        public static T CopyFrom<T>(this T target, object source)
        {
            // Only the writable properties of T, the static type, are set, each found by name on
            // the source's runtime type. A property is copied only when the source's is readable
            // and its type is assignable to the target's. For example, an int Id copies onto an
            // object-typed Id, but a long does not copy onto an int.
            foreach (var to in typeof(T).GetProperties().Where(x => x.CanWrite))
            {
                var from = source.GetType().GetProperty(to.Name);
                if (from != null && from.CanRead && to.PropertyType.IsAssignableFrom(from.PropertyType))
                    to.SetValue(target, from.GetValue(source));
            }
            return target;
        }
    }
}
