/*
 * Widgets form a tree. AddChildLast and RemoveChild keep each children list and each child's
 * Parent link in step, and screen positions come from walking those links upward. ImageBox reports
 * the image paths it takes up or lets go to ImageAssetTracker.
 */
using System.Collections.Generic;
using Belravel.MeltaNor.Core;
using Belravel.MeltaNor.Core.Graphics;

namespace Belravel.MeltaNor.HighLevel.UI
{
    /// <summary>
    /// A rectangle of the UI, placed in its parent.
    /// </summary>
    public class Widget
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public Widget Parent { get; private set; }
        public IEnumerable<Widget> Children { get { return children; } }

        /// <summary>
        /// Detaching from the old parent first keeps a widget in at most one children list. Adding
        /// a widget to its own parent moves it to the end.
        /// </summary>
        public void AddChildLast(Widget child) {
            child.Parent?.RemoveChild(child);
            children.Add(child);
            child.Parent = this;
        }

        public void RemoveChild(Widget child) {
            if (children.Remove(child)) {
                child.Parent = null;
            }
        }

        /// <summary>
        /// A point of this widget on the screen: its position plus its parents'.
        /// </summary>
        public Vector2 ConvertLocalToScreen(float x, float y) {
            // Example: a point (2, 3) in a widget at (10, 20), whose parent at (100, 0) has no
            // parent, maps to (112, 23).
            for (Widget w = this; w != null; w = w.Parent) {
                x += w.X;
                y += w.Y;
            }
            return new Vector2(x, y);
        }

        List<Widget> children = new List<Widget>();
    }

    public class Button : Widget
    {
    }

    public class CheckBox : Widget
    {
        public bool Checked { get; set; }
    }

    /// <summary>
    /// Shows an image; ImageAssetTracker counts the images boxes use.
    /// </summary>
    public class ImageBox : Widget
    {
        public ImageAsset Image {
            get { return image; }
            // The old path is unregistered before the new one is registered, so replacing an image
            // moves the count from one path to the other. Assigning null only unregisters.
            set {
                if (image != null) {
                    ImageAssetTracker.unregisterImageUse(image.Path);
                }
                image = value;
                if (image != null) {
                    ImageAssetTracker.registerImageUse(image.Path);
                }
            }
        }

        ImageAsset image;
    }

    public class ImageAsset
    {
        public ImageAsset(string file) {
            Path = file;
            Texture = AssetManager.LoadTexture(file);
        }

        public Texture2D Texture { get; private set; }

        internal string Path;
    }
}
