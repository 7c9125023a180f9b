using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace PPTRemote
{
    // Drives PowerPoint through its object model for the phone's actions and sends the phone the slides.
    class PowerPointScript
    {
        private const int EXPORT_WIDTH = 640;
        private const int EXPORT_HEIGHT = 480;

        private RemotePhone mRemotePhone;
        private PPTRemote mView;
        private Application mApplication;

        public PowerPointScript(RemotePhone remotePhone, PPTRemote view)
        {
            mRemotePhone = remotePhone;
            mView = view;
        }

        public void start()
        {
            mApplication = new Application();
            if (mApplication.Presentations.Count == 0)
                mRemotePhone.logic.showText("No presentation is open in PowerPoint.");
            else if (mRemotePhone.connectMode == 1)
            {
                Slides slides = mApplication.ActivePresentation.Slides;
                int position = currentPosition();
                for (int i = 1; i <= slides.Count; i++)
                {
                    String[] texts = slideTexts(slides[i]);
                    mRemotePhone.logic.loadPreload(texts[0], texts[1], texts[2], export(slides[i]), i, slides.Count, position);
                }
                mRemotePhone.logic.showPreloadSlide(position, 0);
            }
            else
                sendSlide(mApplication.ActivePresentation.Slides[currentPosition()]);
        }

        public void stop()
        {
            mRemotePhone.logic.stopScriptTimer();
            mApplication = null;
        }

        public void execute()
        {
            if (mApplication.Presentations.Count == 0)
            {
                start();
                return;
            }
            Presentation presentation = mApplication.ActivePresentation;
            SlideShowView show = mApplication.SlideShowWindows.Count > 0 ? presentation.SlideShowWindow.View : null;
            int count = presentation.Slides.Count;
            int position = currentPosition();
            int key = mRemotePhone.keyValue;

            switch ((Global.Commands)mRemotePhone.actionValue)
            {
                case Global.Commands.ACTION_SLIDE_NEXT:
                case Global.Commands.ACTION_SLIDE_PREV:
                    if (show == null)
                        presentation.SlideShowSettings.Run();
                    else if (mRemotePhone.actionValue == (byte)Global.Commands.ACTION_SLIDE_NEXT)
                        show.Next();
                    else
                        show.Previous();
                    break;
                case Global.Commands.ACTION_SLIDE_GOTO:
                case Global.Commands.ACTION_SHOW_HIDDEN_SLIDE:
                    if (mRemotePhone.actionValue == (byte)Global.Commands.ACTION_SHOW_HIDDEN_SLIDE)
                        key = position + 1;
                    if (key < 1 || key > count)
                        return;
                    (show ?? presentation.SlideShowSettings.Run().View).GotoSlide(key);
                    break;
                case Global.Commands.ACTION_SLIDE_LIST:
                    String[] list = new String[count];
                    for (int i = 1; i <= count; i++)
                        list[i - 1] = i + ". " + slideTexts(presentation.Slides[i])[0];
                    mRemotePhone.logic.showList("", list, count);
                    return;
                case Global.Commands.ACTION_TIMER:
                    if (key > 0)
                        mRemotePhone.logic.startScriptTimer(key * 1000);
                    else
                        mRemotePhone.logic.stopScriptTimer();
                    return;
                case Global.Commands.ACTION_CURSOR_POS:
                    if (show != null)
                        show.PointerType = (PpSlideShowPointerType)mRemotePhone.pointerType;
                    if (mRemotePhone.orgX > 0 && mRemotePhone.orgY > 0)
                    {
                        Rectangle screen = Screen.PrimaryScreen.Bounds;
                        Cursor.Position = new Point(screen.X + screen.Width / 2 + mRemotePhone.newX * screen.Width / mRemotePhone.orgX,
                            screen.Y + screen.Height / 2 + mRemotePhone.newY * screen.Height / mRemotePhone.orgY);
                    }
                    return;
                case Global.Commands.ACTION_DRAW:
                    if (show == null)
                        return;
                    if (mRemotePhone.pointerType == 2)
                        show.EraseDrawing();
                    else
                        show.PointerType = mRemotePhone.pointerType == 1 ? PpSlideShowPointerType.ppSlideShowPointerPen : PpSlideShowPointerType.ppSlideShowPointerArrow;
                    return;
                default:
                    mView.LogToFile("PowerPointScript: no action " + mRemotePhone.actionValue);
                    return;
            }

            int newPosition = currentPosition();
            if (mRemotePhone.connectMode == 1)
                mRemotePhone.logic.showPreloadSlide(newPosition, newPosition < position ? 1 : 0);
            else
                sendSlide(presentation.Slides[newPosition]);
        }

        // The show's position, or slide 1 when no show runs.
        private int currentPosition()
        {
            if (mApplication.SlideShowWindows.Count > 0)
                return mApplication.ActivePresentation.SlideShowWindow.View.CurrentShowPosition;
            return 1;
        }

        private void sendSlide(Slide slide)
        {
            String[] texts = slideTexts(slide);
            bool picture = mRemotePhone.showCurrentSlide;
            mRemotePhone.logic.showSlide(texts[0], texts[1], texts[2], picture, picture ? export(slide) : "");
        }

        // Title, subtitle and notes.
        private static String[] slideTexts(Slide slide)
        {
            return new String[] {
                placeholderText(slide.Shapes, PpPlaceholderType.ppPlaceholderTitle, PpPlaceholderType.ppPlaceholderCenterTitle),
                placeholderText(slide.Shapes, PpPlaceholderType.ppPlaceholderSubtitle),
                placeholderText(slide.NotesPage.Shapes, PpPlaceholderType.ppPlaceholderBody) };
        }

        // The slide as a PNG in the temp folder; Logic deletes it once sent.
        private static String export(Slide slide)
        {
            String file = Path.Combine(Path.GetTempPath(), "PPTRemote" + Guid.NewGuid() + ".png");
            slide.Export(file, "PNG", EXPORT_WIDTH, EXPORT_HEIGHT);
            return file;
        }

        private static String placeholderText(Shapes shapes, params PpPlaceholderType[] types)
        {
            foreach (Shape shape in shapes.Placeholders)
                if (Array.IndexOf(types, shape.PlaceholderFormat.Type) >= 0)
                    return shape.TextFrame.TextRange.Text;
            return "";
        }
    }
}
