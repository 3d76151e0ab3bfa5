/*
 * Plain holder for a color value with a stored name and a display name.
 */
namespace QrXpress
{
    public class ColorItem
    {
        public string ActualName { get; set; }
        public string DisplayName { get; set; }
        public Color ColorValue { get; set; }
    }
}
