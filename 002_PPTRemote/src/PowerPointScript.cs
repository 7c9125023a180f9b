using System;
using System.IO;
using Microsoft.Office.Interop.PowerPoint;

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
            else
                sendSlide(currentSlide());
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
            bool showRuns = mApplication.SlideShowWindows.Count > 0;

            switch ((Global.Commands)mRemotePhone.actionValue)
            {
                case Global.Commands.ACTION_SLIDE_NEXT:
                    if (showRuns)
                        presentation.SlideShowWindow.View.Next();
                    else
                        presentation.SlideShowSettings.Run();
                    break;
                case Global.Commands.ACTION_SLIDE_PREV:
                    if (showRuns)
                        presentation.SlideShowWindow.View.Previous();
                    else
                        presentation.SlideShowSettings.Run();
                    break;
                default:
                    mView.LogToFile("PowerPointScript: no action " + mRemotePhone.actionValue);
                    return;
            }
            sendSlide(currentSlide());
        }

        // The show's slide, or slide 1 when no show runs.
        private Slide currentSlide()
        {
            Presentation presentation = mApplication.ActivePresentation;
            if (mApplication.SlideShowWindows.Count > 0)
                return presentation.Slides[presentation.SlideShowWindow.View.CurrentShowPosition];
            return presentation.Slides[1];
        }

        private void sendSlide(Slide slide)
        {
            String title = placeholderText(slide.Shapes, PpPlaceholderType.ppPlaceholderTitle, PpPlaceholderType.ppPlaceholderCenterTitle);
            String subTitle = placeholderText(slide.Shapes, PpPlaceholderType.ppPlaceholderSubtitle);
            String notes = placeholderText(slide.NotesPage.Shapes, PpPlaceholderType.ppPlaceholderBody);
            String file = "";
            if (mRemotePhone.showCurrentSlide)
            {
                file = Path.Combine(Path.GetTempPath(), "PPTRemote" + Guid.NewGuid() + ".png");
                slide.Export(file, "PNG", EXPORT_WIDTH, EXPORT_HEIGHT);
            }
            mRemotePhone.logic.showSlide(title, subTitle, notes, mRemotePhone.showCurrentSlide, file);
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
