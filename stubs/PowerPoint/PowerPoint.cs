// Stand-in for PowerPoint's object model (Microsoft.Office.Interop.PowerPoint): PowerPoint is a host program that
// this machine lacks. It holds only the members that PPTRemote calls. The open presentation is the text file named by
// the environment variable POWERPOINT_PRESENTATION (none is open when it is unset), one slide a line:
// title|subtitle|notes|picture|hidden (picture: an image file beside it; hidden: Next and Previous skip the slide).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpPlaceholderType { ppPlaceholderTitle = 1, ppPlaceholderBody = 2, ppPlaceholderCenterTitle = 3, ppPlaceholderSubtitle = 4 }

    public enum PpSlideShowPointerType { ppSlideShowPointerArrow = 1, ppSlideShowPointerPen = 2 }

    // One PowerPoint for the whole process: every Application sees the same presentation and the same show.
    public class Application
    {
        private static String sFile;
        private static Presentation sPresentation;

        public Application()
        {
            String file = Environment.GetEnvironmentVariable("POWERPOINT_PRESENTATION");
            if (file != sFile)
            {
                sFile = file;
                sPresentation = File.Exists(file) ? new Presentation(file) : null;
            }
        }

        public Presentations Presentations { get { return new Presentations(sPresentation == null ? 0 : 1); } }

        public Presentation ActivePresentation
        {
            get
            {
                // With nothing open this throws InvalidOperationException, whereas PowerPoint's
                // ActivePresentation raises a COMException.
                if (sPresentation == null)
                    throw new InvalidOperationException("No presentation is open.");
                return sPresentation;
            }
        }

        public SlideShowWindows SlideShowWindows
        {
            // Count becomes 1 once Run is called and stays 1, as nothing here ends a show;
            // PowerPoint counts the show windows actually running.
            get { return new SlideShowWindows(sPresentation != null && sPresentation.mShow != null ? 1 : 0); }
        }
    }

    public class Presentations
    {
        internal Presentations(int count) { Count = count; }
        public int Count { get; private set; }
    }

    public class SlideShowWindows
    {
        internal SlideShowWindows(int count) { Count = count; }
        public int Count { get; private set; }
    }

    public class Presentation
    {
        internal SlideShowWindow mShow;

        internal Presentation(String file)
        {
            String folder = Path.GetDirectoryName(Path.GetFullPath(file));
            List<Slide> slides = new List<Slide>();
            foreach (String line in File.ReadAllLines(file))
                if (line.Trim().Length > 0)
                    slides.Add(new Slide(line.Split('|'), folder));
            Slides = new Slides(slides);
            SlideShowSettings = new SlideShowSettings(this);
        }

        public Slides Slides { get; private set; }
        public SlideShowSettings SlideShowSettings { get; private set; }

        public SlideShowWindow SlideShowWindow
        {
            get
            {
                if (mShow == null)
                    throw new InvalidOperationException("No slide show runs.");
                return mShow;
            }
        }
    }

    public class SlideShowSettings
    {
        private Presentation mPresentation;

        internal SlideShowSettings(Presentation presentation) { mPresentation = presentation; }

        public SlideShowWindow Run()
        {
            return mPresentation.mShow = new SlideShowWindow(mPresentation.Slides);
        }
    }

    public class SlideShowWindow
    {
        internal SlideShowWindow(Slides slides) { View = new SlideShowView(slides); }
        public SlideShowView View { get; private set; }
    }

    public class SlideShowView
    {
        private Slides mSlides;

        internal SlideShowView(Slides slides)
        {
            mSlides = slides;
            CurrentShowPosition = 0;
            PointerType = PpSlideShowPointerType.ppSlideShowPointerArrow;
            Next();
        }

        public int CurrentShowPosition { get; private set; }

        public PpSlideShowPointerType PointerType { get; set; }

        // Shows the slide, hidden or not.
        public void GotoSlide(int Index) { CurrentShowPosition = Index; }

        // Nothing draws on the stand-in's slides, so there is nothing to erase.
        public void EraseDrawing() { }

        /// <summary>
        /// PowerPoint's Next also steps through animations and ends the show past the last slide;
        /// here it only moves to the next unhidden slide and stays put at the end.
        /// </summary>
        public void Next() { move(1); }

        public void Previous() { move(-1); }

        private void move(int step)
        {
            for (int i = CurrentShowPosition + step; i >= 1 && i <= mSlides.Count; i += step)
            {
                if (!mSlides[i].mHidden)
                {
                    CurrentShowPosition = i;
                    return;
                }
            }
        }
    }

    public class Slides
    {
        private List<Slide> mSlides;

        internal Slides(List<Slide> slides) { mSlides = slides; }

        public int Count { get { return mSlides.Count; } }

        public Slide this[int index] { get { return mSlides[index - 1]; } }
    }

    public class Slide
    {
        internal bool mHidden;
        private String mTitle;
        private String mSubTitle;
        private String mPicture;

        internal Slide(String[] fields, String folder)
        {
            mTitle = field(fields, 0);
            mSubTitle = field(fields, 1);
            mPicture = field(fields, 3);
            if (mPicture.Length > 0)
                mPicture = Path.Combine(folder, mPicture);
            mHidden = field(fields, 4) == "hidden";
            Shapes = new Shapes(new Shape(PpPlaceholderType.ppPlaceholderTitle, mTitle), new Shape(PpPlaceholderType.ppPlaceholderSubtitle, mSubTitle));
            NotesPage = new SlideRange(new Shapes(new Shape(PpPlaceholderType.ppPlaceholderBody, field(fields, 2))));
        }

        private static String field(String[] fields, int index)
        {
            return index < fields.Length ? fields[index].Trim() : "";
        }

        public Shapes Shapes { get; private set; }
        public SlideRange NotesPage { get; private set; }

        // Draws the slide, white with its title, subtitle and picture, at the asked size and saves it as PNG.
        public void Export(String FileName, String FilterName, int ScaleWidth, int ScaleHeight)
        {
            // FilterName is ignored and PNG is always written, while PowerPoint exports in the
            // graphics format FilterName names; the image is this stub's own drawing, not
            // PowerPoint's rendering of the slide.
            using (Bitmap bitmap = new Bitmap(ScaleWidth, ScaleHeight))
            using (Graphics g = Graphics.FromImage(bitmap))
            using (Font titleFont = new Font(FontFamily.GenericSansSerif, ScaleHeight / 12f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (Font font = new Font(FontFamily.GenericSansSerif, ScaleHeight / 20f, FontStyle.Regular, GraphicsUnit.Pixel))
            using (StringFormat centered = new StringFormat { Alignment = StringAlignment.Center })
            {
                g.Clear(Color.White);
                g.DrawString(mTitle, titleFont, Brushes.Black, new RectangleF(0, ScaleHeight / 20f, ScaleWidth, ScaleHeight / 6f), centered);
                g.DrawString(mSubTitle, font, Brushes.DimGray, new RectangleF(0, ScaleHeight / 4f, ScaleWidth, ScaleHeight / 10f), centered);
                if (mPicture.Length > 0)
                    using (Image picture = Image.FromFile(mPicture))
                        g.DrawImage(picture, new Rectangle(ScaleWidth / 8, ScaleHeight * 3 / 8, ScaleWidth * 3 / 4, ScaleHeight / 2));
                bitmap.Save(FileName, ImageFormat.Png);
            }
        }
    }

    public class SlideRange
    {
        internal SlideRange(Shapes shapes) { Shapes = shapes; }
        public Shapes Shapes { get; private set; }
    }

    public class Shapes
    {
        internal Shapes(params Shape[] placeholders) { Placeholders = new Placeholders(placeholders); }
        public Placeholders Placeholders { get; private set; }
    }

    public class Placeholders : IEnumerable
    {
        private Shape[] mShapes;

        internal Placeholders(Shape[] shapes) { mShapes = shapes; }

        public IEnumerator GetEnumerator() { return mShapes.GetEnumerator(); }
    }

    public class Shape
    {
        internal Shape(PpPlaceholderType type, String text)
        {
            PlaceholderFormat = new PlaceholderFormat { Type = type };
            TextFrame = new TextFrame { TextRange = new TextRange { Text = text } };
        }

        public PlaceholderFormat PlaceholderFormat { get; private set; }
        public TextFrame TextFrame { get; private set; }
    }

    public class PlaceholderFormat
    {
        public PpPlaceholderType Type { get; internal set; }
    }

    public class TextFrame
    {
        public TextRange TextRange { get; internal set; }
    }

    public class TextRange
    {
        public String Text { get; internal set; }
    }
}
