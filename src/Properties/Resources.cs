using System.Drawing;
using System.IO;
using System.Reflection;

namespace SpinnakerNET.GUI.Properties
{
    /// <summary>
    /// The library's embedded resources (written by hand in the shape of a generated resource class).
    /// </summary>
    internal static class Resources
    {
        private const string LogoResourceName = "SpinnakerNET.GUI.Properties.logo.png";

        /// <summary>
        /// The idle splash image (Properties\logo.png, a blank placeholder). Each call returns a
        /// new bitmap that the caller owns.
        /// </summary>
        internal static Bitmap logo
        {
            get
            {
                Assembly assembly = typeof(Resources).Assembly;
                using (Stream stream = assembly.GetManifestResourceStream(LogoResourceName))
                {
                    if (stream == null)
                    {
                        throw new FileNotFoundException("Embedded resource not found.", LogoResourceName);
                    }
                    // Bitmap keeps reading from its stream, so the image is copied before the
                    // stream closes.
                    using (Bitmap image = new Bitmap(stream))
                    {
                        return new Bitmap(image);
                    }
                }
            }
        }
    }
}
