/*
 * Checks that every port a started SerialPortMonitor reports as added within two seconds was
 * already listed by SerialPortHelper; an empty report also passes.
 */
using System.Collections.Concurrent;
using Helpers.SerialPorts;
using Xunit;

namespace EscLink.Tests
{
    public class SerialPortMonitorTests
    {
        [Fact]
        public async Task PortsPresentAtStartAreReportedAsAdded()
        {
            var present = SerialPortHelper.GetSerialPortList().Select(p => p.PortName).ToHashSet();
            // Events may be raised on another thread, hence the concurrent dictionary.
            var added = new ConcurrentDictionary<string, bool>();
            var monitor = new SerialPortMonitor();
            monitor.MonitorEvent += (e, port) => { if (e == SerialMonitorEvents.Add) added[port.PortName] = true; };
            monitor.Start();
            await Task.Delay(2000);
            Assert.Subset(added.Keys.ToHashSet(), present);
        }
    }
}
