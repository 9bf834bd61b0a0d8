namespace Melnoro.UI
{
    using System;
    using System.Drawing;
    using System.Windows;
    using System.Windows.Interop;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    public static class IconHelper
    {
        /// <summary>
        /// The icon of the running executable.
        /// </summary>
        public static Icon GetApplicationIcon()
        {
            return Icon.ExtractAssociatedIcon(Environment.ProcessPath);
        }

        /// <summary>
        /// A frozen WPF image of the icon, which stays valid after the icon is disposed.
        /// </summary>
        public static ImageSource CloneAsImageSource(Icon icon)
        {
            BitmapSource image = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            return image;
        }
    }
}
