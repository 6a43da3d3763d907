/* Stand-in for AECWin32.dll, the Windows library that Program.cs calls through P/Invoke and that
 * cannot be had. Each AB_ function that Main calls hands the work on to the same function of
 * Debian's webrtc-audio-processing library (package libwebrtc-audio-processing-dev), WebRTC's
 * echo canceller and noise suppressor. That package ships no header for these C functions, so
 * the ones called are declared here. */
#include <stddef.h>
#include <stdint.h>

void* WebRtcAec_Create(void);
int32_t WebRtcAec_Init(void* aecInst, int32_t sampFreq, int32_t scSampFreq);
void* WebRtcAec_aec_core(void* aecInst);
void WebRtcAec_enable_extended_filter(void* core, int enable);
int32_t WebRtcAec_BufferFarend(void* aecInst, const float* farend, size_t nrOfSamples);
int32_t WebRtcAec_Process(void* aecInst, const float* const* nearend, size_t num_bands,
                          float* const* out, size_t nrOfSamples, int16_t msInSndCardBuf,
                          int32_t skew);
void* WebRtcNs_Create(void);
int WebRtcNs_Init(void* ns, uint32_t fs);
int WebRtcNs_set_policy(void* ns, int mode);
void WebRtcNs_Analyze(void* ns, const float* spframe);
void WebRtcNs_Process(void* ns, const float* const* spframe, size_t num_bands,
                      float* const* outframe);

void* AB_WebRTC_Create(void) { return WebRtcAec_Create(); }

int AB_WebRtcAec_Init(void* aecInst, int32_t sampFreq, int32_t scSampFreq)
{
    return WebRtcAec_Init(aecInst, sampFreq, scSampFreq);
}

/* The C# bool arrives as a 4-byte int. */
void AB_WebRtcAec_Set_Extend_Filter(void* aecInst, int enable)
{
    WebRtcAec_enable_extended_filter(WebRtcAec_aec_core(aecInst), enable);
}

int AB_WebRtcAec_BufferFarend(void* aecInst, const float* farend, int nrOfSamples)
{
    return WebRtcAec_BufferFarend(aecInst, farend, (size_t)nrOfSamples);
}

/* The library takes an array of band pointers; the AB_ form passes the one band's samples. */
int AB_WebRtcAec_Process(void* aecInst, const float* nearend, int32_t num_bands, float* output,
                         int32_t nrOfSamples, int16_t msInSndCardBuf, int skew)
{
    return WebRtcAec_Process(aecInst, &nearend, (size_t)num_bands, &output,
                             (size_t)nrOfSamples, msInSndCardBuf, skew);
}

void* AB_WebRtcNs_Create(void) { return WebRtcNs_Create(); }

int AB_WebRtcNs_Init(void* ns, uint32_t fs) { return WebRtcNs_Init(ns, fs); }

int AB_WebRtcNs_set_policy(void* ns, int mode) { return WebRtcNs_set_policy(ns, mode); }

void AB_WebRtcNs_Analyze(void* ns, const float* spframe) { WebRtcNs_Analyze(ns, spframe); }

void AB_WebRtcNs_Process(void* ns, const float* spframe, int num_bands, float* outframe)
{
    WebRtcNs_Process(ns, &spframe, (size_t)num_bands, &outframe);
}
