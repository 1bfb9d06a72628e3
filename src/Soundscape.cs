/*
 * Builds mono float sample arrays for the charging and arrival sounds, which TransitField turns
 * into AudioClips. Each sound uses a fixed-seed linear congruential generator, so the same input
 * always gives the same samples.
 */
using System;

namespace TeleporterOverdrive;

// Original algorithmic capacitor and arrival tones.
internal static class Soundscape
{
    internal const int SampleRate = 24000;

    internal static float[] Charge(double duration, bool inverse)
    {
        // A 6 second charge gives 144000 samples.
        duration = Math.Max(1, Math.Min(15, duration));
        var output = new float[(int)(SampleRate * duration)];
        double phase = 0, drone = 0, noise = 0;
        uint seed = 0x711EC0DE;
        for (int i = 0; i < output.Length; i++)
        {
            double t = i / (double)SampleRate, u = t / duration;
            // The pitch is built up in a phase accumulator so the sweep stays continuous. The
            // inverse tone rises from 120 to 640 Hz along u², and the regular one from 65 to 825
            // Hz along u³.
            phase += 2 * Math.PI * (inverse ? 120 + 520 * u * u : 65 + 760 * u * u * u) / SampleRate;
            drone += 2 * Math.PI * (42 + 26 * u) / SampleRate;
            seed = seed * 1664525 + 1013904223;
            // Maps the 32-bit state to -1..1 and low-pass filters it into hiss.
            noise += .09 * ((seed / 4294967295.0 * 2 - 1) - noise);
            double low = .15 * Math.Sin(drone) + .08 * Math.Sin(drone * 1.997);
            double upward = (.05 + .15 * u) * (Math.Sin(phase) + .3 * Math.Sin(phase * 2.01));
            double hiss = noise * (.3 + .9 * u);
            double flutter = inverse ? 0 : .09 * Math.Sin(2 * Math.PI * 435 * t) *
                Math.Pow(.5 + .5 * Math.Sin(2 * Math.PI * 1.1 * t), 4);
            // Fades in over 0.12 seconds and out over the last 0.08 seconds. The tanh soft clip
            // below keeps every sample within ±0.72.
            double envelope = Math.Min(1, t / .12) * Math.Min(1, (duration - t) / .08);
            output[i] = (float)(Math.Tanh((low + upward + hiss + flutter) * 1.25) * .72 * envelope);
        }
        output[0] = output[^1] = 0;
        return output;
    }

    internal static float[] Arrival()
    {
        var output = new float[(int)(SampleRate * 1.8)];
        uint seed = 0xB04B;
        double noise = 0, phase = 0;
        for (int i = 0; i < output.Length; i++)
        {
            double t = i / (double)SampleRate;
            seed = seed * 1664525 + 1013904223;
            noise += .16 * ((seed / 4294967295.0 * 2 - 1) - noise);
            // 1.8 seconds gives 43200 samples. The thump falls from 167 Hz toward 42 Hz.
            phase += 2 * Math.PI * (42 + 125 * Math.Exp(-t * 10)) / SampleRate;
            double thump = .45 * Math.Sin(phase) * Math.Exp(-t * 3.5);
            double pulse = noise * 1.4 * Math.Exp(-t * 7);
            double flutter = .12 * Math.Sin(2 * Math.PI * 740 * t) * Math.Exp(-t * 4);
            double envelope = Math.Min(1, t / .008) * Math.Min(1, (1.8 - t) / .12);
            output[i] = (float)(Math.Tanh(thump + pulse + flutter) * .8 * envelope);
        }
        output[0] = output[^1] = 0;
        return output;
    }
}
