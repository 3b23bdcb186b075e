using System.Windows;

namespace CameraViewer
{
    public partial class App : Application
    {
    }
}
