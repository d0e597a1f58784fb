/*
 * xUnit tests that drive SpiderClass against a SpiderDevice serving the protocol on a
 * pseudo-terminal, and check both the device's recorded state and the events SpiderClass raises.
 * xUnit builds a new SpiderClassTests instance for each test, so each test gets a fresh device
 * with zeroed state and a fresh SpiderClass. Each test opens the connection, then sends commands
 * through Post, which returns only after the device has taken in a new frame. Dispose then closes
 * the connection and disposes the device. WaitFor turns any wait longer than 5 s into a failure.
 * NoiseBandwidthTests checks ComputeEqBW alone, with no device.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using SpiderLibrary;
using Xunit;

namespace SpiderLibrary.Tests
{
    // One class, so the device tests run one at a time.
    public class SpiderClassTests : IDisposable
    {
        /// <summary>
        /// The expected voltage of one count: a sample whose counter value is n must arrive as n *
        /// Volt for Si and -n * Volt for InGaAs.
        /// </summary>
        const double Volt = 9.765625e-07;
        readonly SpiderDevice.SpiderDevice device = new SpiderDevice.SpiderDevice();
        readonly SpiderClass spider = new SpiderClass();

        /// <summary>
        /// Polls every 5 ms and fails with "timed out" once 5000 ms have passed, so a lost event or
        /// frame fails the test instead of hanging it.
        /// </summary>
        static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 5000, "timed out");
                Thread.Sleep(5);
            }
        }

        // The worker's async operation would join xunit's synchronization context, which holds
        // the test until the worker ends, so the connection is opened outside it.
        static bool OpenConnection(SpiderClass spider, string port)
        {
            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try { return spider.OpenConnection(port); }
            finally { SynchronizationContext.SetSynchronizationContext(context); }
        }

        void Open()
        {
            // A true return only means the connection was started; IsActive is awaited separately.
            Assert.True(OpenConnection(spider, device.PortName));
            WaitFor(() => spider.IsActive);
        }

        // A setter fills a single slot; wait for the device to apply it before the next one.
        void Post(Func<bool> setter)
        {
            // The frame count is read before the setter runs, so any later increase comes from a
            // frame completed after this command was posted.
            int frames = device.Frames;
            Assert.True(setter());
            WaitFor(() => device.Frames > frames);
        }

        public void Dispose()
        {
            // The connection is closed and IsActive awaited before the device and its
            // pseudo-terminal are disposed.
            spider.CloseConnection();
            WaitFor(() => !spider.IsActive);
            device.Dispose();
        }

        [Fact]
        public void ConnectionOpensOnceClosesAndReopens()
        {
            // Null means the event has not fired yet; otherwise it holds IsActive as seen inside
            // the handler, so the wait below needs an event raised while connected.
            bool? raised = null;
            spider.SerialStatusChanged += (s, e) => raised = spider.IsActive;
            Open();
            WaitFor(() => raised == true);
            // A second open while the connection is active returns false.
            Assert.False(spider.OpenConnection(device.PortName));
            spider.CloseConnection();
            WaitFor(() => !spider.IsActive);
            // The reopen is retried until OpenConnection returns true, within WaitFor's 5 s limit.
            WaitFor(() => OpenConnection(spider, device.PortName));
            WaitFor(() => spider.IsActive);
            // The device sends a header flagged packet-ready and then no samples; the close below
            // must still bring IsActive to false.
            device.BreakOffPacket();
            Thread.Sleep(100);
            spider.CloseConnection();
            WaitFor(() => !spider.IsActive);

            var missing = new SpiderClass();
            // For a path that does not exist, OpenConnection still returns true; the failure shows
            // only as IsActive staying false.
            Assert.True(missing.OpenConnection("/dev/no-such-port"));
            Thread.Sleep(300);
            Assert.False(missing.IsActive);
        }

        [Fact]
        public void OneShotDeliversSiAndInGaAsSamples()
        {
            SerialPacketReceivedEventArgs packet = null;
            double[] si = null, ingaas = null;
            int packets = 0;
            spider.SerialPacketReceived += (s, e) =>
            {
                packet = e;
                // Copies are taken inside the handler, so the checks below see the arrays as they
                // were at this event.
                si = (double[])e.Voltage_Si_array.Clone();
                ingaas = (double[])e.Voltage_InGaAs_array.Clone();
                packets++;
            };
            Open();
            Post(() => spider.SetGainSi(3));
            Post(() => spider.SetDirectionGPIO(2, 1));
            Post(() => spider.SetStatusGPIO(2, 1));
            // The device increments Counter before writing each sample, so the next packet starts
            // at Counter + 1; for example, with Counter at 0 the samples run 1 to 256, giving Si 1
            // * Volt to 256 * Volt.
            int first = device.Counter + 1;
            Post(spider.OneShot);
            WaitFor(() => packets > 0);
            // The extra 200 ms lets any further packet arrive, so the assertion checks that
            // OneShot produced exactly one.
            Thread.Sleep(200);
            Assert.Equal(1, packets);
            for (int i = 0; i < 256; i++)
            {
                Assert.Equal((first + i) * Volt, si[i]);
                Assert.Equal(-(first + i) * Volt, ingaas[i]);
            }
            Assert.Equal(device.GainSi, packet.gain_index_Si);
            Assert.Equal(device.GainInGaAs, packet.gain_index_InGaAs);
            // The device state starts at zero, so after setting GPIO 2's direction and level only
            // bit value 2 is set in both masks.
            Assert.Equal(2, device.Directions & device.Levels);
            // The packet's per-pin fields are rebuilt into the device's mask, with GPIO1 as bit 0,
            // GPIO2 as bit 1 and GPIO3 as bit 2.
            Assert.Equal(device.Directions, packet.dir_GPIO1 | packet.dir_GPIO2 << 1 | packet.dir_GPIO3 << 2);
            Assert.Equal(device.Levels, packet.status_GPIO1 | packet.status_GPIO2 << 1 | packet.status_GPIO3 << 2);
        }

        [Fact]
        public void ContinuousStreamsUntilStopped()
        {
            int packets = 0;
            spider.SerialPacketReceived += (s, e) => packets++;
            Open();
            Post(spider.StartContinuous);
            WaitFor(() => packets >= 2);
            Post(spider.StopContinuous);
            // Post returned only after the device applied the stop frame, so Continuous is already
            // false here.
            Assert.False(device.Continuous);
            // The 100 ms lets a packet already under way finish. At the default decimation of
            // 48000 the device sends every 256 * 48000 / 24000000 = 0.512 s, so the 700 ms window
            // would catch a further packet.
            Thread.Sleep(100);
            int seen = packets;
            Thread.Sleep(700);
            Assert.Equal(seen, packets);
        }

        [Fact]
        public void SamplingRateSetsDecimation()
        {
            Open();
            Post(() => spider.SetSamplingRate(10));
            Assert.Equal(200, device.Decimation);
            Post(() => spider.SetSamplingRate(0));
            Assert.Equal(48000, device.Decimation);
            // Rate index 11 is refused by SpiderClass itself and returns false.
            Assert.False(spider.SetSamplingRate(11));
        }

        [Fact]
        public void GainSettersAndStepsRaiseGainEvents()
        {
            int si = -1, ingaas = -1;
            spider.GainSiChanged += (s, e) => si = e.ReceivedData;
            spider.GainInGaAsChanged += (s, e) => ingaas = e.ReceivedData;
            Open();
            // Each command posted as soon as the last one is applied must reach the device.
            for (int i = 0; i < 100; i++)
                Post(() => spider.SetGainSi(i % 8));
            Post(() => spider.SetGainSi(5));
            WaitFor(() => si == 5);
            Post(() => spider.SetGainInGaAs(4));
            WaitFor(() => ingaas == 4);
            // The step raises Si gain from 5 to 6; the InGaAs step below lowers it from 4 to 3.
            Post(spider.IncGainSi);
            WaitFor(() => si == 6);
            Post(spider.DecGainInGaAs);
            WaitFor(() => ingaas == 3);
            // Index 8 is outside 0 to 7 and is refused with false.
            Assert.False(spider.SetGainSi(8));
            Assert.False(spider.SetGainInGaAs(8));
        }

        [Fact]
        public void ReadStatusRaisesUnchangedState()
        {
            int gpio = 0, si = 0, ingaas = 0;
            spider.GPIOStatusChanged += (s, e) => gpio++;
            spider.GainSiChanged += (s, e) => si++;
            spider.GainInGaAsChanged += (s, e) => ingaas++;
            Open();
            // ReadStatus raises each of the three events even though nothing changed, so each
            // count goes to 1 and then to 2 after the second call.
            Post(spider.ReadStatus);
            WaitFor(() => gpio == 1 && si == 1 && ingaas == 1);
            Post(spider.ReadStatus);
            WaitFor(() => gpio == 2 && si == 2 && ingaas == 2);
        }

        [Fact]
        public void GpioDirectionAndLevelRaiseGpioEvents()
        {
            GPIOChangedEventArgs last = null;
            spider.GPIOStatusChanged += (s, e) => last = e;
            Open();
            Post(() => spider.SetDirectionGPIO(3, 1));
            WaitFor(() => last != null && last.dir_GPIO3 == 1);
            Post(() => spider.SetStatusGPIO(3, 1));
            WaitFor(() => last.status_GPIO3 == 1);
            Assert.False(spider.SetDirectionGPIO(0, 1));
            Assert.False(spider.SetStatusGPIO(4, 1));
            Assert.False(spider.SetDirectionGPIO(1, 2));
            Assert.False(spider.SetStatusGPIO(1, 2));
        }

        [Fact]
        public void TriggerFunctionAndOutModeReachDevice()
        {
            Open();
            Post(() => spider.SetTriggerFunction(1, 1, 2, 1, 1000));
            Assert.Equal(0xE1, device.TriggerOpcode);
            // The last argument, 1000, appears in the low 16 bits as 0x03E8; 0x10000, one past 16
            // bits, is refused at the last check below.
            Assert.Equal(0x0103E8, device.TriggerData);
            Assert.False(spider.SetTriggerFunction(2, 1, 2, 1, 1000));
            Assert.False(spider.SetTriggerFunction(1, 2, 2, 1, 1000));
            Assert.False(spider.SetTriggerFunction(1, 1, 0, 1, 1000));
            Assert.False(spider.SetTriggerFunction(1, 1, 2, 1, 0x10000));
            Post(() => spider.TriggerOutMode(1));
            Assert.Equal(1, device.TriggerOutMode);
        }

        [Fact]
        public void AdcFilterAndPowerModeReachDevice()
        {
            Open();
            Post(() => spider.SetAdcDigFilter(1));
            // Filter setting 1 reaches the device as the byte 0xAA, and 0 as 0x00.
            Assert.Equal(0xAA, device.AdcFilter);
            Post(() => spider.SetAdcDigFilter(0));
            Assert.Equal(0x00, device.AdcFilter);
            Post(() => spider.SetAdcPowerMode(1));
            Assert.Equal(1, device.AdcPowerMode);
            Assert.False(spider.SetAdcDigFilter(2));
            Assert.False(spider.SetAdcPowerMode(2));
        }

        /// <summary>
        /// InvokeRequired is always true, and Invoke runs the delegate synchronously with invoking
        /// set. OnEvent counts only calls made from inside Invoke, and BeginInvoke and EndInvoke
        /// throw, so a count of 2 shows both handlers were marshalled through Invoke.
        /// </summary>
        class Marshaller : ISynchronizeInvoke
        {
            bool invoking;
            public int RanInInvoke;
            public bool InvokeRequired => true;
            public object Invoke(Delegate method, object[] args)
            {
                invoking = true;
                try { return method.DynamicInvoke(args); }
                finally { invoking = false; }
            }
            public void OnEvent(object sender, EventArgs e) => RanInInvoke += invoking ? 1 : 0;
            public IAsyncResult BeginInvoke(Delegate method, object[] args) => throw new NotSupportedException();
            public object EndInvoke(IAsyncResult result) => throw new NotSupportedException();
        }

        [Fact]
        public void HandlersOfSynchronizingTargetRunThroughInvoke()
        {
            var target = new Marshaller();
            spider.SerialStatusChanged += target.OnEvent;
            spider.GPIOStatusChanged += target.OnEvent;
            Open();
            Post(spider.ReadStatus);
            // The two counts come from SerialStatusChanged on opening and GPIOStatusChanged from
            // ReadStatus.
            WaitFor(() => target.RanInInvoke == 2);
        }
    }

    public class NoiseBandwidthTests
    {
        [Fact]
        public void ComputeEqBWTakesTheLowerLimit()
        {
            var spider = new SpiderClass();
            // Worked values: gain index 0, rate index 10 and last argument 0 give 51.96; the last
            // argument 1 gives 31.4; gain index 7 gives 29.
            Assert.Equal(51.96, spider.ComputeEqBW(0, 10, 0));
            Assert.Equal(31.4, spider.ComputeEqBW(0, 10, 1));
            Assert.Equal(29, spider.ComputeEqBW(7, 10, 0));
            // Out-of-range gain 8 and rate 11 give the same result as indexes 0 and 0.
            Assert.Equal(spider.ComputeEqBW(0, 0, 0), spider.ComputeEqBW(8, 11, 0));
        }
    }
}
