/*
 * Holds one debug plot curve as strings: title, address, command, parameter and data, plus a draw
 * flag. The constructor sets hex-style defaults and leaves drawing off.
 */
namespace Model.DebugPolt
{
    public class DebugPlotItem
    {
        //CMD,地址,协议参数1,协议参数2
        public string Title { get; set; }
        public string Address { get; set; }
        public string Cmd { get; set; }
        public string Param { get; set; }
        public string Data { get; set; }
        public bool IsDraw { get; set; }

        public DebugPlotItem()
        {
            Title = "曲线";
            Address = "0x01";
            Cmd = "0x01";
            Param = "0x0001";
            Data = "";
            IsDraw = false;
        }
    }
}
