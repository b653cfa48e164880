/*
 * Models one RCON packet and converts it to and from a little-endian wire layout: a 32-bit length,
 * a 32-bit ID, a 32-bit type, an ASCII body and null terminators. Constructors number packets from
 * a shared static counter. GetBytes writes the length prefix, TryParse expects only the bytes
 * after it, and TryParseComplete checks and strips that prefix first.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;

namespace RCONPlugin
{
    public class SourceRconPacket : EventArgs, IRconPacket
    {
        public int ID { get; set; }
        public PacketType Type { get; set; }

        public string Body { get; set; }

        /// <summary>
        /// Counts body characters as bytes, which holds because GetBytes encodes as ASCII at one
        /// byte per character; for example, "status" gives 6 + 10 = 16.
        /// </summary>
        public int Size
        {
            get
            {
                if (!string.IsNullOrEmpty(Body))
                {
                    return Body.Length + BasePacketSize;
                }
                return BasePacketSize;
            }
        }

        #region Packet Serializing

        public enum PacketType : int
        {
            Response_Value = 0,
            ExecCommandOrAuthResponse = 2,
            Auth = 3,
            Upgrade_Connection = 1000,
            Upgrade_Accepted = 1001
        }

        /// <summary>
        /// Each constructor takes the next value of LastPacketID, starting at 1, even when an
        /// initializer then sets ID itself.
        /// </summary>
        public SourceRconPacket()
        {
            ID = LastPacketID++;
        }

        public SourceRconPacket(PacketType packetType, string body)
        {
            ID = LastPacketID++;
            Type = packetType;
            Body = body;
        }

        public SourceRconPacket(string body)
        {
            ID = LastPacketID++;
            Type = PacketType.ExecCommandOrAuthResponse;
            Body = body;
        }

        public static bool RequiresExtraNullByte = true;

        public byte[] GetBytes()
        {
            const int OriginalMessageSizeSize = 4;
            // For "status" this is 4 + 16 = 20 bytes. The new array starts zero-filled and is
            // sized for both terminators.
            int FullMessageSize = OriginalMessageSizeSize + Size;

            byte[] data = new byte[FullMessageSize];
            using (BinaryWriter bw = new BinaryWriter(new MemoryStream(data)))
            {
                bw.Write(Size); // data length, not including this field itself
                bw.Write(ID);
                bw.Write((int)Type);

                // A null body is replaced on the packet itself, so Body reads as empty afterwards.
                if (Body == null)
                {
                    Body = "";
                }
                // Characters outside ASCII become '?' at one byte each, so the byte count stays
                // equal to Body.Length.
                byte[] bodyData = Encoding.ASCII.GetBytes(Body); //empty string has no effect on array size

                bw.Write(bodyData);
                bw.Write((byte)0);
                if (RequiresExtraNullByte)
                {
                    bw.Write((byte)0);
                }
                bw.Flush();
            }

            return data;
        }

        public static bool TryParse(byte[] data, out SourceRconPacket packet)
        {
            int size = data.Length;
            if (size == 0)
            {
                packet = null;
                return false;
            }

            try
            {
                using (MemoryStream ms = new MemoryStream(data))
                using (BinaryReader br = new BinaryReader(ms))
                {
                    int id = br.ReadInt32();
                    PacketType type = (PacketType)br.ReadInt32();
                    // size - 9 skips the ID and type (8 bytes) and the final terminator, leaving
                    // the body plus its own null, which the decode drops. A 16-byte "status"
                    // packet reads 7 bytes and yields 6 characters. Input under 10 bytes throws
                    // inside and returns false.
                    byte[] bodyData = br.ReadBytes(size - 9);
                    string ascii = Encoding.ASCII.GetString(bodyData, 0, bodyData.Length - 1); //-1 because of null

                    packet = new SourceRconPacket
                    {
                        ID = id,
                        Type = type,
                        Body = ascii,
                    };
                    return true;
                }
            }
            catch
            {
                packet = null;
                return false;
            }
        }

        private const int BasePacketSize = 10; // Length including the body null terminator after the first string

        public static bool TryParseComplete(byte[] data, out SourceRconPacket packet)
        {
            packet = null;

            // Here the data starts with the length prefix. That prefix must be at least 10 and
            // must equal the remaining byte count exactly; a 20-byte buffer passes only with a
            // prefix of 16.
            if (data.Length < BasePacketSize)
            {
                return false; // bad
            }

            int size = BitConverter.ToInt32(data, 0);
            if (size < BasePacketSize)
            {
                return false; // minimum size is 10 bytes, could be more
            }

            if (size + 4 != data.Length)
            {
                return false; // has trailing data, or is cut short
            }

            return TryParse(data.Skip(4).ToArray(), out packet);
        }

        #endregion Packet Serializing

        public override string ToString()
        {
            return Body;
        }

        private static int LastPacketID = 1;
    }
}
