/*
 * Tests of the Bluetooth layer that run with no hardware: the argument and state checks of
 * BleOrchestrator, the Rv2Crc16 checksum helpers, the private RV2 discovery-reply matcher, and the
 * errors of the tonnage monitor service and the RV1 protocol while nothing is connected. Every
 * object is fresh and unconnected, so the assertions also pin down the order of checks. Counting
 * and range errors come before the not-connected error, and disposal comes before everything.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using ForceView.Bluetooth;
using ForceView.Models;
using Xunit;

namespace ForceView.Tests
{
    public class BluetoothTests
    {
        [Fact]
        public async Task OrchestratorRefusesBeforeAnyDeviceCall()
        {
            var orchestrator = new BleOrchestrator();
            // Five entries with addresses 1 to 5, one more than the allowed four.
            AutoCellScanItem[] five = Enumerable.Range(1, 5)
                .Select(index => new AutoCellScanItem { BluetoothAddress = (ulong)index, Name = "Cell " + index })
                .ToArray();

            var tooMany = await Assert.ThrowsAsync<InvalidOperationException>(() => orchestrator.ConnectSelectedAsync(five));
            Assert.Equal("A maximum of four AutoCells may be connected.", tooMany.Message);

            // An array whose only entry is null is reported as an empty selection, not as a null
            // argument.
            var none = await Assert.ThrowsAsync<InvalidOperationException>(() => orchestrator.ConnectSelectedAsync(new AutoCellScanItem[] { null }));
            Assert.Equal("No AutoCells were selected.", none.Message);

            // 100.01 is just above the accepted range, and it fails on range even though nothing
            // is connected. 100 and 0 are accepted further down.
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => orchestrator.SendSimulationPercentageToAllAsync(100.01m));
            // One out-of-range entry, -1, is enough to reject the whole array.
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => orchestrator.SendSimulationPercentagesToAllAsync(new[] { 50m, -1m }));

            // With 100 in range, the missing connection is the error that remains.
            var notConnected = await Assert.ThrowsAsync<InvalidOperationException>(() => orchestrator.SendSimulationPercentageToAllAsync(100m));
            Assert.Equal("No AutoCells are connected.", notConnected.Message);
            await Assert.ThrowsAsync<InvalidOperationException>(() => orchestrator.SendSimulationPercentagesToAllAsync(new[] { 0m }));
            await Assert.ThrowsAsync<InvalidOperationException>(() => orchestrator.WriteDeviceNameAsync(1, "Cell"));
            // No AutoCell was ever asked for, so none counts as a disconnected desired one.
            Assert.False(orchestrator.HasDisconnectedDesiredAutoCells);

            // After Dispose, calls fail with ObjectDisposedException instead of the not-connected
            // error.
            orchestrator.Dispose();
            await Assert.ThrowsAsync<ObjectDisposedException>(() => orchestrator.ClearSimulationOnAllAsync());
        }

        [Fact]
        public void Rv2CrcMatchesTheModbusVectorAndChecksPackets()
        {
            // "123456789" is the standard check input for CRC-16/MODBUS, whose check value is
            // 0x4B37.
            byte[] check = Encoding.ASCII.GetBytes("123456789");
            Assert.Equal(0x4B37, Rv2Crc16.Calculate(check));

            // Append adds the CRC low byte first, so bytes 9 and 10 are 0x37 then 0x4B.
            byte[] packet = Rv2Crc16.Append(check);
            Assert.Equal(new byte[] { 0x37, 0x4B }, packet.Skip(9).ToArray());
            Assert.True(Rv2Crc16.IsValid(packet));
            Assert.Equal(0x4B37, Rv2Crc16.GetReceivedCrc(packet));

            // Flipping one bit of a payload byte must make the stored CRC mismatch.
            packet[4] ^= 0x01;
            Assert.False(Rv2Crc16.IsValid(packet));
            // A two-byte packet, all CRC and no payload, is rejected.
            Assert.False(Rv2Crc16.IsValid(new byte[] { 0xFF, 0xFF }));
        }

        [Fact]
        public void Rv2DiscoverySkipsTheEchoedProbe()
        {
            // The matcher is private and static, so it is reached by reflection; it takes the
            // received bytes as a List<byte> and returns the reply packet or null.
            MethodInfo matcher = typeof(ClassicTonnageMonitorClient)
                .GetMethod("FindRv2DiscoveryReply", BindingFlags.NonPublic | BindingFlags.Static);
            // Probe and reply differ only in the first byte, 0xFF against 0x05, and both carry a
            // valid CRC, so the matcher must tell them apart by content, not by checksum.
            byte[] probe = Rv2Crc16.Append(new byte[] { 0xFF, 0x41, 0x01, 0x00 });
            byte[] reply = Rv2Crc16.Append(new byte[] { 0x05, 0x41, 0x01, 0x00 });

            // A buffer holding only the echoed probe yields no reply.
            Assert.Null(matcher.Invoke(null, new object[] { probe.ToList() }));
            // With the echo followed by the reply, exactly the reply's bytes are returned, CRC
            // included.
            Assert.Equal(reply, (byte[])matcher.Invoke(null, new object[] { probe.Concat(reply).ToList() }));
        }

        [Fact]
        public async Task MonitorRequestsWhileDisconnectedFailAtOnce()
        {
            // The service is never connected, so every request must throw at once rather than wait
            // for a device timeout.
            using (var service = new TonnageMonitorService())
            {
                var detect = await Assert.ThrowsAsync<InvalidOperationException>(() => service.DetectProtocolAsync());
                Assert.Equal("The tonnage monitor is not connected.", detect.Message);
                await Assert.ThrowsAsync<InvalidOperationException>(() => service.ReadOnceAsync());
                await Assert.ThrowsAsync<InvalidOperationException>(() => service.CaptureSignatureAsync());
                await Assert.ThrowsAsync<InvalidOperationException>(() => service.WriteSimulatedPeaksAsync(0, 0, 0, 0, 0));
                await Assert.ThrowsAsync<InvalidOperationException>(() => service.ReadPptAsync());
                // StartPolling is synchronous and throws directly.
                Assert.Throws<InvalidOperationException>(() => service.StartPolling());
                // Failed requests leave the protocol undetected.
                Assert.Equal(TonnageMonitorProtocolType.Unknown, service.ProtocolType);
            }

            // The RV1 scan stops at the first error that is not a timeout, instead of trying all
            // 32 addresses.
            var rv1 = new Rv1TonnageMonitorProtocol(new ClassicTonnageMonitorClient());
            // Reading a peak before any detection fails with the same not-connected error.
            await Assert.ThrowsAsync<InvalidOperationException>(() => rv1.ReadPeakAsync());
            var scan = await Assert.ThrowsAsync<InvalidOperationException>(() => rv1.DetectAsync());
            Assert.Equal("The tonnage monitor is not connected.", scan.Message);
            // A scan that fails leaves the protocol marked as not detected.
            Assert.False(rv1.IsDetected);
        }
    }
}
