namespace SpinnakerNET.GUI
{
    /// <summary>
    /// How a polarized camera's image is shown.
    /// </summary>
    public enum PolarizationMethod
    {
        POLAR_OFF,
        POLAR_QUAD,
        POLAR_GLARE_REDUCTION,
        POLAR_DOLP,
        POLAR_AOP,
        POLAR_DOLP_FULL,
        POLAR_AOP_FULL,
        POLAR_STOKES_GRAYSCALE,
        POLAR_STOKES_HEATMAP
    }

    /// <summary>
    /// Whether the camera's current pixel format is a polarized one, and of which kind.
    /// </summary>
    public enum PolarizationSupport
    {
        POLARSUPPORT_NOT_AVAILABLE,
        POLARSUPPORT_MONO,
        POLARSUPPORT_COLOR
    }
}
