/*
 * Polls the serial port list once a second on one background thread and raises MonitorEvent for
 * each port that disappeared or appeared since the previous poll. Ports are compared only by
 * PortName.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Helpers.SerialPorts
{
    public delegate void SerialMonitorEventHandler(SerialMonitorEvents e, SerialPortDesc port);

    /// <summary>
    /// 串口插拔监视
    /// </summary>
    public class SerialPortMonitor
    {
        /// <summary>
        /// Raised on the polling thread, so handlers that touch UI state run off the UI thread.
        /// </summary>
        public event SerialMonitorEventHandler MonitorEvent;

        private const int Interval = 1000;

        private Thread thread;
        private List<SerialPortDesc> ports = new List<SerialPortDesc>();

        /// <summary>
        /// A second call does nothing; the loop has no stop and ends only with the process, because
        /// the thread is background.
        /// </summary>
        public void Start()
        {
            if (thread != null)
            {
                return;
            }
            thread = new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(Interval);
                    Check();
                }
            })
            { IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// ports starts empty, so the first poll reports every present port as Add. Removals are
        /// raised before additions.
        /// </summary>
        private void Check()
        {
            List<SerialPortDesc> now = SerialPortHelper.GetSerialPortList();
            foreach (SerialPortDesc removed in ports.Where(p => !now.Any(n => n.PortName == p.PortName)).ToList())
            {
                MonitorEvent?.Invoke(SerialMonitorEvents.Remove, removed);
            }
            foreach (SerialPortDesc added in now.Where(n => !ports.Any(p => p.PortName == n.PortName)).ToList())
            {
                MonitorEvent?.Invoke(SerialMonitorEvents.Add, added);
            }
            ports = now;
        }
    }
}
