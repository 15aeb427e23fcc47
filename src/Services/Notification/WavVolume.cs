namespace welretec.Services.Notification;

/// <summary>
/// 사이렌 볼륨 조절을 위한 가벼운 WAV 바이트 스케일(의존성 0).
/// PCM 샘플을 factor로 스케일한 WAV를 반환한다. 포맷을 파싱할 수 없는 경우(비-PCM16, data 청크 없음) 원본 그대로 반환한다.
/// </summary>
public static class WavVolume
{
    public static byte[] Scale(byte[] wav, float factor)
    {
        // At full volume the input array itself is returned, not a copy.
        if (factor >= 0.999f) return wav;     // 최대 볼륨이면 원본 그대로 반환하는 fast path
        if (factor < 0f) factor = 0f;
        if (wav.Length < 12) return wav;
        if (Ascii(wav, 0) != "RIFF" || Ascii(wav, 8) != "WAVE") return wav;

        int pos = 12, dataOffset = -1, dataLen = 0;
        int audioFormat = -1, bits = -1;

        while (pos + 8 <= wav.Length)
        {
            string id = Ascii(wav, pos);
            int sz = BitConverter.ToInt32(wav, pos + 4);
            if (sz < 0) break;
            if (id == "fmt " && pos + 8 + 16 <= wav.Length)
            {
                audioFormat = BitConverter.ToInt16(wav, pos + 8);
                // Bits per sample sits 14 bytes into the fmt body.
                bits = BitConverter.ToInt16(wav, pos + 8 + 14);
            }
            else if (id == "data")
            {
                dataOffset = pos + 8;
                dataLen = sz;
                break;
            }
            // Chunks with odd sizes carry one pad byte; for example, size 7 advances pos by 16.
            pos += 8 + sz + (sz & 1); // 청크 크기 패딩
        }

        if (dataOffset < 0 || audioFormat != 1 || bits != 16) return wav; // PCM16 외에는 패스스루 (실패 시 원본)

        var output = (byte[])wav.Clone();
        // Clamped so that a data chunk declaring more bytes than the file holds stops at the
        // file's end. An odd trailing byte is left unchanged.
        int end = Math.Min(dataOffset + dataLen, output.Length);
        for (int i = dataOffset; i + 1 < end; i += 2)
        {
            // Math.Round uses banker's rounding: 5 × 0.5 = 2.5 becomes 2, and 3 × 0.5 = 1.5
            // becomes 2.
            int sample = (int)Math.Round(BitConverter.ToInt16(output, i) * factor);
            if (sample > 32767) sample = 32767;
            else if (sample < -32768) sample = -32768;
            output[i] = (byte)(sample & 0xFF);
            output[i + 1] = (byte)((sample >> 8) & 0xFF);
        }
        return output;
    }

    private static string Ascii(byte[] b, int offset) => System.Text.Encoding.ASCII.GetString(b, offset, 4);
}
