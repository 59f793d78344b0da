/*
 * Holds the live data of one FOC ESC on top of DeviceHelper. It keeps a full-protocol status
 * record, the older protocol's status split over two records, and a set of PID gains, all grouped
 * in one FocControlStatus reached through Ctrl. Alongside these sit a PPM value, a flag for the
 * status protocol in use and the licence state. Nothing here fills or reads the values; callers
 * set and read the fields directly.
 */
using Helpers.Device;

namespace TiFocDevices
{
    /// <summary>
    /// FOC 电调设备
    /// </summary>
    public class TiFocDevice : DeviceHelper
    {
        /// <summary>
        /// Three states rather than a bool, so the unknown starting value stays distinct from both
        /// real answers.
        /// </summary>
        public enum EscLicenseStatus
        {
            LicenseUnkown,
            LicenseNone,
            LicenseOK
        }

        /// <summary>
        /// 状态(完整协议)
        /// </summary>
        public class FocStatus
        {
            public byte Status;
            public string StatusContent = "";
            public float PPM;
            public float RPM_Target;
            public float RPM;
            public float Voltage;
            public float Current;
            public float VsFactor;
            public float PhaseCurrent;
            public float TMos;
            public float TCap;
            public float TCpu;
            public byte LodeStatus;
            public string LodeStatusContent = "";
            public float Acceleration;
            public ushort PPMErrCnt;
            public ushort CommErrCnt;
        }

        /// <summary>
        /// 状态1(旧协议)
        /// </summary>
        public class FocStatus1
        {
            public byte Status;
            public string StatusContent = "";
            public float PPM;
            public float RPM_Target;
            public float RPM;
            public float Voltage;
            public float Current;
            public float TMos;
            public float TCap;
            public ushort reserve;
        }

        /// <summary>
        /// 状态2(旧协议)
        /// </summary>
        public class FocStatus2
        {
            public float VsFactor;
            public float PhaseCurrent;
            public byte LodeStatus;
            public string LodeStatusContent = "";
            public float Acceleration;
            public ushort PPMErrCnt;
            public ushort CommErrCnt;
        }

        /// <summary>
        /// PID 参数(IQ24)
        /// </summary>
        public class FocPid
        {
            /// <summary>
            /// Gains are held as doubles; in IQ24 a raw value carries 24 fractional bits, so
            /// 0x01800000 stands for 1.5.
            /// </summary>
            public double iq24_id_kp;
            public double iq24_id_ki;
            public double iq24_iq_kp;
            public double iq24_iq_ki;
            public double iq24_iq_debug_speed_kp_seting;
            public double iq24_iq_debug_speed_ki_seting;
            public double iq24_iq_no_load_mode_speed_kp;
            public double iq24_iq_no_load_mode_speed_ki;
        }

        public class FocControlStatus
        {
            public FocStatus Status = new FocStatus();
            public FocStatus1 Status1 = new FocStatus1();
            public FocStatus2 Status2 = new FocStatus2();
            public FocPid Pid = new FocPid();
        }

        /// <summary>
        /// Created with all four sub-records already built, so Status, Status1, Status2 and Pid are
        /// non-null until a caller replaces them.
        /// </summary>
        public FocControlStatus Ctrl { get; set; } = new FocControlStatus();
        public ushort PPM { get; set; }
        public bool IsLegendStatusProtocol { get; set; }
        /// <summary>
        /// Despite the name this holds the three-state enum, starting at LicenseUnkown.
        /// </summary>
        public EscLicenseStatus IsNoLicense { get; set; } = EscLicenseStatus.LicenseUnkown;
    }
}
