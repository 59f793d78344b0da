/*
 * Holds a set of public on/off flags, each false until a caller sets it; the class has no logic of
 * its own.
 */
namespace Utils.DebugHelper
{
    public class DebugHelper
    {
        public bool isEnable = false;
        public bool HidMode;
        public bool SerialMode;
        public bool Common;
        public bool SerialDataRecive;
        public bool SerialUnpack;
        public bool HidDataRecive;
        public bool SendData;
        public bool PacketAnalyze;
        public bool Upgrade;
        public bool TestChannel = false;
    }
}
