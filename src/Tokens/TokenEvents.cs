using System.Collections.Generic;
using GARDELIX.Data;

namespace GARDELIX.Tokens
{
    /// <summary>
    /// Receives the tokens that TokenManager sees plugged in and pulled out.
    /// </summary>
    public interface ITokenEvent
    {
        void TokenInserted(PhysicalToken token);
        void TokenRemoved(PhysicalToken token);
    }

    /// <summary>
    /// Receives the USB devices that MonitorThread sees come and go.
    /// </summary>
    public interface IUSBEvent
    {
        void DevicesChanged(List<DeviceEnumerator.DeviceInfo> devicesAdded, List<DeviceEnumerator.DeviceInfo> devicesRemoved);
    }

    public enum EventType
    {
        EVENT_STOP,
        EVENT_DEVICE
    }

    /// <summary>
    /// The keys kept on a token, by user id; stored on the token as JSON.
    /// </summary>
    public class TokenMetadata : Dictionary<string, KeyMetadata>
    {
    }
}
