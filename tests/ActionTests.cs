using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;

namespace Tests
{
    public class ActionTests
    {
        static SlideShowView Show()
        {
            return new Microsoft.Office.Interop.PowerPoint.Application().ActivePresentation.SlideShowWindow.View;
        }

        [Fact]
        public void ListSendsEverySlidesNumberAndTitle()
        {
            App.WithPhone((app, phone) =>
            {
                phone.Send(23, 0);
                Tuple<int, byte[]> list = phone.Read();
                Assert.Equal(10, list.Item1);
                // Slide 3 is listed although Next and Previous skip it, and the list opens with an
                // empty text before slide 1.
                Assert.Equal(new[] { "", "1. Welcome", "2. Agenda", "3. Backup figures", "4. Results", "5. Thank you" }, Phone.Texts(list.Item2, 0));
            });
        }

        [Fact]
        public void GotoMovesTheShowButNotPastTheLastSlide()
        {
            App.WithPhone((app, phone) =>
            {
                phone.Send(22, 4);
                Assert.Equal("Results", phone.NextSlideTitle());
                // Slide 9 is past the last of the five slides; Agenda being the next title read
                // shows that no slide packet came for it.
                phone.Send(22, 9);
                phone.Send(22, 2);
                Assert.Equal("Agenda", phone.NextSlideTitle());
                phone.Send(21, 0);
                Assert.Equal("Welcome", phone.NextSlideTitle());
            });
        }

        [Fact]
        public void TimerAdvancesTheShowUntilStopped()
        {
            App.WithPhone((app, phone) =>
            {
                phone.Send(24, 1);
                Assert.Equal("Welcome", phone.NextSlideTitle());
                Assert.Equal("Agenda", phone.NextSlideTitle());
                phone.Send(24, 0);
                // The pause gives a timer that is still running time to send another slide; Thank
                // you being the next packet read shows that none came.
                Thread.Sleep(1500);
                phone.Send(22, 5);
                Assert.Equal("Thank you", phone.NextSlideTitle());
            });
        }

        [Fact]
        public void HiddenSlideIsShownOnRequest()
        {
            App.WithPhone((app, phone) =>
            {
                phone.Send(22, 2);
                phone.NextSlideTitle();
                // This packet carries no data, and the show is expected on slide 3, the hidden
                // one, which Next would skip.
                phone.Send(25);
                Assert.Equal("Backup figures", phone.NextSlideTitle());
            });
        }

        [Fact]
        public void PointerMovesTheMouseAndSetsThePointerType()
        {
            App.WithPhone((app, phone) =>
            {
                phone.Send(20, 0);
                phone.NextSlideTitle();
                // pen, on a 350 x 360 picture, 35 right of its centre and 36 above it
                phone.Send(26, 2, 1, 94, 1, 104, 0, 35, 1, 0, 36, 0);
                Rectangle screen = Screen.PrimaryScreen.Bounds;
                App.Wait(() => Cursor.Position == new Point(screen.Width / 2 + screen.Width / 10, screen.Height / 2 - screen.Height / 10));
                Assert.Equal(PpSlideShowPointerType.ppSlideShowPointerPen, Show().PointerType);
            });
        }

        [Fact]
        public void DrawTurnsThePenOnAndOff()
        {
            App.WithPhone((app, phone) =>
            {
                phone.Send(20, 0);
                phone.NextSlideTitle();
                phone.Send(27, 1);
                // No reply is read for this packet, so the pointer type is polled until the pen
                // shows.
                App.Wait(() => Show().PointerType == PpSlideShowPointerType.ppSlideShowPointerPen);
                phone.Send(27, 2);
                phone.Send(27, 0);
                App.Wait(() => Show().PointerType == PpSlideShowPointerType.ppSlideShowPointerArrow);
            });
        }

        [Fact]
        public void PreloadModeSendsEverySlideOnceThenOnlyPositions()
        {
            using (App app = new App())
            using (Phone phone = new Phone())
            {
                // Mode 1 without a current-slide request: one packet 15 and one packet 16 come for
                // each slide, in order, with the slide number in the third byte of 15's data.
                phone.Connect(false, mode: 1);
                for (int i = 1; i <= 5; i++)
                {
                    Tuple<int, byte[]> texts = phone.Read();
                    Assert.Equal(15, texts.Item1);
                    Assert.Equal(i, texts.Item2[2]);
                    Assert.Equal(16, phone.Read().Item1);
                }
                Action<int, int> position = (slide, direction) =>
                {
                    Tuple<int, byte[]> packet = phone.Read();
                    Assert.Equal(14, packet.Item1);
                    Assert.Equal(new byte[] { 0, (byte)slide, 0, (byte)direction }, packet.Item2);
                };
                position(1, 0);
                phone.Send(20, 0);
                // The first Next starts the show on slide 1, so the position stays 1. The second
                // Next moves to 2, and Previous back to 1 puts 1 in the last byte instead of 0.
                position(1, 0);
                phone.Send(20, 0);
                position(2, 0);
                phone.Send(21, 0);
                position(1, 1);
            }
        }

        [Fact]
        public void GrayPhoneGetsLargePicturesAsGrayIndexedPng()
        {
            using (App app = new App())
            using (Phone phone = new Phone())
            {
                phone.Connect(true, gray: 1);
                phone.NextSlideTitle();
                phone.Read();
                phone.Send(22, 4);
                Assert.Equal("Results", phone.NextSlideTitle());
                // The picture data starts with an 8-byte header that holds the PNG's length, so
                // the PNG begins at byte 8.
                byte[] png = phone.Read().Item2.Skip(8).ToArray();
                // width 560 and height 576 in the PNG header, colour type 3: a palette
                Assert.Equal(new byte[] { 0, 0, 2, 48, 0, 0, 2, 64, 8, 3 }, png.Skip(16).Take(10));
            }
        }
    }
}
