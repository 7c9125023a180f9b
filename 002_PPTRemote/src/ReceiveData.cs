/*
 * Turns a byte stream into whole protocol packets before they reach Logic. receive adds each chunk
 * to a 20000-byte store under a static lock, then dataReceived keeps asking extractPackets for one
 * complete packet. A packet's full size is its length field plus HEADER_LENGTH. Each complete
 * packet goes through sendPacket to Logic.execute as a socket message, while an unfinished tail
 * stays in the store until more bytes arrive. disconnect discards whatever is still buffered.
 */
using System;

namespace PPTRemote
{
    class ReceiveData
    {
        private const int HEADER_LENGTH = 4;

        private Logic mLogic;
        private PPTRemote mView;

        /// <summary>
        /// Static, so every ReceiveData instance takes this lock while adding to its store and
        /// extracting from it.
        /// </summary>
        private static Object locker = new Object();

        private byte[] storeData;
        private int storeDataLen;

        public ReceiveData(Logic l, PPTRemote view )
        {
            mLogic = l;
            mView = view;
            storeData = new byte[20000];
            storeDataLen = 0;
        }

        public void receive(byte[] packet, int len)
        {
            lock (locker)
            {
                mView.LogToFile("Receive Data : " + Global.getDataAsString(packet, len));

                // New bytes are appended after the bytes already stored, so a packet split over
                // several reads is rebuilt in order.
                Global.copy(ref storeData, packet, len, storeDataLen);
                storeDataLen += len;

                dataReceived(storeData, storeDataLen);
            }
        }

        public void disconnect()
        {
            mView.LogToFile("Receive Data disconnect()");
            storeDataLen = 0;
        }

        private void dataReceived(byte[] packet, int len)
        {
            byte[] newPacket = null;
            bool more = false;
            int newPacketLength = 0;
            try
            {
                // The loop stops when no complete packet is left. It also stops after the last
                // packet, when extraction reports nothing more in the store.
                while (extractPackets(ref newPacket, ref more) == true)
                {
                    // The packet size is recomputed from the header of the extracted packet.
                    newPacketLength = (int)Global.getLengthAtPos(newPacket, Global.POSITION_LENGTH) + HEADER_LENGTH;

                    sendPacket send = new sendPacket(newPacket, newPacketLength, this.mLogic );
                    send.send();

                    if (more == false)
                        break;
                                        
                }
            }
            catch (Exception e)
            {
                // Any exception while extracting or executing packets is shown in a message box
                // and stops this round of dispatch.
                mView.showMessageBoxError("Exception dataReceived: " + e.ToString());
            }
        }

        private bool extractPackets(ref byte[] newPacket, ref bool more)
        {
            bool n = false;
            more = false;
            try
            {
                if (storeDataLen >= HEADER_LENGTH)
                {
                    int len = (int)Global.getLengthAtPos(storeData, Global.POSITION_LENGTH);

                    // Three cases compare the stored byte count with one full packet. Equal means
                    // one packet, less means wait for more, and more means take the first packet
                    // and keep the rest.
                    if (storeDataLen == len + HEADER_LENGTH)
                    {
                        // exact ONE packet
                        newPacket = new byte[len + HEADER_LENGTH];
                        Global.copyByteVector(ref newPacket, storeData, len + HEADER_LENGTH, 0, 0);
                        storeDataLen = 0;
                        n = true;
                    }
                    else if (storeDataLen < len + HEADER_LENGTH)
                    {
                        // fragmented packet, extract no packet
                        mView.LogToFile("fragmented packet detected");
                    }
                    else if (storeDataLen > len + HEADER_LENGTH)
                    {
                        // more than ONE packet
                        mView.LogToFile("more then one packet detected");
                        newPacket = new byte[len + HEADER_LENGTH];
                        Global.copyByteVector(ref newPacket, storeData, len + HEADER_LENGTH, 0, 0);
                        n = true;
                        // Example: with a length field of 3 and 10 bytes stored, the first 7 bytes
                        // are taken and the remaining 3 move to the front, leaving storeDataLen at
                        // 3. The next call then finds fewer than 4 bytes and returns false.
                        Global.restoreMem(ref storeData, 0, len + HEADER_LENGTH, storeDataLen - (len + HEADER_LENGTH));
                        storeDataLen -= (len + HEADER_LENGTH);

                        more = true;
                    }
                }
            }
            catch (Exception e)
            {
                mView.showMessageBoxError("Exception extractPackets: " + e.ToString());
            }
            // false means no complete packet was available, either because the store was shorter
            // than a header or held only a fragment.
            return n;
        }

        /// <summary>
        /// Carries one extracted packet to Logic. Logic.execute takes its own lock, so the packet
        /// is processed in order with timer messages.
        /// </summary>
        internal class sendPacket
        {
            byte[] packet;
            int len;

            Logic mLogic;

            public sendPacket(byte[] p, int len, Logic logic)
            {
                this.packet = p;
                this.len = len;
                this.mLogic = logic;
            }

            public void send()
            {
                this.mLogic.execute(Global.MESSAGE_SOCKET, packet, len);
                // The packet reference is dropped after dispatch, so this object holds no buffer
                // once it has been sent.
                packet = null;
            }
        }

    }
}
