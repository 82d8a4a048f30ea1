/*
 * AudioClip pairs mono float samples with their rate. WaveFiles.Read walks the RIFF chunks of a
 * WAV file, taking format fields from "fmt " and bytes from "data". It validates format, channels,
 * rate and length, then averages all channels of each frame into one float sample. Write emits a
 * 16-bit mono PCM WAV with a 44-byte header.
 */
using System.IO;

namespace BelneZa.Assistant.Core;

public sealed record AudioClip(float[] Samples, int SampleRate)
{
    public double Seconds => Samples.Length / (double)SampleRate;
}

public static class WaveFiles
{
    public static AudioClip Read(string path)
    {
        using var reader = new BinaryReader(File.OpenRead(path));
        string Tag() => new(reader.ReadChars(4));
        if (Tag() != "RIFF") throw new InvalidDataException("Нужен файл WAV (RIFF).");
        // The RIFF size field is read and ignored; chunk walking relies on the stream length
        // instead.
        reader.ReadUInt32();
        if (Tag() != "WAVE") throw new InvalidDataException("Нужен файл WAV.");

        ushort format = 0, channels = 0, bits = 0; int rate = 0; byte[]? data = null;
        // Each chunk needs an 8-byte header of tag and size.
        while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
        {
            var tag = Tag(); var size = reader.ReadUInt32();
            var end = reader.BaseStream.Position + size;
            // A valid chunk continues inside the file; never loop forever on a truncated WAV.
            if (end > reader.BaseStream.Length) throw new InvalidDataException("Повреждённый WAV.");
            if (tag == "fmt " && size >= 16)
            {
                format = reader.ReadUInt16(); channels = reader.ReadUInt16(); rate = reader.ReadInt32();
                reader.ReadUInt32(); reader.ReadUInt16(); bits = reader.ReadUInt16();
                // For WAVE_FORMAT_EXTENSIBLE, this skips cbSize, valid bits and the channel mask,
                // then reads the first two bytes of the sub-format GUID as the real format code.
                if (format == 0xFFFE && size >= 40) { reader.ReadUInt16(); reader.ReadUInt16(); reader.ReadUInt32(); format = reader.ReadUInt16(); }
            }
            else if (tag == "data")
            {
                if (size > 12_000_000) throw new InvalidDataException("Пример слишком большой (максимум 12 МБ).");
                data = reader.ReadBytes((int)size);
            }
            // Chunks are padded to even length. Clamping to the stream length ends the loop when
            // the final pad byte is absent.
            reader.BaseStream.Position = Math.Min(end + (size & 1), reader.BaseStream.Length);
        }
        if (data is null || channels is < 1 or > 8 || rate is < 8000 or > 192000 ||
            !((format == 1 && bits is 16 or 24 or 32) || (format == 3 && bits == 32)))
            throw new InvalidDataException("Поддерживаются WAV PCM 16/24/32 бит и float 32 бит.");

        var bytesPerSample = bits / 8;
        // A trailing partial frame is dropped by integer division.
        var frames = data.Length / (channels * bytesPerSample);
        // At 44100 Hz this accepts 2205 to 352800 frames.
        if (frames < rate / 20 || frames > rate * 8)
            throw new InvalidDataException("Длина примера должна быть от 0,05 до 8 секунд.");

        var samples = new float[frames];
        for (int frame = 0; frame < frames; frame++)
        {
            double sum = 0;
            for (int channel = 0; channel < channels; channel++)
            {
                var at = (frame * channels + channel) * bytesPerSample;
                sum += format == 3 ? BitConverter.ToSingle(data, at)
                    : bits == 16 ? BitConverter.ToInt16(data, at) / 32768f
                    : bits == 24 ? ((data[at] | data[at + 1] << 8 | data[at + 2] << 16) << 8 >> 8) / 8388608f
                    : BitConverter.ToInt32(data, at) / 2147483648f;
            }
            // A non-finite sum, e.g. from NaN in float data, yields a zero sample.
            samples[frame] = float.IsFinite((float)sum) ? (float)(sum / channels) : 0;
        }
        return new(samples, rate);
    }

    public static void Write(string path, AudioClip clip)
    {
        using var stream = File.Create(path); Write(stream, clip);
    }

    public static void Write(Stream stream, AudioClip clip)
    {
        // leaveOpen is true, so the caller's stream stays open.
        using var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true);
        // RIFF size is 36 header bytes plus 2 bytes per sample.
        writer.Write("RIFF"u8); writer.Write(36 + clip.Samples.Length * 2);
        writer.Write("WAVEfmt "u8); writer.Write(16); writer.Write((ushort)1); writer.Write((ushort)1);
        // Byte rate is rate * 2 and block align is 2, for one 16-bit channel.
        writer.Write(clip.SampleRate); writer.Write(clip.SampleRate * 2); writer.Write((ushort)2); writer.Write((ushort)16);
        writer.Write("data"u8); writer.Write(clip.Samples.Length * 2);
        // Values outside -1..1 saturate at the short limits.
        foreach (var sample in clip.Samples) writer.Write((short)Math.Clamp(sample * 32767, short.MinValue, short.MaxValue));
    }
}
