using Ixtarex.Engine.UI.Flash.Display;
using Ixtarex.Engine.UI.Flash.Geom;
using Ixtarex.Engine.UI.Flash.Text;
using Ixtarex.Templates;
using System;
using System.Threading.Tasks;

namespace Ixtarex.Engine.UI.Controls
{
    /// <summary>
    /// Simple container containing the image.
    /// The SCALE_MODE specifies how the image will be scaled to fit its bounding box.
    /// </summary>
    public class ImageLoader : Control
    {
        public string PrefixPath { get; set; } = "";

        public enum ScaleModes
        {
            SHOW_ALL,		// Maintain aspect ratio and try to show the whole image	
            EXACT_FIT,		// Scale image along X and Y to fit the bounds
            NO_BORDER,		// Maintain aspect ratio and fill the screen so that there isn't any empty space
            NO_SCALE		// Don't change image size at all
        };

        /// <summary>
        /// Specifies how we'll scale the image to fit the bounds.
        /// </summary>
        public ScaleModes ScaleMode { get; set; }

        /// <summary>
        /// How big should this guy be?
        /// </summary>
        public Rectangle Bounds { get; set; }

        public bool DisplayLoadingIcon { get; set; }

        public string BasePath { get; set; }

        protected string _imagePath;
        /// <summary>
        /// Path to the image file.
        /// Setting it will also load and show the new image.
        /// </summary>
        public virtual string ImagePath
        {
            get { return _imagePath; }
            set
            {
                // The field is set before Load runs, so the getter gives back the new path at
                // once. Load is not awaited, so the image may not be shown yet when the setter
                // returns.
                _imagePath = value;
                Load(value);
        }	}
        protected Bitmap bitmap;

        [TemplateIgnore(true)]
        public Bitmap Bitmap
        {
            get { return bitmap; }
        }

            public ImageLoader()
            : this(new Rectangle())
        {
        }
        public ImageLoader(Rectangle bounds)
        {
            Bounds = bounds;
            ScaleMode = ScaleModes.SHOW_ALL;

            bitmap = new Bitmap(null);
            AddChild(bitmap);

            AddLoadingIcon();
        }

        /// <summary>
        /// Does nothing unless DisplayLoadingIcon is set. The constructor calls this before any
        /// caller can set that property, so no icon is drawn at construction time.
        /// </summary>
        public virtual void AddLoadingIcon()
        {
            if (!DisplayLoadingIcon)
                return;

            this.Graphics.BeginFill(Color32.DarkGray);
            this.Graphics.DrawRect(Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height);
            this.Graphics.EndFill();
        }
        public virtual void RemoveLoadingIcon()
        {
            this.Graphics.Clear();
        }

        /// <summary>
        /// Loads the file at BasePath + PrefixPath + imgPath, resizes it into Bounds and clears the
        /// loading icon. Returns a failed result when no data comes back, leaving the previous
        /// bitmap as it was.
        /// </summary>
        public virtual async Task<ImageLoadingResult> Load(String imgPath)
        {
            _imagePath = imgPath;
            BitmapData imgData = await BitmapData.FromFileAsync(BasePath + PrefixPath + imgPath);

            // A newer path was requested while this one was loading
            if (_imagePath != imgPath)
                return new ImageLoadingResult(false);

            // Make sure we managed to load the asset
            if (imgData == null)
                return new ImageLoadingResult(false);

            // Attach bitmap data
            bitmap.Width = imgData.Width;
            bitmap.Height = imgData.Height;

            bitmap.BitmapData = imgData;    // We apply the img texture after applying the size because 
                                               // applying texture when bitmap size (0, 0) does nothing

            // Fit image in bounds as specified by the scale mode
            Resize();

            // Remove the loading icon last
            RemoveLoadingIcon();
            return new ImageLoadingResult(true);
        }

        /// <summary>
        /// Places the bitmap inside Bounds by ScaleMode. It must run after the bitmap's Width and
        /// Height hold the loaded image size, because the fit is computed from them.
        /// </summary>
        protected virtual void Resize()
        {
            if (ScaleMode == ScaleModes.NO_SCALE)
            {
                // Simply place the image's upper left corner
                bitmap.X = Bounds.X;
                bitmap.Y = Bounds.Y;
            }
            else if (ScaleMode == ScaleModes.EXACT_FIT)
            {
                // Set image width and height to fit those of the bounds 
                bitmap.Width = Bounds.Width;
                bitmap.Height = Bounds.Height;

                // Place the image's upper left corner
                bitmap.X = Bounds.X;
                bitmap.Y = Bounds.Y;
            }
            else
            {
                // Scale the image so that it will fit.
                float scale = 1;

                // Should we scale the image so that it fits inside the area?
                if (ScaleMode == ScaleModes.SHOW_ALL)
                {
                    // Make sure at least one side is fully visible 
                    if (bitmap.Width / bitmap.Height > Bounds.Width / Bounds.Height)	// Choose the smallest scale 
                        scale = Bounds.Width / bitmap.Width;							// among those two
                    else
                        scale = Bounds.Height / bitmap.Height;
                }
                // Should we scale it so that we fill up the whole image, leaving no borders?
                else if (ScaleMode == ScaleModes.NO_BORDER)
                {
                    // Fill up the whole area 
                    if (bitmap.Width / bitmap.Height > Bounds.Width / Bounds.Height)	// Choose the highest scale
                        scale = Bounds.Height / bitmap.Height;							// among those two
                    else
                        scale = Bounds.Width / bitmap.Width;
                }

                // Scale the image
                bitmap.ScaleX = bitmap.ScaleY = scale;

                // Center the image
                bitmap.X = Bounds.X + (Bounds.Width - bitmap.Width) * 0.5f;
                bitmap.Y = Bounds.Y + (Bounds.Height - bitmap.Height) * 0.5f;
            }
        }
    }

    public class ImageLoadingResult
    {
        public bool Success { get; set; }

        public ImageLoadingResult(bool success)
        {
            Success = success;
        }
    }
}
