/*
 * Reads a raw 16-bit capture file that holds two interleaved values in each 4-byte slot, and
 * processes it 10 ms at a time with native echo cancellation and noise suppression called through
 * P/Invoke. For each frame, the second value of each slot is the microphone signal and the first
 * value, 40 ms later, is the far-end reference. The suppressor analyzes the raw microphone frame,
 * the canceller cancels the reference from it, and the suppressor then runs on the canceller's
 * output. The aec and ns handles keep state between frames, so frames must be fed in file order.
 */
using System;
using System.Linq;

namespace WebRTCTest
{
    class Program
    {
        /// <summary>
        /// 160 samples is 10 ms at the 16000 Hz rate that both native modules are initialized with,
        /// and every frame buffer and native call uses this length.
        /// </summary>
        private const int SamplePoint10ms = 160;
        static void Main(string[] args)
        {

            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            var aec = WebRtcAecClass.AB_WebRTC_Create();
            WebRtcAecClass.AB_WebRtcAec_Init(aec, 16000, 16000);
            WebRtcAecClass.AB_WebRtcAec_Set_Extend_Filter(aec, true);


            var ns = WebRtcAecClass.AB_WebRtcNs_Create();
            WebRtcAecClass.AB_WebRtcNs_Init(ns, 16000);
            WebRtcAecClass.AB_WebRtcNs_set_policy(ns, 2);

            // Three buffers are reused for every frame: far-end reference, raw microphone and
            // canceller output.
            float[] dlrec = new float[SamplePoint10ms];
            float[] mic = new float[SamplePoint10ms];
            float[] aec_mic = new float[SamplePoint10ms];

            var rawdata = System.IO.File.ReadAllBytes(@"C:\temp\[2].pcm");
            // Each frame is 640 bytes (160 slots of 4 bytes), and 10 frames are held back so the
            // reference read 2560 bytes ahead stays in the array. For a 64000-byte file:
            // 64000/160/4 = 100, minus 10 gives 90 frames, and the last read ends at byte
            // 56960+636+2560+1 = 60157. A file under 7040 bytes gives zero or fewer frames, so the
            // output is empty.
            var times = rawdata.Length / SamplePoint10ms / 4 - 10;
            // time is a byte offset and moves forward one 640-byte frame per pass.
            for (int time = 0; time < times * SamplePoint10ms * 4; time += 640)
            {
                for (int i = 0; i < SamplePoint10ms; i++)
                {
                    // The reference takes the first 16-bit value of each slot, 2560 bytes (640
                    // slots, 40 ms) past the microphone frame. BitConverter reads it in the
                    // machine's byte order.
                    dlrec[i] = BitConverter.ToInt16(rawdata, time + i * 4 + 2560);
                    // The microphone takes the value at offset 2. Samples keep their int16 scale
                    // as floats and are not normalized.
                    mic[i] = BitConverter.ToInt16(rawdata, time + i * 4 + 2);
                }
                // The analysis sees the microphone before echo cancellation, while the suppression
                // below runs on the canceller's output, and both calls update the same ns state.
                WebRtcAecClass.AB_WebRtcNs_Analyze(ns, mic);

                // The reference is buffered before Process for the same frame, so the canceller
                // has far-end data to match against.
                WebRtcAecClass.AB_WebRtcAec_BufferFarend(aec, dlrec, SamplePoint10ms);
                // One band, a sound-card delay of zero and a skew of zero are passed, and the
                // result goes into aec_mic.
                WebRtcAecClass.AB_WebRtcAec_Process(aec, mic, 1, aec_mic, SamplePoint10ms, 0, 0);

                var n_ec_mic = new float[SamplePoint10ms];
                WebRtcAecClass.AB_WebRtcNs_Process(ns, aec_mic, 1, n_ec_mic);

                var result = new short[SamplePoint10ms];
                var data = new byte[320];

                for (int i = 0; i < SamplePoint10ms; i++)
                {
                    // The cast drops the fraction toward zero.
                    result[i] = (short)n_ec_mic[i];
                }
                // 320 bytes is 160 shorts, one 10 ms mono output frame, half the size of the
                // 640-byte input frame.
                Buffer.BlockCopy(result, 0, data, 0, 320);
                ms.Write(data, 0, data.Length);
            }

            var outdata = ms.ToArray();
            // The output replaces the contents of the path the input was read from.
            System.IO.File.WriteAllBytes(@"C:\temp\[2].pcm", outdata);


        }
    }

    /// <summary>
    /// Each entry point takes the IntPtr returned by the matching Create function, and Free
    /// releases it.
    /// </summary>
    public class WebRtcAecClass
    {
        [System.Runtime.InteropServices.DllImport("AECWin32.dll")]
        public static extern IntPtr AB_WebRTC_Create();

        /// <summary>
        /// 初始化AEC模型
        /// </summary>
        /// <param name="sampFreq">采样率</param>
        /// <param name="scSampFreq">sndCard采样率</param>
        [System.Runtime.InteropServices.DllImport("AECWin32.dll")]
        public static extern int AB_WebRtcAec_Init(IntPtr aecInst, Int32 sampFreq,
                                               Int32 scSampFreq);

