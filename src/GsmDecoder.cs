/*
 * Decodes GSM 06.10 audio into 16-bit PCM and packs it as a WAV file. ToWav walks the input in
 * 33-byte frames, skips frames whose first nibble isn't 0xD, and decodes the rest with one decoder
 * instance. Decode unpacks the frame's bit fields and rebuilds four 40-sample subframes through
 * RPE decoding and long-term synthesis. It then passes the 160-sample excitation to
 * ShortTermSynthesis and de-emphasis. The long-term history, lag, lattice state and de-emphasis
 * memory live in fields and carry across frames, so frames must go through one instance in order.
 */
using System;
using System.IO;

namespace Softphone;

/// <summary>ETSI GSM 06.10 (RPE-LTP) çözücüsü; 33 baytlık çerçeveleri 8 kHz 16 bit PCM örneklerine çevirir.
/// </summary>
public sealed partial class GsmDecoder
{
    public const int FrameBytes = 33;
    public const int FrameSamples = 160;
    public const int SampleRate = 8000;

    private const short MinWord = short.MinValue;
    private const short MaxWord = short.MaxValue;

    private int _j;
    private short _msr;

    /// <summary>
    /// History for long-term synthesis: slots 120..159 receive the current subframe, and lower
    /// slots hold earlier samples reached through the lag.
    /// </summary>
    private readonly short[] _dp0 = new short[280];
    private readonly short[][] _larpp = [new short[8], new short[8]];
    private readonly short[] _v = new short[9];
    /// <summary>
    /// Lag used when a subframe's Nc is outside 40..120; it starts at 40 and then follows each lag
    /// actually used.
    /// </summary>
    private short _nrp = 40;

    /// <summary>GSM çerçevelerini çözüp 8 kHz, mono, 16 bit bir WAV dosyası üretir; imzası geçersiz
    /// çerçeveler atlanır.</summary>
    public static byte[] ToWav(byte[] gsm)
    {
        var decoder = new GsmDecoder();
        // Trailing bytes short of a full frame are ignored; 100 bytes give 3 frames.
        int frames = gsm.Length / FrameBytes;
        var all = new short[frames * FrameSamples];
        var pcm = new short[FrameSamples];
        int decoded = 0;
        for (int f = 0; f < frames; f++)
        {
            // Skipped frames leave no gap in the output and don't touch the decoder state; decoded
            // counts only the frames that were kept.
            if (gsm[f * FrameBytes] >> 4 != 0xD) continue;
            decoder.Decode(gsm.AsSpan(f * FrameBytes, FrameBytes), pcm);
            pcm.CopyTo(all, decoded * FrameSamples);
            decoded++;
        }
        using var ms = new MemoryStream();
        using var wav = new BinaryWriter(ms);
        // Example: 3 decoded frames give 480 samples, 960 data bytes and a RIFF size of 996.
        int dataBytes = decoded * FrameSamples * 2;
        // Writes a 44-byte PCM header: a 16-byte fmt chunk, format 1, one channel, 8000 Hz, 16000
        // bytes per second, 2-byte blocks and 16 bits. BinaryWriter writes the integers
        // little-endian, as WAV requires.
        wav.Write("RIFF"u8); wav.Write(36 + dataBytes); wav.Write("WAVEfmt "u8); wav.Write(16);
        wav.Write((short)1); wav.Write((short)1); wav.Write(SampleRate);
        wav.Write(SampleRate * 2); wav.Write((short)2); wav.Write((short)16);
        wav.Write("data"u8); wav.Write(dataBytes);
        for (int i = 0; i < decoded * FrameSamples; i++) wav.Write(all[i]);
        wav.Flush();
        return ms.ToArray();
    }

