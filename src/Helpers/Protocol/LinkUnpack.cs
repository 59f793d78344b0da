namespace Helpers.Protocol
{
    /// <summary>
    /// 协议解包
    /// </summary>
    public class LinkUnpack
    {
        public UnpackStatus State; //解包状态

        /// <summary>
        /// buf偏移
        /// </summary>
        public int Offset; // BufOffset

        /// <summary>
        /// Fixed 2048-byte buffer that Offset indexes into.
        /// </summary>
        public byte[] Buf = new byte[2048];
    }
}
