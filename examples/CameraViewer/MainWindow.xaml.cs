/*
 * Opens the camera double-clicked in the tree, hands it to the live display and then deinitializes
 * the camera it replaces. On close, the display disconnects before the camera is deinitialized.
 */
using System;
using System.Windows;
using SpinnakerNET;
using SpinnakerNET.GUI;

namespace CameraViewer
{
    // Pick a camera in the tree; a double-click initialises it and shows its frames live.
    public partial class MainWindow : Window
    {
        private IManagedCamera _camera;

        public MainWindow()
        {
            InitializeComponent();
            cameraSelection.OnDeviceDoubleClicked += CameraSelection_OnDeviceDoubleClicked;
        }

        private void CameraSelection_OnDeviceDoubleClicked(object sender, CameraSelectionWindow.DeviceEventArgs args)
        {
            if (!args.IsCamera || args.Camera == null)
            {
                return;
            }

            try
            {
                // Kept aside so that it is deinitialized only after the display has switched;
                // double-clicking the camera already shown leaves it initialized.
                IManagedCamera previous = _camera;
                _camera = args.Camera;
                if (!_camera.IsInitialized())
                {
                    _camera.Init();
                }

                // SetCamera stops the previous camera's capture before it shows the new one.
                imageDisplay.SetCamera(_camera, true);
                if (previous != null && previous != _camera)
                {
                    previous.DeInit();
                }
            }
            catch (SpinnakerException ex)
            {
                // SDK errors from Init or the display switch are shown rather than thrown; by then
                // _camera already holds the new camera.
                MessageBox.Show(this, ex.Message, "Camera Viewer");
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (_camera != null)
            {
                // Same order as a swap: display first, then DeInit.
                imageDisplay.Disconnect();
                _camera.DeInit();
            }
        }
    }
}