    /// <summary>Bir GSM çerçevesini <paramref name="output"/> içine 160 PCM örneği olarak çözer.</summary>
    public void Decode(ReadOnlySpan<byte> c, short[] output /*[160]*/)
    {
        // Per-frame parameters: 8 LAR codes, plus, for each of the four subframes, a lag, a gain
        // index, a grid position, a block maximum and 13 pulse codes.
        Span<short> LARc = stackalloc short[8];
        Span<short> Nc = stackalloc short[4], bc = stackalloc short[4];
        Span<short> Mc = stackalloc short[4], xmaxc = stackalloc short[4];
        Span<short> xMc = stackalloc short[13 * 4];

        int j = 0;
        // The high nibble of byte 0 is the signature ToWav checks. The LAR codes take 6, 6, 5, 5,
        // 4, 4, 3 and 3 bits from the following 36 bits.
        LARc[0] = (short)((c[j] & 0xF) << 2);
        LARc[0] |= (short)((c[j + 1] >> 6) & 0x3);

        LARc[1] = (short)(c[j + 1] & 0x3F);
        LARc[2] = (short)((c[j + 2] >> 3) & 0x1F);

        LARc[3] = (short)((c[j + 2] & 0x7) << 2);
        LARc[3] |= (short)((c[j + 3] >> 6) & 0x3);

        LARc[4] = (short)((c[j + 3] >> 2) & 0xF);

        LARc[5] = (short)((c[j + 3] & 0x3) << 2);
        LARc[5] |= (short)((c[j + 4] >> 6) & 0x3);

        LARc[6] = (short)((c[j + 4] >> 3) & 0x7);

        LARc[7] = (short)(c[j + 4] & 0x7);

        for (int i = 0; i < 4; i++)
        {
            int jr = i * 13;
            // Each subframe takes 56 bits: 7 for Nc, 2 for bc, 2 for Mc, 6 for xmaxc and 3 for
            // each of the 13 pulses.
            Nc[i] = (short)((c[j + 5] >> 1) & 0x7F);
            bc[i] = (short)((c[j + 5] & 0x1) << 1);
            bc[i] |= (short)((c[j + 6] >> 7) & 0x1);
            Mc[i] = (short)((c[j + 6] >> 5) & 0x3);

            xmaxc[i] = (short)((c[j + 6] & 0x1F) << 1);
            xmaxc[i] |= (short)((c[j + 7] >> 7) & 0x1);

            xMc[jr] = (short)((c[j + 7] >> 4) & 0x7);
            xMc[jr + 1] = (short)((c[j + 7] >> 1) & 0x7);

            xMc[jr + 2] = (short)((c[j + 7] & 0x1) << 2);
            xMc[jr + 2] |= (short)((c[j + 8] >> 6) & 0x3);

            xMc[jr + 3] = (short)((c[j + 8] >> 3) & 0x7);

            xMc[jr + 4] = (short)(c[j + 8] & 0x7);
            xMc[jr + 5] = (short)((c[j + 9] >> 5) & 0x7);

            xMc[jr + 6] = (short)((c[j + 9] >> 2) & 0x7);

            xMc[jr + 7] = (short)((c[j + 9] & 0x3) << 1);

            xMc[jr + 7] |= (short)((c[j + 10] >> 7) & 0x1);

            xMc[jr + 8] = (short)((c[j + 10] >> 4) & 0x7);

            xMc[jr + 9] = (short)((c[j + 10] >> 1) & 0x7);

            xMc[jr + 10] = (short)((c[j + 10] & 0x1) << 2);

            xMc[jr + 10] |= (short)((c[j + 11] >> 6) & 0x3);

            xMc[jr + 11] = (short)((c[j + 11] >> 3) & 0x7);

            xMc[jr + 12] = (short)(c[j + 11] & 0x7);

            // Advances by one 7-byte subframe; four of them after the 5 leading bytes fill exactly
            // 33.
            j += 7;
        }

        Span<short> erp = stackalloc short[FrameSamples];
        Span<short> drp = stackalloc short[40];
        for (int s = 0; s < 4; s++)
        {
            RpeDecoding(xmaxc[s], Mc[s], xMc.Slice(s * 13, 13), drp);
            LongTermSynthesis(Nc[s], bc[s], drp);
            // LongTermSynthesis shifts its history down but doesn't clear slots 120..159, so they
            // still hold this subframe's output here.
            for (int k = 0; k < 40; k++) erp[s * 40 + k] = _dp0[120 + k];
        }
        ShortTermSynthesis(LARc, erp, output);
        Postprocessing(output);
    }

    /// <summary>
    /// Saturating add and subtract: Add(30000, 10000) gives 32767.
    /// </summary>
    private static short Add(int a, int b) => (short)Math.Clamp(a + b, MinWord, MaxWord);
    private static short Sub(int a, int b) => (short)Math.Clamp(a - b, MinWord, MaxWord);

    /// <summary>Yuvarlamalı Q15 çarpımı; -32768 × -32768 en büyük değere doyurulur.</summary>
    private static short MultR(short a, short b)
    {
        if (a == short.MinValue && b == short.MinValue) return short.MaxValue;
        // Q15 product with rounding: 16384 × 16384, that is 0.5 × 0.5, gives 8192, or 0.25.
        return (short)((a * b + 16384) >> 15);
    }

    /// <summary>Aritmetik sağa kaydırma; negatif <paramref name="n"/> sola kaydırır.</summary>
    private static short Asr(int a, int n)
    {
        // Shifts of 16 or more leave only the sign, and the cast to short drops any bits shifted
        // past 16.
        if (n >= 16) return (short)(a < 0 ? -1 : 0);
        if (n <= -16) return 0;
        return n < 0 ? (short)(a << -n) : (short)(a >> n);
    }

    /// <summary>Sola kaydırma; negatif <paramref name="n"/> sağa kaydırır.</summary>
    private static short Asl(int a, int n)
    {
        if (n >= 16) return 0;
        if (n <= -16) return (short)(a < 0 ? -1 : 0);
        return n < 0 ? Asr(a, -n) : (short)(a << n);
    }

    private static readonly short[] Qlb = [3277, 11469, 21299, 32767];

    private static readonly short[] Fac = [18431, 20479, 22527, 24575, 26623, 28671, 30719, 32767];

