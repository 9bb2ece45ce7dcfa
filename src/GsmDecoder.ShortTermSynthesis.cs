/*
 * Short-term synthesis of GSM 06.10: decodes the eight LAR codes, blends the previous frame's set
 * into the current one over the first 40 samples and runs the lattice filter on each range.
 */
using System;

namespace Softphone;

public sealed partial class GsmDecoder
{
    private static readonly short[] B = [0, 0, 2048, -2560, 94, -1792, -341, -1144];
    private static readonly short[] Mic = [-32, -32, -16, -16, -8, -8, -4, -4];
    private static readonly short[] Inva = [13107, 13107, 13107, 13107, 19223, 17476, 31454, 29708];

    /// <summary>Kısa dönem sentezi; LAR kodlarından <paramref name="output"/> içine 160 örnek üretir.</summary>
    private void ShortTermSynthesis(Span<short> LARc, Span<short> erp, short[] output)
    {
        // The current set is decoded into _larpp[_j]; _j then flips, so the other slot holds the
        // previous frame's set, and next frame writes over it.
        short[] current = _larpp[_j];
        short[] previous = _larpp[_j ^= 1];
        for (int i = 0; i < 8; i++)
        {
            short temp = Sub(Add(LARc[i], Mic[i]) << 10, B[i] << 1);
            temp = MultR(Inva[i], temp);
            current[i] = Add(temp, temp);
        }

        Span<short> larp = stackalloc short[8];
        for (int i = 0; i < 8; i++) larp[i] = Add(Add(previous[i] >> 2, current[i] >> 2), previous[i] >> 1);
        Filter(larp, erp, output, 0, 13);
        for (int i = 0; i < 8; i++) larp[i] = Add(previous[i] >> 1, current[i] >> 1);
        Filter(larp, erp, output, 13, 14);
        for (int i = 0; i < 8; i++) larp[i] = Add(Add(previous[i] >> 2, current[i] >> 2), current[i] >> 1);
        Filter(larp, erp, output, 27, 13);
        current.CopyTo(larp);
        Filter(larp, erp, output, 40, 120);
    }
}
