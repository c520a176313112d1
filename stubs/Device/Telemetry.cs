// The CYMEVIK device stand-in's telemetry packet, as MainPage reads it.
public static class Telemetry
{
    // Header 0xA0 (top bit set, 32 payload bytes), then the payload: speed at offset 10 and odometer at
    // offset 25, each float32 packed into 5 bytes (4 bytes with the low 7 bits, a fifth whose bits 0-3
    // carry their top bits), other bytes 0.
    public static byte[] Packet(float speed, float odometer)
    {
        var packet = new byte[33];
        packet[0] = 0xA0;
        Pack(BitConverter.GetBytes(speed), packet, 1 + 10);
        Pack(BitConverter.GetBytes(odometer), packet, 1 + 25);
        return packet;
    }

    static void Pack(byte[] value, byte[] packet, int offset)
    {
        for (var i = 0; i < 4; i++)
        {
            packet[offset + i] = (byte)(value[i] & 0x7F);
            packet[offset + 4] |= (byte)((value[i] >> 7) << i);
        }
    }
}
