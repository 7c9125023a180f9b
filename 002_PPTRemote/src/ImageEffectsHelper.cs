using System.Drawing;
using System.Drawing.Drawing2D;

namespace PPTRemote
{
    static class ImageEffectsHelper
    {
        // The picture with its mirror image below it, half as high, fading from reflectivity percent into toBackground.
        public static Image DrawReflection(Image img, Color toBackground, int reflectivity)
        {
            int reflectionHeight = img.Height / 2;
            Rectangle reflection = new Rectangle(0, img.Height, img.Width, reflectionHeight);
            Bitmap result = new Bitmap(img.Width, img.Height + reflectionHeight);
            using (Graphics g = Graphics.FromImage(result))
            using (Bitmap mirror = new Bitmap(img))
            {
                mirror.RotateFlip(RotateFlipType.RotateNoneFlipY);
                g.Clear(toBackground);
                g.DrawImage(img, 0, 0, img.Width, img.Height);
                g.DrawImage(mirror, reflection, new Rectangle(0, 0, img.Width, reflectionHeight), GraphicsUnit.Pixel);
                using (Brush brush = new LinearGradientBrush(reflection, Color.FromArgb(255 - 255 * reflectivity / 100, toBackground),
                    toBackground, LinearGradientMode.Vertical))
                    g.FillRectangle(brush, reflection);
            }
            return result;
        }
    }
}
