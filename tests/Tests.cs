/*
 * Tests the echo service end to end against folder-based capture devices, and tests two extension
 * helpers. The echo test writes three random .raw devices to a temporary folder and points
 * DIRECTSOUND_DEVICES at it. It then echoes one device and checks that speakers.pcm holds that
 * device's bytes at a tenth of their amplitude.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace USBFM
{
    public class DirectSoundMethodsTests
    {
        [Fact]
        public void EchoPlaysTheMatchingDeviceAtTheSetVolume()
        {
            // Volume is expected to read -1 while no echo service runs, and stopping the service
            // then is expected to be harmless.
            Assert.Equal(-1, DirectSoundMethods.Volume);
            DirectSoundMethods.StopEchoService();
            var folder = Directory.CreateTempSubdirectory().FullName;
            Environment.SetEnvironmentVariable("DIRECTSOUND_DEVICES", folder);
            var random = new Random(1);
            byte[] radio = null;
            // "USB FM Radio" comes last, so radio keeps its bytes.
            foreach (var name in new[] {"USB FM Radio 2", "Line In", "USB FM Radio"})
            {
                radio = new byte[500000];
                random.NextBytes(radio);
                File.WriteAllBytes(Path.Combine(folder, name + ".raw"), radio);
            }
            Assert.ThrowsAny<Exception>(() => DirectSoundMethods.InitEchoService("no such radio"));
            Assert.False(DirectSoundMethods.IsReady);
            // The mixed-case "fm RADIO" is expected to select "USB FM Radio", whose bytes are in
            // radio, rather than "USB FM Radio 2".
            DirectSoundMethods.InitEchoService("fm RADIO");
            DirectSoundMethods.Volume = -2000;
            Assert.Equal(-2000, DirectSoundMethods.Volume);
            var speakers = Path.Combine(folder, "speakers.pcm");
            // Waits at most 100 × 100 ms, which is 10 s, for speakers.pcm to appear.
            for (var waited = 0; !File.Exists(speakers) && waited < 100; waited++)
                Thread.Sleep(100);
            DirectSoundMethods.StopEchoService();
            var played = File.ReadAllBytes(speakers);
            Directory.Delete(folder, true);
            Assert.True(played.Length >= radio.Length);
            for (var i = 0; i < played.Length; i += 2)
            {
                // A volume of -2000 hundredths of a decibel gives a scale of 10^(-2000/2000) =
                // 0.1. Rounding allows ±1, and bytes past the device's data were captured as
                // silence.
                var sample = i < radio.Length ? BitConverter.ToInt16(radio, i)/10.0 : 0;
                Assert.InRange(BitConverter.ToInt16(played, i), sample - 1, sample + 1);
            }
        }
    }

    public class HelperTests
    {
        [Fact]
        public void IsInDefaultValueIsANullCheck()
        {
            Assert.True(((object) null).IsInDefaultValue());
            Assert.False(new object().IsInDefaultValue());
        }

        [Fact]
        public void ApplyRunsTheActionOnEachItemInOrder()
        {
            var seen = new List<int>();
            new[] {3, 1, 2}.Apply(seen.Add);
            Assert.Equal(new[] {3, 1, 2}, seen);
        }
    }
}
