namespace SpinnakerNET.GUI.WPFControls
{
    /// <summary>
    /// The calls a host makes to show a camera in an image drawing control. DXImageDrawingWindow
    /// implements it, and ImageDrawingControl hands it to a host program.
    /// </summary>
    public interface IDrawingControl
    {
        /// <summary>
        /// Hands the control an initialised camera. With beginAcquisition the live display starts
        /// at once; otherwise the logo is shown until Start.
        /// </summary>
        bool SetCamera(IManagedCamera camera, bool BeginAcquisition = true);

        /// <summary>
        /// Starts acquisition and the live display.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops acquisition; the last frame stays on screen when Hold Image is on.
        /// </summary>
        bool Stop();

        /// <summary>
        /// Grabs and shows one frame while stopped. Returns false when a snap cannot start.
        /// </summary>
        bool Snap();

        /// <summary>
        /// Asks for a file name and saves the current image, raw or as displayed.
        /// </summary>
        void SaveImage();

        /// <summary>
        /// Stops and releases the camera and closes the tool windows.
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Stops any capture still running, for example before the host closes.
        /// </summary>
        void CleanUp();
    }
}
