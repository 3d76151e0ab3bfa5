/*
 * Names the gradient styles available, with None meaning no gradient.
 */
namespace QrXpress
{
    public enum GradientType
    {
        None,
        Linear,
        Radial,
        Fade
    }

}
