/*
 * Serializes any object to indented JSON. A null value returns the text "null", and references
 * that would loop back to an object already being written are skipped.
 */
using Newtonsoft.Json;

namespace Alvedor.InfoCenter.OnPremisesBackend
{
    public static class ObjectExtension
    {
        public static string ToJson(this object value)
        {
            if(value == null)
            {
                return "null";
            }

            var settings = new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            };

            return JsonConvert.SerializeObject(value, Formatting.Indented, settings);
        }
    }
}
