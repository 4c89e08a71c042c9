using System;
using System.Threading;

namespace LethalRaptor;

/// <summary>
/// Small remote voice ring. One producer writes frames; one realtime
/// consumer drains whatever is available and fills the rest with silence.
/// On overrun the oldest samples are dropped.
/// </summary>
internal sealed class RaptorVoiceRing
{
    internal const float TargetVoiceRms = 0.16f;
    internal const float MaxGain = 24f;
    internal const float OutputLimiter = 0.85f;

    private readonly float[] _samples;
    private readonly int _startupFrames;
    private readonly object _gate = new object();
    /// <summary>
    /// _count tells a full ring from an empty one when _read equals _write.
    /// </summary>
    private int _read, _write, _count;
    private int _nonSilentBlocks, _nonSilentOutputBlocks;
    private float _peakInput, _peakOutput;
    private float _outputGain = 1f;
    private bool _primed, _gainInitialized;

    /// <summary>
    /// _count only changes under _gate, so it is read under the same lock.
    /// </summary>
    internal int BufferedFrames { get { lock (_gate) return _count; } }
    internal float PeakInput => Volatile.Read(ref _peakInput);
    internal float PeakOutput => Volatile.Read(ref _peakOutput);
    internal float LastOutputGain => Volatile.Read(ref _outputGain);
    internal int NonSilentBlocks => Volatile.Read(ref _nonSilentBlocks);
    internal int NonSilentOutputBlocks => Volatile.Read(ref _nonSilentOutputBlocks);

    internal RaptorVoiceRing(int sampleRate)
    {
        // Rate is clamped to at least 8000. For example, 48000 gives a 96000-sample buffer.
        int rate = Math.Max(8000, sampleRate);
        _samples = new float[rate * 2];       // two seconds
        // Hold playback until 40ms of audio is buffered.
        _startupFrames = Math.Max(256, (int)(rate * 0.040f));
    }

    /// <summary>
    /// Keeps only the loudest channel of an interleaved block. A one-channel
    /// stream is copied unchanged.
    /// </summary>
    internal void Write(float[] input, int channels)
    {
        // Samples left over after the last whole frame are ignored.
        if (channels < 1 || input.Length == 0) return;
        int frames = input.Length / channels;
        if (frames <= 0) return;

        int selected = 0;
        // Starting at -1 makes channel 0 win even for an all-silent block. On a tie the lower
        // channel is kept.
        double selectedEnergy = -1.0;
        for (int channel = 0; channel < channels; channel++)
        {
            double energy = 0;
            for (int i = channel; i < input.Length; i += channels)
            {
                double value = input[i];
                energy += value * value;
            }
            if (energy > selectedEnergy)
            {
                selectedEnergy = energy;
                selected = channel;
            }
        }

        lock (_gate)
        {
            float blockPeak = 0f;
            for (int i = 0; i < frames; i++)
            {
                float sample = input[i * channels + selected];
                blockPeak = Math.Max(blockPeak, Math.Abs(sample));
                if (_count == _samples.Length)
                {
                    // Drop the oldest sample to keep the newest audio.
                    _read = (_read + 1) % _samples.Length;
                    _count--;
                }
                _samples[_write] = sample;
                _write = (_write + 1) % _samples.Length;
                _count++;
            }
            // Peaks only rise. Clear is the only reset.
            if (blockPeak > _peakInput) Volatile.Write(ref _peakInput, blockPeak);
            if (blockPeak > 0.002f) Interlocked.Increment(ref _nonSilentBlocks);
        }
    }

    internal void Clear()
    {
        lock (_gate)
        {
            _read = _write = _count = 0;
            _primed = _gainInitialized = false;
            _outputGain = 1f;
            Volatile.Write(ref _nonSilentBlocks, 0);
            Volatile.Write(ref _nonSilentOutputBlocks, 0);
            Volatile.Write(ref _peakInput, 0f);
            Volatile.Write(ref _peakOutput, 0f);
        }
    }

    /// <summary>
    /// Fill a mono buffer.
    /// </summary>
    internal void Read(float[] output) => ReadInterleaved(output, 1);

    /// <summary>
    /// Fill an interleaved block, writing the same mono sample to every
    /// channel (up to 8).
    /// </summary>
    internal void ReadInterleaved(float[] output, int channels)
    {
        if (output == null || output.Length == 0 || channels < 1 || channels > 8)
            return;
        int frames = output.Length / channels;
        if (frames <= 0) return;
        lock (_gate)
        {
            // Stay silent until enough audio is buffered to start playback.
            if (!_primed && frames >= 256 && _count < Math.Min(_startupFrames, frames))
            {
                Array.Clear(output, 0, output.Length);
                return;
            }
            _primed = true;
            double energy = 0;
            float blockPeak = 0f;
            int samplesRead = 0;
            for (int frame = 0; frame < frames; frame++)
            {
                float value = 0f;
                if (_count > 0)
                {
                    value = _samples[_read];
                    energy += (double)value * value;
                    blockPeak = Math.Max(blockPeak, Math.Abs(value));
                    _read = (_read + 1) % _samples.Length;
                    _count--;
                    samplesRead++;
                }

                int offset = frame * channels;
                for (int channel = 0; channel < channels; channel++)
                    output[offset + channel] = value;
            }
            // Zero any samples left over after the last whole frame.
            for (int i = frames * channels; i < output.Length; i++) output[i] = 0f;
            // Once drained, playback must prime again before it resumes.
            if (_count == 0) _primed = false;
            // With no real samples the output stays zero and the gain is unchanged.
            if (samplesRead == 0) return;

            // Make-up gain toward the target RMS, capped so the block peak
            // stays under the limiter.
            float rms = (float)Math.Sqrt(energy / samplesRead);
            // Below this RMS the gain is left alone, so near-silence is never boosted. Example:
            // rms 0.02 gives 0.16 / 0.02 = 8, but peak 0.2 caps it at 0.85 / 0.2 = 4.25.
            if (rms > 0.0009f)
            {
                float desired = Math.Max(1f, Math.Min(MaxGain,
                    TargetVoiceRms / rms));
                desired = Math.Min(desired,
                    OutputLimiter / Math.Max(blockPeak, 0.000001f));
                // The first block sets the gain directly; later blocks move
                // toward it, faster when lowering.
                if (!_gainInitialized)
                {
                    _outputGain = desired;
                    _gainInitialized = true;
                }
                else
                {
                    // Gain falls 28% of the gap per block and rises only 14%.
                    float coefficient = desired < _outputGain ? 0.28f : 0.14f;
                    _outputGain += (desired - _outputGain) * coefficient;
                }
            }

            float gain = _outputGain;
            float outputPeak = 0f;
            for (int i = 0; i < output.Length; i++)
            {
                // The gain is smoothed and can still exceed this block's cap, so each sample is
                // hard-clamped to ±0.85.
                float value = output[i] * gain;
                if (value > RaptorVoiceRing.OutputLimiter)
                    value = RaptorVoiceRing.OutputLimiter;
                else if (value < -RaptorVoiceRing.OutputLimiter)
                    value = -RaptorVoiceRing.OutputLimiter;
                output[i] = value;
                outputPeak = Math.Max(outputPeak, Math.Abs(value));
            }
            if (outputPeak > _peakOutput) Volatile.Write(ref _peakOutput, outputPeak);
            if (outputPeak > 0.002f) Interlocked.Increment(ref _nonSilentOutputBlocks);
        }
    }
}
