namespace SpinnakerNET.GUI.WPFControls
{
    /// <summary>
    /// Raised when the user applies the inference label settings.
    /// </summary>
    public delegate void NotifyInferenceAppliedDelegate();
}
