using System;
using System.IO;
using Xunit;

namespace WebRTCTest.Tests
{
    /// <summary>
    /// Runs the program's own Main in a temporary working directory, where the recording is a file
    /// named literally C:\temp\[2].pcm. The tests change the working directory, so they stay in
    /// this one class and run one after another.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private const string Recording = @"C:\temp\[2].pcm";
        private readonly string previousDirectory = Environment.CurrentDirectory;
        private readonly string directory = Directory.CreateTempSubdirectory().FullName;

        public ProgramTests() => Environment.CurrentDirectory = directory;

        public void Dispose()
        {
            Environment.CurrentDirectory = previousDirectory;
            Directory.Delete(directory, true);
        }

        private static short[] RunMain(byte[] recording)
        {
            File.WriteAllBytes(Recording, recording);
            typeof(WebRtcAecClass).Assembly.EntryPoint!.Invoke(null, new object[] { new string[0] });
            var output = File.ReadAllBytes(Recording);
            var samples = new short[output.Length / 2];
            Buffer.BlockCopy(output, 0, samples, 0, output.Length);
            return samples;
        }

        private static double Rms(short[] samples, int start, int count)
        {
            double sum = 0;
            for (int i = start; i < start + count; i++)
                sum += (double)samples[i] * samples[i];
            return Math.Sqrt(sum / count);
        }

        [Fact]
        public void CancelsEchoAndKeepsNearEndSignal()
        {
            // 4 s of 16 kHz stereo: first half far-end noise echoed at half level into the
            // microphone over a quiet noise floor, second half a near-end signal alone.
            const int frames = 4 * 16000, half = frames / 2;
            var random = new Random(1);
            var input = new short[frames * 2];
            for (int i = 0; i < frames; i++)
            {
                short far = i < half ? (short)random.Next(-5000, 5000) : (short)0;
                input[2 * i] = far;
                input[2 * i + 1] = (short)(i < half ? far / 2 + random.Next(-50, 50) : random.Next(-3500, 3500));
            }
            var recording = new byte[input.Length * 2];
            Buffer.BlockCopy(input, 0, recording, 0, recording.Length);

            var output = RunMain(recording);

            Assert.Equal((recording.Length / 640 - 10) * 320, output.Length * 2);
            // The echo reaches the microphone at RMS about 1440. Leave the canceller its first
            // second to converge, and skip the frames near the switch.
            double echo = Rms(output, 16000, half - 16000 - 1600);
            double nearEnd = Rms(output, half + 1600, half - 4800);
            Assert.True(echo < 100, $"echo half RMS {echo}");
            Assert.True(nearEnd > 10 * echo, $"near-end half RMS {nearEnd}, echo half RMS {echo}");
        }

        [Fact]
        public void RecordingShorterThanTenBlocksIsRewrittenEmpty()
        {
            Assert.Empty(RunMain(new byte[9 * 640]));
        }
    }
}
