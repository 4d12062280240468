using System;
using System.Drawing.Drawing2D;
using System.IO;
using System.Media;
using System.Text;
using System.Windows.Forms;

namespace BelmeLix
{
    /// <summary>
    /// Som da medalha: um sino curto gerado em memória, sem ficheiro nenhum no
    /// programa. WAV mono de 16 bits a 22,05 kHz, dois tons com ataque curto e
    /// decaimento exponencial. Dura 0,22 s.
    /// </summary>
    internal static class SoftSounds
    {
        private static byte[] cached;

        internal static byte[] Pling()
        {
            if (cached != null) return cached;
            // 4851 samples at 22050 Hz last 0.22 s. The data chunk is 4851 × 2 = 9702 bytes, and
            // the RIFF size is 36 + 9702 = 9738.
            int n = 4851;
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                w.Write(36 + n * 2);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16);
                w.Write((short)1);
                w.Write((short)1);
                w.Write(22050);
                // 22050 Hz × 2 bytes per mono 16-bit frame.
                w.Write(44100);
                w.Write((short)2);
                w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(n * 2);
                for (int i = 0; i < n; i++)
                {
                    double t = i / 22050.0;
                    // Rises linearly over 8 ms, then decays as exp(-18t), reaching about 0.02 by
                    // the last sample.
                    double env = Math.Min(1.0, t / 0.008) * Math.Exp(-t * 18.0);
                    // Frequências angulares de Mi6 (≈1318,5 Hz) e Si6 (≈1975,5 Hz)
                    double s = Math.Sin(8284.379827516284 * t) * 0.6
                             + Math.Sin(12412.432574333272 * t) * 0.25;
                    // The peak is at most 0.85 × 9000 = 7650, inside the short range, so the cast
                    // never wraps.
                    w.Write((short)(s * env * 9000));
                }
                w.Flush();
                cached = ms.ToArray();
            }
            return cached;
        }

        internal static void Play(bool enabled)
        {
            if (!enabled || App.IsUiTest()) return;
            try
            {
                // Each play gets its own stream over the cached bytes. Any failure is swallowed,
                // so playback never interrupts the caller.
                SoundPlayer player = new SoundPlayer(new MemoryStream(Pling()));
                player.Play();
            }
            catch { }
        }
    }
}
