namespace Helpers.Protocol
{
    /// <summary>
    /// 协议事件
    /// </summary>
    public class Protocol { }
}