    private static void RpeDecoding(short xmaxc, short mc, ReadOnlySpan<short> xmc, Span<short> erp)
    {
        // xmax
        int exp = 0;
        // Example: xmaxc 20 gives exp 1 and mant 12, then mant 4 once the leading bit is removed.
        // xmaxc 5 gives exp 0 and mant 5, normalises to mant 11 with exp -1, then becomes 3. xmaxc
        // 0 takes the exp -4, mant 7 branch.
        if (xmaxc > 15) exp = (xmaxc >> 3) - 1;
        int mant = xmaxc - (exp << 3);
        if (mant == 0) { exp = -4; mant = 7; }
        else { while ((mant & 0x8) == 0) { mant = (mant << 1) | 1; exp--; } mant -= 8; }

        Span<short> ep = stackalloc short[13];
        short itmp = Fac[mant];
        // tmp is half of 2 to the power rexp, so the final shift by rexp rounds instead of
        // truncating.
        short rexp = Sub(6, exp);
        short tmp = Asl(1, Sub(rexp, 1));
        for (int i = 0; i < 13; i++)
        {
            // Maps pulse codes 0..7 to the odd levels -7..7 scaled by 4096; code 7 gives 28672.
            short temp = (short)(((xmc[i] << 1) - 7) << 12);
            temp = MultR(itmp, temp);
            temp = Add(temp, tmp);
            ep[i] = Asr(temp, rexp);
        }

        // Non-pulse positions stay zero. Pulses sit at mc, mc+3, up to mc+36, and mc is at most 3,
        // so the last pulse lands at 39 at the highest.
        erp.Clear();
        for (int i = 0; i < 13; i++)
            erp[mc + 3 * i] = ep[i];
    }

    /// <summary>Uzun dönem (LTP) sentez filtresi; geçmiş örnekler <c>_dp0</c> içinde tutulur.</summary>
    private void LongTermSynthesis(short ncr, short bcr, ReadOnlySpan<short> erp)
    {
        // With nrp in 40..120, the read index 120+k−nrp stays within 0..119 for k from 0 to 39, so
        // only earlier samples are read.
        short nrp = ncr < 40 || ncr > 120 ? _nrp : ncr;
        _nrp = nrp;

        short brp = Qlb[bcr];
        for (int k = 0; k < 40; k++)
        {
            short drpp = MultR(brp, _dp0[120 + k - nrp]);
            _dp0[120 + k] = Add(erp[k], drpp);
        }
        // Moves the latest 120 samples down by 40, so the next subframe finds them at the same
        // offsets.
        for (int k = 0; k < 120; k++) _dp0[k] = _dp0[40 + k];
    }

    /// <summary>LAR değerlerini yansıma katsayılarına çevirip kafes yapılı kısa dönem sentez
    /// filtresini <paramref name="count"/> örneğe uygular.</summary>
    private void Filter(Span<short> larp, ReadOnlySpan<short> wt, short[] sr, int offset, int count)
    {
        // Converts each coefficient in place and keeps its sign. Magnitudes below 11059 double,
        // those below 20070 gain 11059, and larger ones become a quarter plus 26112 with
        // saturation; 5000 becomes 10000. MinWord is first taken as MaxWord so the negation can't
        // overflow. The caller's span is overwritten.
        for (int i = 0; i < 8; i++)
        {
            int temp;
            if (larp[i] < 0)
            {
                temp = larp[i] == MinWord ? MaxWord : -larp[i];
                larp[i] = (short)-(temp < 11059 ? temp << 1 : temp < 20070 ? temp + 11059 : Add(temp >> 2, 26112));
            }
            else
            {
                temp = larp[i];
                larp[i] = (short)(temp < 11059 ? temp << 1 : temp < 20070 ? temp + 11059 : Add(temp >> 2, 26112));
            }
        }

        for (int k = 0; k < count; k++)
        {
            // The lattice runs stage 7 down to 0 on each sample. _v keeps the filter state across
            // calls and frames, and only samples offset to offset+count−1 of sr are written.
            short sri = wt[offset + k];
            for (int i = 7; i >= 0; i--)
            {
                short lari = larp[i];
                short vi = _v[i];
                vi = lari == MinWord && vi == MinWord
                    ? MaxWord
                    : (short)((lari * vi + 16384) >> 15);
                sri = Sub(sri, vi);

                lari = lari == MinWord && sri == MinWord
                    ? MaxWord
                    : (short)((lari * sri + 16384) >> 15);
                _v[i + 1] = Add(_v[i], lari);
            }
            sr[offset + k] = _v[0] = sri;
        }
    }

    /// <summary>Vurgu kaldırma filtresi; çıktı iki katına çıkarılıp alt üç biti temizlenir.</summary>
    private void Postprocessing(short[] s)
    {
        // msr carries the filter memory over from the previous frame.
        short msr = _msr;
        for (int k = 0; k < FrameSamples; k++)
        {
            short tmp = MultR(msr, 28180);
            msr = Add(s[k], tmp);
            // Doubling saturates, the mask clears the low three bits, and the cast back keeps
            // negative samples negative.
            s[k] = (short)(Add(msr, msr) & 0xFFF8);
        }
        _msr = msr;
    }
}
