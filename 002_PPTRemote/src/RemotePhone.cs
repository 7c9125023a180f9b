namespace PPTRemote
{
    // The connected phone: what it asked for and what it is.
    class RemotePhone
    {
        public static readonly RemotePhone Instance = new RemotePhone();

        public static bool PHONE_IS_TABLET;
        public static int PHONE_NOT_USED;
        public static int PHONE_WIDTH_LARGE;
        public static int PHONE_HEIGHT_LARGE;
        public static int CLIENT_VERSION;

        public Logic logic;

        public byte actionValue;
        public byte keyValue;
        public byte pointerType;
        public int orgX;
        public int orgY;
        public int newX;
        public int newY;
        public bool grayColors;
        public bool showCurrentSlide;
        public byte connectMode;

        public void init(Logic l)
        {
            logic = l;
        }
    }
}
