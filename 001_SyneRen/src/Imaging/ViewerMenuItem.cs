/*
 * Holds one viewer menu entry as JSON data; each attribute pins a fixed JSON key, so renaming a
 * property leaves stored files readable.
 */
using System.Text.Json.Serialization;
using Resources;

namespace Imaging
{
    internal sealed class ViewerMenuItem
    {
        [JsonPropertyName("Id")]
        public string Id { get; set; } = StringTable.GetString15();

        [JsonPropertyName("Label")]
        public string Label { get; set; } = StringTable.GetString15();

        /// <summary>
        /// A missing "Visible" key keeps this true default.
        /// </summary>
        [JsonPropertyName("Visible")]
        public bool Visible { get; set; } = true;

        [JsonPropertyName("Divider")]
        public bool Divider { get; set; }
    }
}
