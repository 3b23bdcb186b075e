namespace SpinnakerNET.GUI
{
    /// <summary>
    /// Clockwise rotation of the displayed image.
    /// </summary>
    public enum RotationAngle
    {
        _0,
        _90,
        _180,
        _270
    }
}