        /// <summary>
        /// 远端音频
        /// </summary>
        /// <param name="farend">音频数据</param>
        /// <param name="nrOfSamples">长度</param>
        [System.Runtime.InteropServices.DllImport("AECWin32.dll")]
        public static extern int AB_WebRtcAec_BufferFarend(IntPtr aecInst, float[] farend,
                                                       int nrOfSamples);


        /// <summary>
        /// 再处理
        /// </summary>
        /// <param name="nearend">本端音频数据</param>
        /// <param name="output">处理结果数据</param>
        [System.Runtime.InteropServices.DllImport("AECWin32.dll")]
        public static extern int AB_WebRtcAec_Process(IntPtr aecInst, float[] nearend,
                                                  Int32 num_bands, float[] output,
                                                  Int32 nrOfSamples, short msInSndCardBuf,
                                                  int skew);



        /// <summary>
        /// 释放
        /// </summary>
        [System.Runtime.InteropServices.DllImport("AECWin32.dll")]
        public static extern void AB_WebRtcAec_Free(IntPtr aecInst);

        [System.Runtime.InteropServices.DllImport("AECWin32.dll")]
        public static extern int AB_WebRtcAec_GetDelayMetrics(IntPtr aecInst,
                                           out int median, out int std,
                                            out float fraction_poor_delays);
        [System.Runtime.InteropServices.DllImport("AECWin32.dll")]
        public static extern IntPtr AB_WebRtcNs_Create();
        [System.Runtime.InteropServices.DllImport("AECWin32.dll")]
        public static extern int AB_WebRtcNs_Init(IntPtr NS_inst, uint fs);
        [System.Runtime.InteropServices.DllImport("AECWin32.dll")]
        public static extern int AB_WebRtcNs_set_policy(IntPtr NS_inst, int mode);
        [System.Runtime.InteropServices.DllImport("AECWin32.dll")]
        public static extern void AB_WebRtcNs_Process(IntPtr NS_inst,
                                                  float[] spframe, int num_bands,
                                                   float[] outframe);
        [System.Runtime.InteropServices.DllImport("AECWin32.dll")]
        public static extern void AB_WebRtcNs_Analyze(IntPtr NS_inst, float[] spframe);
        [System.Runtime.InteropServices.DllImport("AECWin32.dll")]
        public static extern void AB_WebRtcNs_Free(IntPtr aecInst);


        [System.Runtime.InteropServices.DllImport("AECWin32.dll")]
        public static extern void AB_WebRtcAec_Set_Extend_Filter(IntPtr aecInst, bool enable);

        /// <summary>
        /// metrics is passed by reference so native code fills it in, so the field order and sizes
        /// of AecMetrics must match the native layout.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("AECWin32.dll")]
        public static extern int AB_WebRtcAec_GetMetrics(IntPtr aecInst, ref AecMetrics metrics);

        [System.Runtime.InteropServices.DllImport("AECWin32.dll")]
        public static extern int AB_WebRtcAec_get_echo_status(IntPtr aecInst, out int status);
    }

    public class WebRtcVadClass
    {
        [System.Runtime.InteropServices.DllImport("AECWin32.dll")]
        public static extern IntPtr AB_WebRtcVad_Create();
        [System.Runtime.InteropServices.DllImport("AECWin32.dll")]
        public static extern int AB_WebRtcVad_Init(IntPtr vadInst);
        [System.Runtime.InteropServices.DllImport("AECWin32.dll")]
        public static extern void AB_WebRtcVad_Free(IntPtr vadInst);
        [System.Runtime.InteropServices.DllImport("AECWin32.dll")]
        public static extern int AB_WebRtcVad_Set_Mode(IntPtr vadInst, int mode);

        [System.Runtime.InteropServices.DllImport("AECWin32.dll")]
        public static extern int AB_WebRtcVad_Process(IntPtr vadInst, Int32 fs,
                                                    short[] audio_frame,
                                                   Int32 frame_length);

    }

    /// <summary>
    /// The compression gain in dB is fixed at creation, and Process reads inData and writes outData
    /// as 16-bit arrays.
    /// </summary>
    public class WebRtcAgcClass
    {

        [System.Runtime.InteropServices.DllImport("AECWin32.dll")]
        public static extern IntPtr AB_WebRtcAgc_Create(Int32 compressGaindB);
        [System.Runtime.InteropServices.DllImport("AECWin32.dll")]
        public static extern int AB_WebRtcAgc_AddFarend(IntPtr agcInst, short[] inData);
        [System.Runtime.InteropServices.DllImport("AECWin32.dll")]
        public static extern int AB_WebRtcAgc_Process(IntPtr agcInst, short[] inData,
                                                   short[] outData);
        [System.Runtime.InteropServices.DllImport("AECWin32.dll")]
        public static extern void AB_WebRtcAgc_Free(IntPtr agcInst);
    }


    public struct AecLevel
    {
        public int instant;

        public int average;

        public int max;

        public int min;
    }

    /// <summary>
    /// It marshals in declaration order: four AecLevel blocks of four ints each, then one float.
    /// </summary>
    public struct AecMetrics
    {
        public AecLevel rerl;

        public AecLevel erl;

        public AecLevel erle;

        public AecLevel aNlp;

        /// <summary>
        /// Although this field is private, it is still marshalled, and removing it would shrink the
        /// struct the native side writes into.
        /// </summary>
        private float divergent_filter_fraction;
    }

}
