using System;
using System.Collections.Generic;
using System.IO;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Xunit;

// These tests change VJOY_STUB and the Console streams, and share the simulated radio.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NunchuckVJoy.Tests
{
    public class RuleTests
    {
        static string CaptureError(Action action)
        {
            var original = Console.Error;
            var written = new StringWriter();
            Console.SetError(written);
            try
            {
                action();
            }
            finally
            {
                Console.SetError(original);
            }
            // Dropping the device prefix leaves expectations such as "button 1 = True".
            return written.ToString().Replace("vJoy 1: ", "");
        }

        static BluetoothTranslator StartedTranslator()
        {
            var joystick = new VJoystick(1);
            CaptureError(() => Assert.True(joystick.Start()));
            return new BluetoothTranslator(joystick);
        }

        static BluetoothConnection NewConnection(List<string> events)
        {
            var connection = new BluetoothConnection("GD3C@RP-", GattDeviceService.ConvertShortIdToUuid(0xffe1));
            connection.OnConnect += name => events.Add("connect " + name);
            connection.OnDisconnect += () => events.Add("disconnect");
            connection.OnMessage += bytes => events.Add("message " + Convert.ToHexString(bytes));
            return connection;
        }

        [Theory]
        [InlineData("4040009200")] // another length
        [InlineData("8040009F")]   // high bit in byte 0, checksum right
        [InlineData("40400093")]   // bad checksum
        public void TranslatorDropsInvalidPackets(string packet)
        {
            var translator = StartedTranslator();

            // An empty capture means the packet produced no joystick write at all.
            Assert.Equal("", CaptureError(() => translator.OnMessage(Convert.FromHexString(packet))));
        }

        [Fact]
        public void TranslatorMapsRangeEndsToAxisEndsWithYInverted()
        {
            var translator = StartedTranslator();

            string written = CaptureError(() =>
            {
                // Byte 0 of 00 gives X = 0 and byte 1 of 7F gives Y = 0, which shows the
                // inversion; byte 2 of 03 sets both buttons. In the next packet, 7F gives X =
                // 32767, 00 gives Y = 32767, and 01 sets button 1 only.
                translator.OnMessage(Convert.FromHexString("007F03A7"));
                translator.OnMessage(Convert.FromHexString("7F0001E8"));
            });

            Assert.Equal(
                "HID_USAGE_X = 0\nHID_USAGE_Y = 0\nbutton 1 = True\nbutton 2 = True\n" +
                "HID_USAGE_X = 32767\nHID_USAGE_Y = 32767\nbutton 1 = True\nbutton 2 = False\n",
                written);
        }

        [Theory]
        [InlineData("disabled", "No vJoy driver was found.")]
        [InlineData("busy", "vJoy failed: Device 1 already in use")]
        [InlineData("missing", "vJoy failed: Device 1 isn't available/enabled")]
        public void JoystickStartRefusesUnusableDevice(string state, string reason)
        {
            var original = Console.Out;
            var written = new StringWriter();
            Environment.SetEnvironmentVariable("VJOY_STUB", state);
            Console.SetOut(written);
            try
            {
                Assert.False(new VJoystick(1).Start());
            }
            finally
            {
                Console.SetOut(original);
                Environment.SetEnvironmentVariable("VJOY_STUB", null);
            }

            Assert.Contains(reason, written.ToString());
        }

        [Fact]
        public void ConnectionReconnectsAfterDrop()
        {
            var events = new List<string>();
            var connection = NewConnection(events);

            connection.Start();
            SimulatedRadio.Handle("adv 2a GD3C@RP-02");
            // The drop raises the first "disconnect", and the re-advertisement brings a second
            // "connect" before the message. Stop then adds the final "disconnect".
            SimulatedRadio.Handle("drop 2a");
            SimulatedRadio.Handle("adv 2a GD3C@RP-02");
            SimulatedRadio.Handle("send 2a 40400092");
            connection.Stop();

            Assert.Equal(new[] { "connect GD3C@RP-02", "disconnect", "connect GD3C@RP-02", "message 40400092", "disconnect" }, events);
        }

        [Fact]
        public void ConnectionStoppedRightAfterStartConnectsNothing()
        {
            var events = new List<string>();
            var connection = NewConnection(events);

            connection.Start();
            connection.Stop();
            // The name matches the prefix, but after Stop the advertisement must produce no event.
            SimulatedRadio.Handle("adv 3a GD3C@RP-03");

            Assert.Empty(events);
        }
    }
}
