namespace Shared.Vpn
{
    /// <summary>
    /// A device that carries the sites' traffic.
    /// </summary>
    public interface IVpnDevice
    {
        bool WritePacket(byte[] pkt, int len);
    }
}
