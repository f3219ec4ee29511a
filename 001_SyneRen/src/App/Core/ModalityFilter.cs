/*
 * Modality entry: a code that ClientSettings normalizes, a display label, and Visible, initially
 * true.
 */
namespace App.Core
{
    internal sealed class ModalityFilter
    {
        public string Code    { get; set; } = Resources.Strings.lkn();
        public string Label   { get; set; } = Resources.Strings.lkn();
        public bool   Visible { get; set; } = true;
    }
}
