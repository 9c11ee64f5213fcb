using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Xunit;

namespace NunchuckVJoy.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Runs the built program as a user does, feeds the simulated radio on its standard input
        /// and ends it with Ctrl+C (SIGINT).
        /// </summary>
        [Fact]
        public async Task ProgramDrivesJoystickFromControllerUntilCtrlC()
        {
            var start = new ProcessStartInfo("dotnet", new[] { "exec", typeof(BluetoothTranslator).Assembly.Location })
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.Environment.Remove("VJOY_STUB");
            using var process = Process.Start(start);
            // Of the two advertisers, only GD3C@RP-01 shows up as connected in the expected
            // output. The expected writes hold values for 7F0001E8 alone, so the 00000300 line
            // yields no joystick write.
            process.StandardInput.Write("adv 0a OTHER-1\nadv 1b GD3C@RP-01\nsend 1b 00000300\nsend 1b 7F0001E8\n");
            process.StandardInput.Flush();

            var errors = new List<string>();
            // Start itself writes "button 2 = False". The Contains check keeps that early line
            // from ending the wait, so the wait ends only on the packet's "button 2 = False",
            // which comes after "button 1 = True".
            var moved = Task.Run(() =>
            {
                string line;
                while ((line = process.StandardError.ReadLine()) != null)
                {
                    errors.Add(line);
                    if (line == "vJoy 1: button 2 = False" && errors.Contains("vJoy 1: button 1 = True"))
                        return;
                }
            });
            // If the lines never arrive within 30 seconds, the process is killed so the test
            // cannot hang; the assertions below then fail.
            if (await Task.WhenAny(moved, Task.Delay(30000)) != moved)
                process.Kill();
            // SIGINT is what Ctrl+C sends in a terminal.
            Process.Start("kill", "-INT " + process.Id).WaitForExit();
            Assert.True(process.WaitForExit(30000));

            Assert.Equal(0, process.ExitCode);
            Assert.Equal(new[]
            {
                "Found vJoy driver: vJoy stand-in 2.1.8 by stubs/",
                "Connected to vJoy device 1",
                "Connected to bluetooth device GD3C@RP-01",
                "Disconnected"
            }, process.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries));
            // Lines the reader task had not consumed are appended, so the whole of standard error
            // is compared in order.
            errors.AddRange(process.StandardError.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal(new[]
            {
                "vJoy 1: reset",
                "vJoy 1: HID_USAGE_X = 16383",
                "vJoy 1: HID_USAGE_Y = 16383",
                "vJoy 1: discrete POV 1 = 0",
                "vJoy 1: continuous POV 1 = 0",
                "vJoy 1: button 1 = False",
                "vJoy 1: button 2 = False",
                "vJoy 1: HID_USAGE_X = 32767",
                "vJoy 1: HID_USAGE_Y = 32767",
                "vJoy 1: button 1 = True",
                "vJoy 1: button 2 = False"
            }, errors);
        }
    }
}
