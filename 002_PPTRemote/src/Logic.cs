/*
 * Runs the session with the phone as a three-state machine and builds every packet sent back to
 * it. Socket packets and timer ticks all enter through execute, which serializes them on one lock
 * and hands them to the handler for the current mState. The handlers copy the request into the
 * shared RemotePhone fields and then call PowerPointScript.execute to act on them. The show
 * methods and loadPreload push slide text and thumbnails as packets made of a zero byte, a command
 * byte, a length field and a payload, and all of them go out through the view. Thumbnails are
 * sized from the phone dimensions that updatePictureProperty stores during connecting.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace PPTRemote
{
    partial class Logic
    {
        /// <summary>
        /// Only the handlers change mState: DISCONNECTED becomes CONNECTING on CONNECT, CONNECTING
        /// becomes CONNECTED on CONNECT_ESTABLISHED, and CONNECTED returns to DISCONNECTED on
        /// DISCONNECT or on missed alive replies.
        /// </summary>
        public const int STATE_DISCONNECTED = 0;
        public const int STATE_CONNECTING = 1;
        public const int STATE_CONNECTED = 2;


        /// <summary>
        /// Static, so every Logic instance serializes on this same lock.
        /// </summary>
        private static Object mLocker = new Object();
        /// <summary>
        /// Caps the thumbnail height in pixels when grayColors is off, and askProperty also sends
        /// it to the phone.
        /// </summary>
        private const int MAX_IMAGE_SIZE = 350; 

        private int mState;
        private PPTRemote mView;
        private PowerPointScript mPPScript;
        private RemotePhone mRemotePhone;

        /// <summary>
        /// Counts alive pings sent without a GET_ALIVE reply. Each reply resets it to 0.
        /// </summary>
        private int mAliveCount;

        /// <summary>
        /// Byte length of the last slide PNG that showSlide sent. A new image with the same length
        /// is treated as already on the phone, and 0 means no image is cached.
        /// </summary>
        private int imageSize = 0;
        /// <summary>
        /// Multipliers that getImageHight and getImageWidth apply; tablets use the smaller one.
        /// </summary>
        private double mImageScaleDownFactor = 0.8;
        private double mImageScaleDownFactorTablet = 0.7;


        public Logic(PPTRemote view)
        {
            mView = view;
            mState = Logic.STATE_DISCONNECTED;

            // RemotePhone is a singleton, and init hands it this Logic.
            mRemotePhone = RemotePhone.Instance;
            mRemotePhone.init(this);

            // The script shares the same RemotePhone, so whatever the handlers write into it is
            // what the script reads in execute.
            mPPScript = new PowerPointScript(mRemotePhone, view);
            mAliveCount = 0;
        }


        /***************** EXECUTE *********************/


        public void execute(int message, byte[] data, int len)
        {
            // Socket packets and timer ticks can arrive on different threads. The lock keeps the
            // state checks and changes of one message from overlapping those of another.
            lock (mLocker)
            {
                mView.LogToFile("logic execute() state: " + Convert.ToString(this.mState) + " m: " + Convert.ToString(message) +
                    " p: " + Global.getDataAsString(data, len));

                switch (mState)
                {
                    case Logic.STATE_DISCONNECTED:
                        executeDisconnected(message, data, len);
                        break;
                    case Logic.STATE_CONNECTING:
                        executeConnecting(message, data, len);
                        break;
                    case Logic.STATE_CONNECTED:
                        executeConnected(message, data, len);
                        break;
                }
            }
        }

        public void executeDisconnected(int message, byte[] data, int len)
        {
            // TIMEOUT TIMER
            if (message == Global.MESSAGE_TIMER)
            {
            }
                // ALIVE TIMER
            else if (message == Global.MESSAGE_ALIVE)
            {
            }
            else
            {
                // The command byte picks the request. Commands not listed here are ignored while
                // disconnected.
                switch (data[Global.POSITION_COMMAND])
                {
                    //CONNECT
                    case Global.CONNECT_COMMAND:
                        // The alive timer starts and the property request goes out before the
                        // state change. The phone's GET_PICTURE_PROPERTIES reply is then handled
                        // by executeConnecting.
                        mAliveCount = 0;
                        mView.startAliveTimer();
                        askProperty();
                        mState = STATE_CONNECTING;
                        break;
                    //GET
                    case (byte)Global.Commands.GET_SERVER_NAME:
                        String Name = System.Environment.MachineName;
                        // This older reply is the bare name bytes with no header. The server is
                        // restarted after replying.
                        write(Global.StrToByteArray(Name));
                        mView.stopWifiServer();
                        mView.startWifiServer();
                        break;
#region server name and version number
                    //GET SERVER NAME NEW VERSION
                    case (byte)Global.Commands.GET_SERVER_NAME_VERSION:
                        String PCName = System.Environment.MachineName;
                        int StringLength = Global.getUTF8Length(PCName);
                        // Five header bytes plus the UTF-8 name; for example, a 3-byte name gives
                        // an 8-byte packet whose length field holds 3.
                        byte[] serverName = new byte[StringLength + 5];
                        serverName[0] = (byte)0;
                        serverName[Global.POSITION_COMMAND] = (byte)Global.Commands.SET_SERVER_NAME_VERSION;
                        Global.setLengthAtPosLong(serverName, Global.POSITION_LENGTH, StringLength);
                        Global.copyDataToPos(serverName, Global.POSITION_DATA, PCName);
                        write(serverName);
                        mView.stopWifiServer();
                        mView.startWifiServer();
                        break;
#endregion
                    //GET SEND ALIVE
                    case (byte)Global.Commands.GET_ALIVE:
                        mAliveCount = 0;
                        break;
                    //GET UPDATE ESTABLISHED
                    case Global.CONNECT_ESTABLISHED_COMMAND:
                        break;
                }
            }
        }

        public void executeConnecting(int message, byte[] data, int len)
        {
            // ALIVE TIMER
            if (message == Global.MESSAGE_ALIVE)
            {
                // Alive ticks also ping while connecting, so a phone that never finishes the
                // handshake is dropped after the same number of missed replies.
                isPhonePresent();
            }
                // PACKET
            else
            {
                switch (data[Global.POSITION_COMMAND])
                {                
                    //GET
                    case (byte)Global.Commands.GET_PICTURE_PROPERTIES:
                        updatePictureProperty(data);
                        break;
                    //NEW CONNECT
                    case Global.CONNECT_ESTABLISHED_COMMAND:
                        // The settings are stored before the script starts, so the script sees the
                        // phone's grayColors and connectMode from its first action.
                        updatePPSettings(data);
                        mPPScript.start();
                        mView.setConnected();
                        mState = STATE_CONNECTED;
                        break;
                    //GET SEND ALIVE
                    case (byte)Global.Commands.GET_ALIVE:
                        mAliveCount = 0;
                        break;
                }
            }
        }

        public void executeConnected(int message, byte[] data, int len)
        {

            // TIMEOUT TIMER
            if (message == Global.MESSAGE_TIMER)
            {
                // A script-timer tick acts as a "next slide" action with no packet data.
                mRemotePhone.actionValue = (byte)Global.Commands.ACTION_SLIDE_NEXT;
                mPPScript.execute();
            }
                // ALIVE TIMER
            else if (message == Global.MESSAGE_ALIVE)
            {
                isPhonePresent();
            }
                // DISCONNECT
            else if (data[Global.POSITION_COMMAND] == (byte)Global.Commands.DISCONNECT)
            {
                // phoneDisconnect runs before the state change, so the timers and server are
                // already reset when mState says disconnected.
                phoneDisconnect();
                mState = Logic.STATE_DISCONNECTED;
            }
                //CONNECT ESTABLISHED
            else if (data[Global.POSITION_COMMAND] == Global.CONNECT_ESTABLISHED_COMMAND)
            {
                updatePPSettings(data);
            }
                //Action Cursor Pos
            else if (data[Global.POSITION_COMMAND] == (byte)Global.Commands.ACTION_CURSOR_POS)
            {
                // For actions, the command byte itself is stored as actionValue; the script tells
                // actions apart by this value.
                mRemotePhone.actionValue = data[Global.POSITION_COMMAND];
                mRemotePhone.pointerType = data[Global.POSITION_POINTER_TYPE];
                mRemotePhone.orgX = Global.getLengthAtPos(data, Global.POSITION_CURSOR_POS_X_ORG);
                mRemotePhone.orgY = Global.getLengthAtPos(data, Global.POSITION_CURSOR_POS_Y_ORG);
                mRemotePhone.newX = Global.getLengthAtPos(data, Global.POSITION_CURSOR_POS_X);
                // A sign byte of 0 means the value is negative; for example, magnitude 12 with
                // sign 0 becomes -12.
                if( data[ Global.POSITION_CURSOR_POS_X_SIGN ] == 0 )
                    mRemotePhone.newX = -mRemotePhone.newX;
                mRemotePhone.newY = Global.getLengthAtPos(data, Global.POSITION_CURSOR_POS_Y);
                if( data[ Global.POSITION_CURSOR_POS_Y_SIGN ] == 0 )
                    mRemotePhone.newY = -mRemotePhone.newY;
            
                mPPScript.execute();
            }
                //Action Draw
            else if (data[Global.POSITION_COMMAND] == (byte)Global.Commands.ACTION_DRAW)
            {
                mRemotePhone.actionValue = data[Global.POSITION_COMMAND];
                mRemotePhone.pointerType = data[Global.POSITION_DRAW_TYPE];
                mPPScript.execute();
            }
                //ALIVE
            else if (data[Global.POSITION_COMMAND] == (byte)Global.Commands.GET_ALIVE)
            {
                mAliveCount = 0;
            }
                // ACTION_SHOW_HIDDEN_SLIDE
            else if (data[Global.POSITION_COMMAND] == (byte)Global.Commands.ACTION_SHOW_HIDDEN_SLIDE)
            {
                mRemotePhone.actionValue = data[Global.POSITION_COMMAND];
                mPPScript.execute();
            }
                // KEY 
            else
            {
                // Every other command is treated as a key action. If the packet is too short to
                // hold the key byte, the exception is logged and no action runs.
                try
                {
                    mRemotePhone.actionValue = data[Global.POSITION_COMMAND];
                    mRemotePhone.keyValue = data[Global.POSITION_KEY];
                    mPPScript.execute();
                }
                catch (Exception e)
                {
                   mView.LogToFile("EXCEPTION -> executeConnected");
                }
            }
        }

        public int getState()
        {
            return mState;
        }

        //SCRIPT TIMER
        public void startScriptTimer(int time)
        {
            // Stopping first keeps a single script timer running when this is called again.
            stopScriptTimer();
            mView.startScriptTimer(time);
        }

        public void stopScriptTimer()
        {
            mView.stopScriptTimer();
        }

        /***************** SHOW ********************/

        public void showText(String text)
        {
            mView.LogToFile("-- SHOW TEXT --");

            // Lengths count UTF-8 bytes, not characters, because the payload is encoded as UTF-8.
            int len = Global.getUTF8Length(text);

            // Clears the image cache, so the next showSlide with an image always sends it again.
            imageSize = 0;

            // For example, a 2-byte text gives a 7-byte packet: zero byte, command, length field
            // holding 2, then the text.
            byte[] packet = new byte[len + 5];
            packet[0] = 0;
            packet[Global.POSITION_COMMAND] = (byte)Global.Commands.SET_TEXT;
            Global.setLengthAtPosLong(packet, Global.POSITION_LENGTH, len);
            Global.copyDataToPos(packet, Global.POSITION_DATA, text);
            write( packet );
        }

        public void showList(String Title, String[] MenuArray, int length)
        {
            mView.LogToFile("-- SHOW LIST --");

            int CommandSize = 0;
            int Position = 0;
            int ExtractLength = 0;

            // The list title is always empty, so only its length prefix is written.
            String LTitle = "";
            int LenLTitle = Global.getUTF8Length(LTitle);
            // The payload size is the title with its length prefix plus, for each entry, its
            // length prefix and UTF-8 bytes. An entry whose length lookup throws counts as zero
            // bytes.
            CommandSize = LenLTitle + Global.EXTR_COUNT_LEN;

            for( int i = 0; i < length; i++ ) 
            {
                int lenTemp = 0;
                try
                {
                    lenTemp = Global.getUTF8Length(MenuArray[i]);
                }
                catch (Exception e)
                {
                }
                CommandSize += Global.EXTR_COUNT_LEN + lenTemp;
            }
    
            byte[] packet = new byte[CommandSize + 5];
            packet[0] = 0;
            packet[Global.POSITION_COMMAND] = (byte)Global.Commands.SET_LIST;
            Global.setLengthAtPosLong(packet, Global.POSITION_LENGTH, CommandSize);

            Position = Global.POSITION_DATA;
            // The write position starts at POSITION_DATA and moves past each length prefix and its
            // bytes, so the entries are packed back to back.
            Global.copyDataAndLenToPos(packet, Position, LTitle);

            Position += Global.EXTR_COUNT_LEN + LenLTitle;

            for( int i = 0; i < length; i++ ) 
            {
                // Empty entries are not written, so later entries move forward and the space
                // counted for them stays zero at the end of the packet.
                if (MenuArray[i].Length > 0)
                {
                    ExtractLength = Global.copyDataAndLenToPos(packet, Position, MenuArray[i]);
                    Position += Global.EXTR_COUNT_LEN + ExtractLength;
                }
            }

            write(packet);
        }

        public void showSlide(String Title, String SubTitle, String Text, bool isImage, String imageFileName)
        {
            mView.LogToFile("-- SHOW SLIDE --");

            Image img = null;
            Image origianlImg = null;

            int LenTitle;
            int LenSubTitle;
            int LenText;
            int LenAreYouThere;
            int MaxX = 0;
            int MaxY = 0;
            int PicSendType = 0;
            String AreYouThere = "";

    

            LenTitle = Global.getUTF8Length(Title);
            LenSubTitle = Global.getUTF8Length(SubTitle);
            LenText = Global.getUTF8Length(Text);
            LenAreYouThere = Global.getUTF8Length(AreYouThere);

            // Without an image, PicSendType stays 0 and the packet carries text only.
            if (isImage)
            {
                try
                {
                    origianlImg = Image.FromFile(imageFileName);
                }
                catch (Exception exception)
                {
                    // If the image can't be loaded, a notes-only slide is sent instead and nothing
                    // else in this method runs.
                    mView.LogToFile("showSlide() exception Image.FromFile(imageFileName)");
                    showOnlyNotesSlide(Title, SubTitle, Text);
                    return;
                }

                int imageHeight = getImageHight(false);
                int imageWidth  = getImageWidth(false);

                if (mRemotePhone.grayColors == false)
                {
                    // Example: on a non-tablet 800 pixels tall and 480 wide, the size starts at
                    // 560 by 384. Since 560 is over 350, the factor is 0.625, giving 350 by 240.
                    if (imageHeight > MAX_IMAGE_SIZE)
                    {
                        float factor = (float)MAX_IMAGE_SIZE / imageHeight;
                        imageHeight = MAX_IMAGE_SIZE;
                        imageWidth = (int)(imageWidth * factor);
                    }
                } 

                img = origianlImg.GetThumbnailImage(imageHeight, imageWidth, null, IntPtr.Zero);

                MemoryStream ms = new MemoryStream();
                img.Save(ms, ImageFormat.Png);
                byte[] data = ms.ToArray();

                // The cache check compares only byte lengths. A match sends type 3 and skips the
                // image packet.
                if (data.Length == imageSize)
                {
                    // image already in phone
                    PicSendType = 3;
                }
                else
                {
                    // send image
                    PicSendType = 1; 
                    imageSize = data.Length;
                    ms.Close();
                }
            }

    
            // Starts at 1 for the PicSendType byte, then adds each string with its length prefix.
            int PacketLen = 1;

            // Title
            PacketLen += LenTitle + Global.EXTR_COUNT_LEN;

            // SubTitle
            PacketLen += LenSubTitle + Global.EXTR_COUNT_LEN;

            // Text
            PacketLen += LenText + Global.EXTR_COUNT_LEN;

            // Six extra bytes come only with a new image: a zero word, MaxX and MaxY, two bytes
            // each. MaxX and MaxY stay 0 in this method.
            if (PicSendType == 1)
                PacketLen += (2 + 2 + 2); // dummy => Max_X + Max_Y + PhoneType

            // AreYouThere
            PacketLen += LenAreYouThere + Global.EXTR_COUNT_LEN;

            byte[] packet = new byte[PacketLen + 5];
            packet[0]   = 0;
            packet[Global.POSITION_COMMAND] = (byte)Global.Commands.SET_SLIDE;
            Global.setLengthAtPosLong (packet, Global.POSITION_LENGTH, PacketLen);
      
            // The first payload byte is PicSendType: 0 for text only, 1 when an image packet
            // follows, 3 when the phone already has the image.
            packet[Global.POSITION_DATA] = (byte)PicSendType;

            // Each offset is the previous one plus that string's length and EXTR_COUNT_LEN,
            // matching the order in which PacketLen was summed.
            Global.copyDataAndLenToPos(packet, Global.POSITION_DATA + 1, Title);
            Global.copyDataAndLenToPos(packet, Global.POSITION_DATA + 1 + LenTitle + Global.EXTR_COUNT_LEN, SubTitle);
            Global.copyDataAndLenToPos(packet, Global.POSITION_DATA + 1 + LenTitle + Global.EXTR_COUNT_LEN + LenSubTitle + Global.EXTR_COUNT_LEN, Text);

            if (PicSendType == 1)
            {
                Global.setLengthAtPos(packet, Global.POSITION_DATA + 1 + LenTitle + Global.EXTR_COUNT_LEN + LenSubTitle + Global.EXTR_COUNT_LEN + LenText + Global.EXTR_COUNT_LEN, 0);
                Global.setLengthAtPos(packet, Global.POSITION_DATA + 1 + LenTitle + Global.EXTR_COUNT_LEN + LenSubTitle + Global.EXTR_COUNT_LEN + LenText + Global.EXTR_COUNT_LEN + 2, MaxX);
                Global.setLengthAtPos(packet, Global.POSITION_DATA + 1 + LenTitle + Global.EXTR_COUNT_LEN + LenSubTitle + Global.EXTR_COUNT_LEN + LenText + Global.EXTR_COUNT_LEN + 4, MaxY);
                Global.copyDataAndLenToPos(packet, Global.POSITION_DATA + 1 + LenTitle + Global.EXTR_COUNT_LEN + LenSubTitle + Global.EXTR_COUNT_LEN + LenText + Global.EXTR_COUNT_LEN + 4 + 2, AreYouThere);
            }
            else
                Global.copyDataAndLenToPos(packet, Global.POSITION_DATA + 1 + LenTitle + Global.EXTR_COUNT_LEN + LenSubTitle + Global.EXTR_COUNT_LEN + LenText + Global.EXTR_COUNT_LEN, AreYouThere);

            write(packet);

            // The image goes out in a separate packet after the text packet.
            if (PicSendType == 1 && imageFileName.Length > 0)
            {
                SendTitleCanvasImageToPhone(img, MaxX, MaxY, 0, 0, false);
            }
            // The source image file is deleted once it has been used. If deletion fails, a message
            // box asks the user to restart.
            if (isImage)
            {
                origianlImg.Dispose();
                img.Dispose();
                try
                {
                    File.Delete(imageFileName);
                }
                catch (Exception e)
                {
                    mView.showMessageBoxError("Exception showSlide: " + e.ToString() + "\n\nPlease restart PPT Remote");
                }
            }
        }

        public void showPreloadSlide(int slide, int direction)
        {
            // Nine bytes: five header bytes, then slide and direction as two bytes each. That is
            // why byte 4 holds a payload length of 4.
            byte[] packet = new byte[9];
            packet[0] = 0;
            packet[Global.POSITION_COMMAND] = (byte)Global.Commands.SET_SLIDE_PRELOAD;
            packet[4] = 4;
            Global.setLengthAtPos(packet, 5, slide);
            Global.setLengthAtPos(packet, 7, direction);
            write(packet);
        }

        public void loadPreload(String Title, String SubTitle, String Text, String imageFileName, int index, int slideCount, int activeSlide)
        {
            Image img = null;
            Image origianlImg = null;
            mView.LogToFile("-- SHOW PRELOAD --");

            int LenTitle = Global.getUTF8Length(Title);
            int LenSubTitle = Global.getUTF8Length(SubTitle);
            int LenText = Global.getUTF8Length(Text);

            try
            {
                origianlImg = Image.FromFile(imageFileName);
            }
            catch (Exception e)
            {
                mView.LogToFile("Exception showPreload(): " + e.ToString());
                return;
            }

            // Starts at 5: one flag byte plus index and slideCount, two bytes each.
            int PacketLen = 5;

            // Title
            PacketLen += LenTitle + Global.EXTR_COUNT_LEN;

            // SubTitle
            PacketLen += LenSubTitle + Global.EXTR_COUNT_LEN;

            // Text
            PacketLen += LenText + Global.EXTR_COUNT_LEN;

           
            byte[] packet = new byte[PacketLen + 5];
            packet[0]   = 0;
            packet[Global.POSITION_COMMAND] = (byte)Global.Commands.SET_SLIDE_PRELOAD_NEW;
            Global.setLengthAtPosLong (packet, Global.POSITION_LENGTH, PacketLen);
    
            packet[Global.POSITION_DATA] = 0;

            // index and slideCount occupy the four bytes after the flag, and the strings start
            // after them.
            Global.setLengthAtPos(packet, Global.POSITION_DATA + 1, index);
            Global.setLengthAtPos(packet, Global.POSITION_DATA + 1 + 2, slideCount);

            Global.copyDataAndLenToPos(packet, Global.POSITION_DATA + 1 + 4, Title);
            Global.copyDataAndLenToPos(packet, Global.POSITION_DATA + 1 + 4 + LenTitle + Global.EXTR_COUNT_LEN, SubTitle);
            Global.copyDataAndLenToPos(packet, Global.POSITION_DATA + 1 + 4 + LenTitle + Global.EXTR_COUNT_LEN + LenSubTitle + Global.EXTR_COUNT_LEN, Text);

            // The text packet is sent before the image packet. If the image load above failed,
            // neither packet is sent.
            write(packet);

            // With preload true, the height leaves room for text in proportion to the phone height
            // instead of a fixed 100 pixels.
            int imageHeight = getImageHight(true);
            int imageWidth  = getImageWidth(true);

            if (mRemotePhone.grayColors == false)
            {
                if (imageHeight > MAX_IMAGE_SIZE)
                {
                    float factor = (float)MAX_IMAGE_SIZE / imageHeight;
                    imageHeight = MAX_IMAGE_SIZE;
                    imageWidth  = (int)(imageWidth * factor);
                }
            }

            img = origianlImg.GetThumbnailImage(imageHeight, imageWidth, null, IntPtr.Zero);

            // activeSlide is passed as slideCount, and it chooses the packet layout. A value of 0
            // produces a SET_PICTURE_SLIDE packet, not a preload packet.
            SendTitleCanvasImageToPhone(img, 0, 0, index, activeSlide, true);

            origianlImg.Dispose();
            img.Dispose();
            try
            {
                File.Delete(imageFileName);
            }
            catch (Exception e)
            {
                mView.LogToFile("Exception showPreload() File.Delete: " + e.ToString());
                mView.showMessageBoxError("Exception showPreload: " + e.ToString() + "\n\nPlease restart PPT Remote");
            }
        }

        /// <summary>
        /// Sends only the three strings, each with its length prefix, packed from POSITION_DATA
        /// with no type byte. showSlide uses this when the slide image can't be loaded.
        /// </summary>
        public void showOnlyNotesSlide(String Title, String SubTitle, String Text)
        {
            mView.LogToFile("-- SHOW NOTES ONLY SLIDE --");

            int LenTitle = Global.getUTF8Length(Title);
            int LenSubTitle = Global.getUTF8Length(SubTitle);
            int LenText = Global.getUTF8Length(Text);

            int PacketLen = 0;

            // Title
            PacketLen += LenTitle + Global.EXTR_COUNT_LEN;

            // SubTitle
            PacketLen += LenSubTitle + Global.EXTR_COUNT_LEN;

            // Text
            PacketLen += LenText + Global.EXTR_COUNT_LEN;

           
            byte[] packet = new byte[PacketLen + 5];
            packet[0] = 0;
            packet[Global.POSITION_COMMAND] = (byte)Global.Commands.SET_NOTES_ONLY_SLIDE;
            Global.setLengthAtPosLong (packet, Global.POSITION_LENGTH, PacketLen);

            Global.copyDataAndLenToPos(packet, Global.POSITION_DATA, Title);
            Global.copyDataAndLenToPos(packet, Global.POSITION_DATA + LenTitle + Global.EXTR_COUNT_LEN, SubTitle);
            Global.copyDataAndLenToPos(packet, Global.POSITION_DATA + LenTitle + Global.EXTR_COUNT_LEN + LenSubTitle + Global.EXTR_COUNT_LEN, Text);

            write(packet);
        }

        /****************** INTERN SCRIPT FUNCTIONS *****************/

        //IS PHONE PRESENT

        private void isPhonePresent()
        {
            // Trace: each tick with no reply sends a ping and raises the count 0→1→2→3. The next
            // tick finds 3 and disconnects, so three unanswered pings end the session.
            if (mAliveCount >= 3)
            {
                phoneDisconnect();
                mState = Logic.STATE_DISCONNECTED;
            }
            else
            {
                // A five-byte ping with command 7 and a zero length field.
                byte[] packet = new byte[5];
                packet[0] = 0;
                packet[Global.POSITION_COMMAND] = 7;
                packet[Global.POSITION_LENGTH] = 0;
                packet[Global.POSITION_LENGTH + 1] = 0;
                packet[Global.POSITION_LENGTH + 2] = 0;
                write(packet);
                mAliveCount++;
            }
        }

        //PHONE DISCONNECT

        private void phoneDisconnect()
        {
            // Resets everything tied to the session: stops the alive timer, restarts the server
            // for a new connection, updates the view, clears the image cache and stops the script.
            mView.LogToFile("phoneDisconnect()");
            mView.stopAliveTimer();
            mView.stopWifiServer();
            mView.startWifiServer();
            mView.setDisconnected();
            imageSize = 0;
            mPPScript.stop();
        }

        //Send Title Pic

        private void SendTitleCanvasImageToPhone(Image img, int maxX, int maxY, int index, int slideCount, bool preload)
        {
            Image thisImg = null;

            MemoryStream ms = new MemoryStream();
            // Slide images get a light gray reflection drawn by ImageEffectsHelper. Preload images
            // are saved unchanged.
            if (preload == false)
            {

                thisImg = ImageEffectsHelper.DrawReflection(img, Color.LightGray, 50);
                thisImg.Save(ms, ImageFormat.Png);
            }
            else
            {
                thisImg = null;
                img.Save(ms, ImageFormat.Png);
            }

            byte[] data = ms.ToArray();

            // The image is re-encoded only when gray mode is on and the PNG is over 65500 bytes.
            // It is rebuilt from the source image as 32 gray levels in an 8-bit indexed bitmap.
            if (data.Length > 65500 && mRemotePhone.grayColors == true)
            {
                Bitmap tempImg;
                if (preload == false)
                {
                    thisImg.Dispose();
                    thisImg = ImageEffectsHelper.DrawReflection(img, Color.LightGray, 50);
                    tempImg = new Bitmap(thisImg);
                }
                else
                {
                    thisImg = null;
                    tempImg = new Bitmap(img);
                }

                // The color bitmap is disposed once the gray copy exists. Only the gray copy is
                // kept.
                Bitmap colorImg = tempImg;
                tempImg = ConvertToGrayscale(colorImg);
                colorImg.Dispose();
        
                uint bpp = 32;
                Bitmap bmp = SaveGIFWithNewColorTable(tempImg, "", bpp, false);
                ms = new MemoryStream();
                bmp.Save(ms, ImageFormat.Png);
                data = ms.ToArray();
                tempImg.Dispose();
                bmp.Dispose();
            }

            int PacketLen;

            if (slideCount == 0)
                PacketLen = 1;
            else
                PacketLen = 5;

            // The base size is 1, or 5 when index and slideCount are added, plus the image, a
            // 3-byte size, maxX, maxY and the type byte. Example: a 1000-byte PNG with slideCount
            // 0 gives PacketLen 1008, and the image starts at POSITION_DATA + 8.
            PacketLen += data.Length + 6 + 1; // + PicSendType
    
            byte[] packet = new byte[PacketLen + 5];

            packet[0] = 0;

            if (slideCount == 0)
                packet[Global.POSITION_COMMAND] = (byte)Global.Commands.SET_PICTURE_SLIDE;
            else
                packet[Global.POSITION_COMMAND] = (byte)Global.Commands.SET_PRELOAD_SLIDE_NEW;

            Global.setLengthAtPosLong(packet, Global.POSITION_LENGTH, PacketLen);
            // The type byte is always 2 in image packets.
            packet[Global.POSITION_DATA] = 2;

            if (slideCount == 0)
            {
                // The image size field is three bytes long, so maxX starts at +4 and maxY at +6,
                // with the image bytes from +8.
                Global.setLengthAtPosLong(packet, Global.POSITION_DATA + 1, data.Length);
                Global.setLengthAtPos(packet, Global.POSITION_DATA + 4, maxX);
                Global.setLengthAtPos(packet, Global.POSITION_DATA + 6, maxY);

                for (int i = 0; i < data.Length; i++)
                {
                    packet[Global.POSITION_DATA + 8 + i] = data[i];
                }
            }
            else
            {
                // Preload layout: index at +1, slideCount at +3, the three-byte size at +5, maxX
                // at +8, maxY at +10, image from +12.
                Global.setLengthAtPos(packet, Global.POSITION_DATA + 1, index);
                Global.setLengthAtPos(packet, Global.POSITION_DATA + 3, slideCount);
                Global.setLengthAtPosLong(packet, Global.POSITION_DATA + 5, data.Length);
                mView.LogToFile("Preload Len: " + Convert.ToString(data.Length));
                Global.setLengthAtPos(packet, Global.POSITION_DATA + 8, maxX);
                Global.setLengthAtPos(packet, Global.POSITION_DATA + 10, maxY);

                for (int i = 0; i < data.Length; i++)
                {
                    packet[Global.POSITION_DATA + 12 + i] = data[i];
                }
            }

            write(packet);
            try
            {
                // Exceptions while releasing the stream and reflection image are ignored.
                ms.Close();
                if (thisImg != null)
                    thisImg.Dispose();
            }
            catch (Exception e)
            {

            }
            
        }

        private void updatePPSettings( byte[] data )
        {
            // Reads the display flags and connect mode from a CONNECT_ESTABLISHED packet into the
            // shared RemotePhone. This runs both on the first connect and on any later
            // CONNECT_ESTABLISHED while connected.
            if (data[Global.POSITION_GRAY_COLORS] == Global.GRAY_COLORS_ENABLED)
                mRemotePhone.grayColors = true;
            else
                mRemotePhone.grayColors = false;

            if (data[Global.POSITION_SHOW_CURRENT_SLIDE] == Global.SHOW_CURRENT_SLIDE_ENABLED)
                mRemotePhone.showCurrentSlide = true;
            else
                mRemotePhone.showCurrentSlide = false;

            mRemotePhone.connectMode = data[Global.POSITION_CONNECT_MODE];
        }

        //Ask Property

        private void askProperty()
        {
            // Seven bytes: header with payload length 2 in byte 4, then MAX_IMAGE_SIZE as a
            // two-byte value at offset 5. The command byte is 9.
            byte[] packet = new byte[7];
            packet[0] = 0;
            packet[Global.POSITION_COMMAND] = 9;
            packet[4] = 2; // packet length 
            
            Global.setLengthAtPos(packet, 5, MAX_IMAGE_SIZE);
           
            write(packet);
        }

        private void updatePictureProperty(byte[] data)
        {
            mView.LogToFile("updatePictureProperty()");

            // Payload values are read as two-byte fields starting at offset 4: device kind, device
            // type, width, height. Then come two flag bytes and the client version.
            int mobileDevice = Global.getLengthAtPos(data, 4 + 0);

            int mobileDeviceType   = Global.getLengthAtPos(data, 4 + 2);

            // Only a device kind of 1 marks a tablet.
            if (mobileDevice == 1)
                RemotePhone.PHONE_IS_TABLET = true;
            else
                RemotePhone.PHONE_IS_TABLET = false;

            RemotePhone.PHONE_NOT_USED = mobileDeviceType;

            int mobileDeviceWidth  = Global.getLengthAtPos(data, 4 + 4);
            int mobileDeviceHeight = Global.getLengthAtPos(data, 4 + 6);
					
            RemotePhone.PHONE_WIDTH_LARGE = mobileDeviceWidth;
            RemotePhone.PHONE_HEIGHT_LARGE = mobileDeviceHeight;
					
            if (data[4 + 8] == Global.GRAY_COLORS_ENABLED)
                mRemotePhone.grayColors = true;
            else
                mRemotePhone.grayColors = false;

            if (data[4 + 9] == Global.SHOW_CURRENT_SLIDE_ENABLED)
                mRemotePhone.showCurrentSlide = true;
            else
                mRemotePhone.showCurrentSlide = false;

            // The version is read last inside its own try. If reading it throws, CLIENT_VERSION
            // keeps its previous value while the fields above are already stored.
            try
            {
                RemotePhone.CLIENT_VERSION = Global.getLengthAtPos(data, 4 + 10);
            }
            catch (Exception e)
            {
            }
        }

        private void write(byte[] packet)
        {
            mView.write(packet);
        }

        private int getImageHight(bool preload)
        {
            int textSize;
            // Example: an 800-pixel phone gives a preload text reserve of 800*0.20+120 = 280, so
            // the height is (800-280)*0.8 = 416 on a non-tablet.
            if (preload == true)
                textSize = (int)(RemotePhone.PHONE_HEIGHT_LARGE * 0.20 + 20 + 50 + 50);
            else
                textSize = 100;

            double dHeight;

            // Tablets scale by 0.7 instead of 0.8. The (int) cast truncates the result.
            if (RemotePhone.PHONE_IS_TABLET)
            {
                 dHeight = RemotePhone.PHONE_HEIGHT_LARGE - textSize;
                 dHeight = dHeight * this.mImageScaleDownFactorTablet;
            }
            else
            {
                dHeight = RemotePhone.PHONE_HEIGHT_LARGE - textSize;
                dHeight = dHeight * this.mImageScaleDownFactor;
            }

            return (int)dHeight;
        }

        private int getImageWidth(bool preload)
        {
            double dWidth;

            if (RemotePhone.PHONE_IS_TABLET)
            {
                // Tablet width uses half of the width minus 50; for example, 1280 gives 615, then
                // 430 after the 0.7 factor.
                dWidth = (RemotePhone.PHONE_WIDTH_LARGE - 50) / 2;
                dWidth = dWidth * this.mImageScaleDownFactorTablet;
            }
            else
            {
                dWidth = RemotePhone.PHONE_WIDTH_LARGE;
                dWidth = dWidth * this.mImageScaleDownFactor;
            }

            return (int)dWidth;
        }

        //Converting to GrayScale!!

        private Bitmap ConvertToGrayscale(Bitmap source)
        {
            Bitmap bm = new Bitmap(source.Width, source.Height);

            for (int y = 0; y < bm.Height; y++)
            {
                for (int x = 0; x < bm.Width; x++)
                {
                    Color c = source.GetPixel(x, y);
                    // The weights 0.3, 0.59 and 0.11 give luma; for example, pure red (255,0,0)
                    // becomes 76. Alpha is not kept, so every output pixel is opaque.
                    int luma = (int)(c.R * 0.3 + c.G * 0.59 + c.B * 0.11);
                    bm.SetPixel(x, y, Color.FromArgb(luma, luma, luma));
                }
            }
            return bm;
        }

        //Bitmap Palett!!

        private ColorPalette GetColorPalette(uint nColors)
        {
            // Picks the smallest indexed format that holds nColors: 2 or fewer gives 1 bit, up to
            // 16 gives 4 bits, more gives 8 bits. A 1-by-1 bitmap of that format supplies a
            // palette object of the right size.
            PixelFormat fmt = PixelFormat.Format1bppIndexed;

            if (nColors > 2) fmt = PixelFormat.Format4bppIndexed;
            if (nColors > 16) fmt = PixelFormat.Format8bppIndexed;

            Bitmap bmp = new Bitmap(1, 1, fmt);
            ColorPalette recommended = bmp.Palette;
            // Dispose of BMP before leaving method.
            bmp.Dispose( );
            return recommended;
        }

        // The picture as an indexed bitmap with a palette of nColors gray levels; saved as GIF when a file name is given.

        private Bitmap SaveGIFWithNewColorTable(Bitmap image, string filename, uint nColors, bool fTransparent)
        {
            Bitmap bitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format8bppIndexed);
            ColorPalette palette = GetColorPalette(nColors);
            for (uint i = 0; i < nColors; i++)
            {
                // The gray levels are spread evenly from 0 to 255; with nColors 32, entry 1 is
                // 1*255/31 = 8 and entry 31 is 255. Only entry 0 can be transparent, and only when
                // fTransparent is set.
                int intensity = (int)(i * 255 / (nColors - 1));
                palette.Entries[i] = Color.FromArgb(fTransparent && i == 0 ? 0 : 255, intensity, intensity, intensity);
            }
            bitmap.Palette = palette;

            // The bitmap is written row by row through locked memory, because SetPixel can't be
            // used on indexed formats.
            BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
            byte[] row = new byte[bitmapData.Stride];
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    Color c = image.GetPixel(x, y);
                    // Each pixel's luma is mapped to a palette index, rounded by +0.5. White gives
                    // 31.5, stored as 31; black gives 0.
                    row[x] = (byte)((c.R * 0.3 + c.G * 0.59 + c.B * 0.11) * (nColors - 1) / 255 + 0.5);
                }
                // Each row is copied at its stride offset, since a row in memory can be wider than
                // the image.
                Marshal.Copy(row, 0, bitmapData.Scan0 + y * bitmapData.Stride, row.Length);
            }
            bitmap.UnlockBits(bitmapData);

            if (filename.Length > 0)
                bitmap.Save(filename, ImageFormat.Gif);
            return bitmap;
        }
    }
}
