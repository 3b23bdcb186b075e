/*
 * Keeps two groups of settings, the camera-selection section and the image-drawing-window section,
 * in one XML file and hands them out through a single lazily created instance. The first read of
 * Instance builds the object with default sections, fills them from the file, and only then
 * publishes it, so no caller sees a half-loaded instance. Loading parses the file into an XML tree
 * and deserializes each section from its named child element with XmlSerializer. Saving serializes
 * each section into its own element and wraps both under one root. Load and save share a
 * per-instance lock, so a save cannot interleave with a reload, and both log failures instead of
 * throwing them.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace SpinnakerNET.GUI
{
    /// <summary>
    /// Settings of the camera-selection control that outlive the program.
    /// </summary>
    [XmlRoot("CameraSelectionControl")]
    public class CameraSelectionSettings
    {
        /// <summary>
        /// Defaults to true; a file whose section lacks this element keeps that default, because
        /// XmlSerializer builds the section with new T() and only sets the members it finds.
        /// </summary>
        public bool ShowOryxInfo { get; set; } = true;
    }

    /// <summary>
    /// Settings of the image drawing window that outlive the program. The defaults are the
    /// window's own field defaults.
    /// </summary>
    [XmlRoot("ImageDrawingWindow")]
    public class ImageDrawingWindowSettings
    {
        /// <summary>
        /// XmlSerializer writes and reads each public read/write property as a child element named
        /// after the property, so renaming one makes the value stored in existing files be ignored
        /// and fall back to this initializer.
        /// </summary>
        public int CrosshairOffsetX { get; set; } = 0;
        public int CrosshairOffsetY { get; set; } = 0;
        public uint CrosshairLineLength { get; set; } = 100;
        public uint CrosshairStrokeThickness { get; set; } = 4;
        public double LoupeHeight { get; set; } = 400;
        public double LoupeWidth { get; set; } = 400;
        public double LoupeZoomRatio { get; set; } = 0.3;
        public uint HeatmapLowerColor { get; set; } = 1;
        public uint HeatmapUpperColor { get; set; } = 7;
        public uint HeatmapLowerROI { get; set; } = 0;
        public uint HeatmapUpperROI { get; set; } = 100;
        public bool InferenceLabelEnable { get; set; } = false;
        public string InferenceLabelFilePath { get; set; } = "";
        public double InferenceLabelMinConfidence { get; set; } = 90;
        public double InferenceLabelFontSize { get; set; } = 20;
        public string InferenceLabelFontColor { get; set; } = "#FFFFFFFF";
        public string InferenceLabelFontFamily { get; set; } = "Century Gothic";
        public bool SaveImageAsDisplayed { get; set; } = false;
    }

    /// <summary>
    /// The settings shared by the controls, kept as an XML file in the user's application-data
    /// folder. The file is read on first use; a missing or unreadable file (or section) gives the
    /// defaults.
    /// </summary>
    internal class PersistentSettings
    {
        /// <summary>
        /// Only used when saving; loading does not check the root's name and just looks for the
        /// section elements under whatever root the file has.
        /// </summary>
        private const string RootElementName = "PersistentSettings";
        // These match the XmlRoot names of the section classes.
        private const string CameraSelectionElementName = "CameraSelectionControl";
        /// <summary>
        /// If either constant differed from its class's XmlRoot name, a section would be written
        /// under the XmlRoot name and never found on load, so every load would give that section's
        /// defaults.
        /// </summary>
        private const string ImageDrawingWindowElementName = "ImageDrawingWindow";

        /// <summary>
        /// Guards only the creation of the single instance; loading and saving are guarded by the
        /// per-instance _fileLock.
        /// </summary>
        private static readonly object _instanceLock = new object();
        private static PersistentSettings _instance;

        private readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(PersistentSettings));
        private readonly object _fileLock = new object();

        /// <summary>
        /// Private so that Instance is the only way to get one; both sections start at their
        /// defaults and are replaced when Instance calls LoadPersistentSettings.
        /// </summary>
        private PersistentSettings()
        {
            CameraSelectionControlPersistentSettings = new CameraSelectionSettings();
            ImageDrawingWindowPersistentSettings = new ImageDrawingWindowSettings();
        }

        /// <summary>
        /// The settings file. Tests point it elsewhere before loading or saving.
        /// </summary>
        internal static string FilePath { get; set; } = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SpinnakerNET.GUI", "Settings.xml");

        public static PersistentSettings Instance
        {
            get
            {
                lock (_instanceLock)
                {
                    if (_instance == null)
                    {
                        // The object is fully loaded before it is stored in _instance, so a second
                        // thread waiting on the lock gets the loaded instance and the file is read
                        // only once.
                        PersistentSettings settings = new PersistentSettings();
                        settings.LoadPersistentSettings();
                        _instance = settings;
                    }
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Only loading replaces the section objects, so a reference taken before a reload keeps
        /// pointing at the old object; edits made through it are not saved.
        /// </summary>
        public CameraSelectionSettings CameraSelectionControlPersistentSettings { get; private set; }

        public ImageDrawingWindowSettings ImageDrawingWindowPersistentSettings { get; private set; }

        /// <summary>
        /// Re-reads the file into this instance, replacing both sections.
        /// </summary>
        public void LoadPersistentSettings()
        {
            lock (_fileLock)
            {
                // Stays null when the file is missing or cannot be parsed; ReadSection then
                // returns defaults for both sections.
                XElement root = null;
                string path = FilePath;
                try
                {
                    if (File.Exists(path))
                    {
                        root = XDocument.Load(path).Root;
                    }
                }
                catch (Exception ex)
                {
                    log.Warn(String.Format("Settings file {0} could not be read; defaults are used.", path), ex);
                }

                // Each section is read on its own, so a malformed section falls back to defaults
                // without affecting the other.
                CameraSelectionControlPersistentSettings = ReadSection<CameraSelectionSettings>(root, CameraSelectionElementName);
                ImageDrawingWindowPersistentSettings = ReadSection<ImageDrawingWindowSettings>(root, ImageDrawingWindowElementName);
            }
        }

        /// <summary>
        /// Writes both sections to the file, creating its folder if needed.
        /// </summary>
        public void SavePersistentSettings()
        {
            lock (_fileLock)
            {
                string path = FilePath;
                try
                {
                    // Serialization runs inside the try, so a failing serializer is logged like a
                    // failing write and nothing is written to the file.
                    XElement root = new XElement(RootElementName,
                        WriteSection(CameraSelectionControlPersistentSettings),
                        WriteSection(ImageDrawingWindowPersistentSettings));
                    // Empty for a bare file name, which is then saved relative to the working
                    // directory, and null for a root path; CreateDirectory is skipped for both and
                    // does nothing when the folder already exists.
                    string folder = System.IO.Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                    new XDocument(root).Save(path);
                }
                catch (Exception ex)
                {
                    log.Error(String.Format("Settings file {0} could not be written.", path), ex);
                }
            }
        }

        private T ReadSection<T>(XElement root, string elementName) where T : class, new()
        {
            // A missing root and a missing section element both lead to a fresh default instance.
            XElement element = root == null ? null : root.Element(elementName);
            if (element == null)
            {
                return new T();
            }
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                // The reader starts at the section element itself, which the serializer checks
                // against the class's XmlRoot name; a mismatch throws and is handled below as an
                // unreadable section.
                using (var reader = element.CreateReader())
                {
                    return (serializer.Deserialize(reader) as T) ?? new T();
                }
            }
            catch (Exception ex)
            {
                log.Warn(String.Format("Settings section {0} could not be read; defaults are used.", elementName), ex);
                return new T();
            }
        }

        /// <summary>
        /// Serializes into an in-memory document and returns its root, so the section element can
        /// be placed under the shared root; T comes from the argument's declared type, so each call
        /// uses its own class's XmlRoot.
        /// </summary>
        private static XElement WriteSection<T>(T section)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            XDocument document = new XDocument();
            using (var writer = document.CreateWriter())
            {
                serializer.Serialize(writer, section);
            }
            return document.Root;
        }
    }
}
