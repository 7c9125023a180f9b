using System;
using System.Text;

namespace PPTRemote
{
    // The protocol between the phone and PPTRemote.
    // Phone to PC: 0, command, data length (2 bytes), data.  PC to phone: 0, command, data length (3 bytes), data.
    class Global
    {
        public const int MESSAGE_SOCKET = 0;
        public const int MESSAGE_TIMER = 1;
        public const int MESSAGE_ALIVE = 2;

        public const int POSITION_COMMAND = 1;
        public const int POSITION_LENGTH = 2;
        public const int POSITION_DATA = 5;
        public const int EXTR_COUNT_LEN = 2;

        public const int POSITION_KEY = 4;
        public const int POSITION_DRAW_TYPE = 4;
        public const int POSITION_POINTER_TYPE = 4;
        public const int POSITION_CURSOR_POS_X_ORG = 5;
        public const int POSITION_CURSOR_POS_Y_ORG = 7;
        public const int POSITION_CURSOR_POS_X = 9;
        public const int POSITION_CURSOR_POS_X_SIGN = 11;
        public const int POSITION_CURSOR_POS_Y = 12;
        public const int POSITION_CURSOR_POS_Y_SIGN = 14;

        public const int POSITION_GRAY_COLORS = 4;
        public const int POSITION_SHOW_CURRENT_SLIDE = 5;
        public const int POSITION_CONNECT_MODE = 6;
        public const byte GRAY_COLORS_ENABLED = 1;
        public const byte SHOW_CURRENT_SLIDE_ENABLED = 1;

        public const byte CONNECT_COMMAND = 1;
        public const byte CONNECT_ESTABLISHED_COMMAND = 2;

        public enum Commands
        {
            DISCONNECT = 3,
            GET_SERVER_NAME = 4,
            GET_SERVER_NAME_VERSION = 5,
            SET_SERVER_NAME_VERSION = 6,
            GET_ALIVE = 7,
            SET_TEXT = 8,
            GET_PICTURE_PROPERTIES = 9,
            SET_LIST = 10,
            SET_SLIDE = 11,
            SET_PICTURE_SLIDE = 12,
            SET_NOTES_ONLY_SLIDE = 13,
            SET_SLIDE_PRELOAD = 14,
            SET_SLIDE_PRELOAD_NEW = 15,
            SET_PRELOAD_SLIDE_NEW = 16,
            ACTION_SLIDE_NEXT = 20,
            ACTION_SLIDE_PREV = 21,
            ACTION_SLIDE_GOTO = 22,
            ACTION_SLIDE_LIST = 23,
            ACTION_TIMER = 24,
            ACTION_SHOW_HIDDEN_SLIDE = 25,
            ACTION_CURSOR_POS = 26,
            ACTION_DRAW = 27
        }

        public static int getLengthAtPos(byte[] data, int pos)
        {
            return (data[pos] << 8) | data[pos + 1];
        }

        public static void setLengthAtPos(byte[] data, int pos, int len)
        {
            data[pos] = (byte)(len >> 8);
            data[pos + 1] = (byte)len;
        }

        public static void setLengthAtPosLong(byte[] data, int pos, int len)
        {
            data[pos] = (byte)(len >> 16);
            setLengthAtPos(data, pos + 1, len);
        }

        public static int getUTF8Length(String text)
        {
            return Encoding.UTF8.GetByteCount(text);
        }

        public static byte[] StrToByteArray(String text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        public static void copyDataToPos(byte[] data, int pos, String text)
        {
            byte[] bytes = StrToByteArray(text);
            copy(ref data, bytes, bytes.Length, pos);
        }

        public static int copyDataAndLenToPos(byte[] data, int pos, String text)
        {
            int len = getUTF8Length(text);
            setLengthAtPos(data, pos, len);
            copyDataToPos(data, pos + EXTR_COUNT_LEN, text);
            return len;
        }

        public static void copy(ref byte[] dest, byte[] src, int len, int destPos)
        {
            copyByteVector(ref dest, src, len, destPos, 0);
        }

        public static void copyByteVector(ref byte[] dest, byte[] src, int len, int destPos, int srcPos)
        {
            if (dest.Length < destPos + len)
                Array.Resize(ref dest, destPos + len);
            Array.Copy(src, srcPos, dest, destPos, len);
        }

        public static void restoreMem(ref byte[] data, int destPos, int srcPos, int count)
        {
            Array.Copy(data, srcPos, data, destPos, count);
        }

        public static String getDataAsString(byte[] data, int len)
        {
            return data == null ? "" : BitConverter.ToString(data, 0, len);
        }
    }
}
