/*
 * A tracked device record: its identifier, an optional IP address, when it was created and when
 * its last heartbeat came.
 */
namespace CBT_Application.Models
{
    public class ActiveDevice
    {
        public int Id { get; set; }
        public string DeviceId { get; set; } = string.Empty;
        public string? IpAddress { get; set; }
        public DateTime LastHeartbeat { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
