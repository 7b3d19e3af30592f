using System;

class CRC : IDisposable
{
    private ushort crc;
    public CRC(ushort init)
    {
        crc = init;
    }

    void ReleaseResources() {
    }

    public void CrcInit(ushort init)
    {
        // Reset before each new block, or the previous result seeds it.
        crc = init;//Initialize the crc variable
    }
    public void CrcInput(byte data)
    {
        ushort temp1, temp2;        //Indicated data first into the less significant location of integer variables temp1 temp2
        ushort p = crc;             //p is used for intermediate caching
        // CRC-16 with polynomial 0x1021 folded in one byte at a time, high byte first. The state
        // carries across calls, so bytes must be fed in order.
        temp1 = (ushort)((data ^ (p >> 8)) & 0xff);
        temp1 = (ushort)(temp1 ^ (temp1 >> 4));
        temp2 = (ushort)(((temp1 << 12) ^ (p << 8)) & 0xffff);
        temp2 = (ushort)(((temp1 << 5) ^ temp2) & 0xffff);
        // The ushort casts keep the result within 16 bits.
        crc = (ushort)(((temp1 ^ temp2) & 0xffff));
    }
    public ushort GetCrcValue()
    {
        return crc;//返回crc结果
    }

    protected virtual void Dispose(bool disposing) {
        if (disposing) {
            ReleaseResources();
        }
    }

    public void Dispose() {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }

}
