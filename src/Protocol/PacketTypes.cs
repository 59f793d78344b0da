/*
 * Byte-valued acknowledgement and packet-kind flags, plus the callback signature for packet
 * events.
 */
namespace Protocol
{
    public enum Ack : byte
    {
        NEED_ACK = 0x00,
        NO_ACK = 0x01
    }

    public enum PacketType : byte
    {
        REQUEST = 0x00,
        ACK = 0x01
    }

    public delegate void PacketHandler(Helpers.Protocol.PacketEvents e, Packet packet);
}
