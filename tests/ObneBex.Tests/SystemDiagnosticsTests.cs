using System;
using Xunit;

namespace ObneBex.Tests
{
    public class SystemDiagnosticsTests
    {
        [Fact]
        public void CalmMachineKeepsFullFx()
        {
            SystemResourceSnapshot snapshot = new SystemResourceSnapshot(40.0, 55.0, 6000);

            Assert.False(snapshot.ShouldUseLowFx);
            Assert.Contains("CPU 40%", snapshot.Summary);
            Assert.Contains("6000 MB available", snapshot.Summary);
        }

        [Theory]
        [InlineData(85.0, 50.0, 8000L)]
        [InlineData(10.0, 90.0, 8000L)]
        [InlineData(10.0, 50.0, 1024L)]
        public void PressureAsksForLowFx(double cpu, double memoryUsed, long availableMb)
        {
            Assert.True(new SystemResourceSnapshot(cpu, memoryUsed, availableMb).ShouldUseLowFx);
        }

        [Fact]
        public void ReadingsAreClampedAndUnknownMemoryIsNotPressure()
        {
            SystemResourceSnapshot snapshot = new SystemResourceSnapshot(140.0, -3.0, 0);

            Assert.Equal(100.0, snapshot.CpuPercent);
            Assert.Equal(0.0, snapshot.MemoryUsedPercent);
            Assert.False(snapshot.MemoryKnown);
            Assert.True(snapshot.ShouldUseLowFx);
            Assert.False(new SystemResourceSnapshot(0.0, 0.0, 0).ShouldUseLowFx);
        }

        [Fact]
        public void ServiceReadsSnapshotsUntilDisposed()
        {
            SystemDiagnosticsService service = new SystemDiagnosticsService();

            SystemResourceSnapshot first = service.ReadSnapshot();
            SystemResourceSnapshot second = service.ReadSnapshot();

            Assert.Equal(0.0, first.CpuPercent);
            Assert.InRange(second.CpuPercent, 0.0, 100.0);
            Assert.InRange(second.MemoryUsedPercent, 0.0, 100.0);

            service.Dispose();
            Assert.Throws<ObjectDisposedException>(() => service.ReadSnapshot());
        }
    }
}
